/*
 * Immutable record of one timestamped CPU, RAM and integer health score reading.
 */
using System;

namespace QuabeTo.Engine.Settings;

public sealed record TrendSnapshot(
    DateTime Timestamp,
    double CpuPercent,
    double RamPercent,
    int HealthScore);

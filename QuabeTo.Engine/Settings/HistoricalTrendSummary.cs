/*
 * Immutable record of 1h and 24h CPU, RAM and health averages, with sample counts.
 */
namespace QuabeTo.Engine.Settings;

public sealed record HistoricalTrendSummary(
    double AvgCpu1h,
    double AvgRam1h,
    double AvgHealth1h,
    double AvgCpu24h,
    double AvgRam24h,
    double AvgHealth24h,
    double HealthDeltaVsPreviousHour,
    int Samples1h,
    int Samples24h);

/*
 * Immutable record holding an enabled flag and a delay count; values are stored unchecked.
 */
namespace QuabeTo.UI.ViewModels;

public sealed record StartupMonitoringOptions(
    bool Enabled,
    int DelaySeconds);

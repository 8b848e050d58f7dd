/*
 * Plain data: required display and process names, plus optional executable path, publisher and
 * source, set only at initialization.
 */
namespace QuabeTo.Engine.Process;

public sealed class InstalledApp
{
    public required string DisplayName { get; init; }
    public required string ProcessName { get; init; }
    public string? ExePath { get; init; }
    public string? Publisher { get; init; }
    public AppSource Source { get; init; }
}

/*
 * Holds the details of one leak detection as observable properties, so bound views update when a
 * field such as the strike count or the kill state changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace QuabeTo.UI.ViewModels;

/// <summary>
/// Observable record for a leak detection event.
/// </summary>
public sealed partial class LeakEntry : ObservableObject
{
    /// <summary>
    /// The toolkit generator turns each field into a public property named without the underscore
    /// and capitalized, for example _pid becomes Pid.
    /// </summary>
    [ObservableProperty] private int _pid;
    [ObservableProperty] private string _processName = "";
    [ObservableProperty] private double _growthMb;
    [ObservableProperty] private int _strikeCount;
    [ObservableProperty] private string _actionTaken = "";
    [ObservableProperty] private string _verdict = "";
    [ObservableProperty] private DateTimeOffset _detectedAt;
    [ObservableProperty] private bool _isKilled;
    [ObservableProperty] private bool _isExpanded;
    [ObservableProperty] private long _memoryLimitBytes;
    [ObservableProperty] private uint _startAllocs;
    [ObservableProperty] private uint _startFrees;
    [ObservableProperty] private uint _lastAllocs;
    [ObservableProperty] private uint _lastFrees;
}

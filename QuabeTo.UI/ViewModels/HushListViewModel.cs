/*
 * Lists the running processes whose names appear in the squelch list, each with its instance count
 * and a priority label, and refreshes that list every time the monitor raises MetricsUpdated. Each
 * refresh builds a case-insensitive name map from a fresh process snapshot, sorts it by name, and
 * then replaces the bound collection's contents on the UI dispatcher. Dispose detaches the handler
 * so the monitor stops driving refreshes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using QuabeTo.Engine.Monitoring;

namespace QuabeTo.UI.ViewModels;

public sealed record SuppressedProcessItem(string ProcessName, string PriorityLabel, int Count);

public sealed class HushListViewModel : ObservableObject, IDisposable
{
    private readonly IReadOnlySet<string> _squelchList;
    private readonly SystemMonitor _monitor;
    private bool _disposed;

    public ObservableCollection<SuppressedProcessItem> SuppressedProcesses { get; } = [];

    public HushListViewModel(IReadOnlySet<string> squelchList, SystemMonitor monitor)
    {
        _squelchList = squelchList;
        _monitor = monitor;
        _monitor.MetricsUpdated += OnMetrics;
    }

    private void OnMetrics(object? _, SystemMetrics __)
    {
        // Snapshot current processes
        var map = new Dictionary<string, (int Count, string PriorityLabel)>(StringComparer.OrdinalIgnoreCase);

        foreach (var proc in Process.GetProcesses())
        {
            using (proc)
            {
                try
                {
                    var name = proc.ProcessName;
                    // This calls the LINQ Contains overload with an explicit comparer, so matching
                    // is case-insensitive whatever comparer the set was built with.
                    if (!_squelchList.Contains(name, StringComparer.OrdinalIgnoreCase))
                        continue;

                    var priority = "Normal";
                    // If reading the priority class fails, the label stays "Normal".
                    try { priority = proc.PriorityClass.ToString(); }
                    catch { /* Access denied on some processes */ }

                    // Only the first instance's priority label is kept, and later instances just
                    // raise the count: "foo" at High, then "foo" at Idle gives ("foo", "High", 2).
                    if (map.TryGetValue(name, out var existing))
                        map[name] = (existing.Count + 1, existing.PriorityLabel);
                    else
                        map[name] = (1, priority);
                }
                catch (InvalidOperationException)
                {
                    // Process exited between enumeration and access
                }
            }
        }

        // The list is built off the UI thread, so the dispatcher callback only has to copy it.
        var items = map
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new SuppressedProcessItem(kv.Key, kv.Value.PriorityLabel, kv.Value.Count))
            .ToList();

        // The bound collection must be changed on the dispatcher thread, and Invoke blocks the
        // monitor's thread until the copy is done.
        Application.Current.Dispatcher.Invoke(() =>
        {
            SuppressedProcesses.Clear();
            foreach (var item in items)
                SuppressedProcesses.Add(item);
        });
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls harmless, so the handler is removed only once.
        if (_disposed) return;
        _disposed = true;
        _monitor.MetricsUpdated -= OnMetrics;
    }
}

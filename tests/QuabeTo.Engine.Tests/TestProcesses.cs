using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuabeTo.Engine.Tests;

/// <summary>
/// A process the tests start and act on: a copy of the grower helper under a name no other process
/// has. Each Grow(n) makes it allocate and touch n more MiB.
/// </summary>
internal sealed class Grower : IDisposable
{
    private static readonly HashSet<string> OurNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _dir;
    private readonly System.Diagnostics.Process _process;

    public Grower()
    {
        Name = "qbt" + Guid.NewGuid().ToString("N")[..8];
        lock (OurNames)
            OurNames.Add(Name);
        _dir = Directory.CreateTempSubdirectory("qbt-").FullName;
        var path = Path.Combine(_dir, Name);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "grower"), path);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _process = System.Diagnostics.Process.Start(new ProcessStartInfo(path)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        Grow(0);
    }

    public string Name { get; }
    public int Pid => _process.Id;
    public bool HasExited => _process.HasExited;

    public ProcessPriorityClass Priority
    {
        get
        {
            using var p = System.Diagnostics.Process.GetProcessById(Pid);
            return p.PriorityClass;
        }
    }

    /// <summary>Reads a line of /proc/PID/limits, such as "Max data size".</summary>
    public string Limit(string name) =>
        File.ReadLines($"/proc/{Pid}/limits").First(l => l.StartsWith(name, StringComparison.Ordinal));

    public void Grow(int mb)
    {
        _process.StandardInput.WriteLine(mb);
        _process.StandardInput.Flush();
        _process.StandardOutput.ReadLine();
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }
        _process.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    public static bool IsOurs(string name)
    {
        lock (OurNames)
            return OurNames.Contains(name);
    }
}

/// <summary>
/// The safelist for tests: every process that the tests did not start, read afresh at each lookup.
/// Names on the machine change under a lookup (kernel workers rename themselves), so the tests
/// must run in a PID namespace of their own, where only the test run's processes are seen.
/// </summary>
internal sealed class OtherProcesses : IReadOnlySet<string>
{
    public static readonly OtherProcesses Instance = new();

    static OtherProcesses()
    {
        if (File.Exists("/proc/2/comm") && File.ReadAllText("/proc/2/comm").Trim() == "kthreadd")
            throw new InvalidOperationException(
                "The machine's processes are visible: run the tests with the README's command, in a PID namespace of their own.");
    }

    public bool Contains(string item) => !Grower.IsOurs(item);

    public IEnumerator<string> GetEnumerator()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in System.Diagnostics.Process.GetProcesses())
        {
            using (p)
            {
                try { names.Add(p.ProcessName); }
                catch (InvalidOperationException) { }
            }
        }
        names.RemoveWhere(Grower.IsOurs);
        return names.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public int Count => this.Count();
    public bool IsProperSubsetOf(IEnumerable<string> other) => throw new NotSupportedException();
    public bool IsProperSupersetOf(IEnumerable<string> other) => throw new NotSupportedException();
    public bool IsSubsetOf(IEnumerable<string> other) => throw new NotSupportedException();
    public bool IsSupersetOf(IEnumerable<string> other) => throw new NotSupportedException();
    public bool Overlaps(IEnumerable<string> other) => throw new NotSupportedException();
    public bool SetEquals(IEnumerable<string> other) => throw new NotSupportedException();
}

internal static class Wait
{
    public static bool For(Func<bool> condition, int timeoutMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.ElapsedMilliseconds > timeoutMs)
                return false;
            Thread.Sleep(20);
        }
        return true;
    }
}

/// <summary>The stand-in reads FOREGROUND_PID from the native environment, which .NET does not write.</summary>
internal static class NativeEnvironment
{
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    [DllImport("libc", EntryPoint = "unsetenv")]
    private static extern int UnsetEnv(string name);

    public static void SetForeground(int? pid)
    {
        if (pid is { } p) SetEnv("FOREGROUND_PID", p.ToString(), 1);
        else UnsetEnv("FOREGROUND_PID");
    }
}

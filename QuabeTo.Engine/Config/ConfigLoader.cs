namespace QuabeTo.Engine.Config;

/// <summary>Reads the process lists shipped as markdown in the program's Config folder.</summary>
public static class ConfigLoader
{
    /// <summary>
    /// Returns the process names listed in a markdown file as a case-insensitive set. Each list
    /// item ("- name" or "* name") gives one name; backticks and a trailing ".exe" are dropped.
    /// A missing or unreadable file gives an empty set.
    /// </summary>
    public static IReadOnlySet<string> LoadGuardedList(string path)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(path))
                return names;

            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (!line.StartsWith("- ") && !line.StartsWith("* "))
                    continue;

                var name = Process.ActivityTracker.ToProcessName(line[2..].Trim().Trim('`').Trim());
                if (name.Length > 0)
                    names.Add(name);
            }
        }
        catch
        {
            // An unreadable list guards nothing rather than stopping the start.
        }
        return names;
    }

    /// <summary>Reads the squelch list, which has the same markdown form as the guarded list.</summary>
    public static IReadOnlySet<string> LoadSquelchList(string path) => LoadGuardedList(path);
}

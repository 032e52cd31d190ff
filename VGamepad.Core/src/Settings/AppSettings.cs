/*
 * Loads and saves the app's settings as one line of comma-separated "key:value" pairs in
 * Settings.config, under XDG_CONFIG_HOME or ~/.config. Load starts from the property defaults,
 * cuts the line at the known ", key:" markers with SplitTopLevel so values may hold commas, and
 * copies each recognised key onto the new instance. A missing or empty file gives pure defaults.
 * Save writes the same seven keys in the order Load reads them.
 */
using System.IO;

namespace VGamepad.Core.Settings;

/// <summary>
/// Linux port of Windows Settings key/value line in <c>~/.config/vgamepad/Settings.config</c>.
/// </summary>
public sealed class AppSettings
{
    public string Password { get; set; } = "NULL";
    public bool UseBluetooth { get; set; }

    /// <summary>
    /// A blank or whitespace-only XDG_CONFIG_HOME is treated as unset, so the path falls back to
    /// the home directory.
    /// </summary>
    public static string ConfigDirectory
    {
        get
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (!string.IsNullOrWhiteSpace(xdg))
                return Path.Combine(xdg, "vgamepad");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".config", "vgamepad");
        }
    }

    public static string ConfigPath => Path.Combine(ConfigDirectory, "Settings.config");

    /// <summary>
    /// Never throws: any exception ends parsing and returns the instance with whatever keys were
    /// applied before the failure.
    /// </summary>
    public static AppSettings Load()
    {
        var s = new AppSettings();
        try
        {
            if (!File.Exists(ConfigPath))
                return s;

            var line = File.ReadAllText(ConfigPath).Trim();
            if (string.IsNullOrEmpty(line))
                return s;

            foreach (var part in SplitTopLevel(line))
            {
                var colon = part.IndexOf(':');
                // Parts with no colon, or starting with one, are skipped; splitting at the first
                // colon lets values themselves contain colons.
                if (colon <= 0)
                    continue;

                var key = part[..colon].Trim();
                var val = part[(colon + 1)..].Trim();
                switch (key)
                {
                    case "Pass":
                        // An empty value becomes the "NULL" sentinel, which FirstRun reads as an
                        // unset password.
                        s.Password = string.IsNullOrEmpty(val) ? "NULL" : val;
                        break;
                    case "body":
                        s.BodyTracker = val;
                        break;
                    case "key":
                        // Drops a " (Default)" suffix, so "Alt+T (Default)" is stored as "Alt+T".
                        s.RecKey = val.Replace(" (Default)", "");
                        break;
                    case "talk":
                        s.TalkKey = val.Replace(" (Default)", "");
                        break;
                    case "sounds":
                        // Unparseable values keep the defaults (sounds true, port 5321); any
                        // transport other than "bluetooth", in any case, selects wifi.
                        if (bool.TryParse(val, out var snd))
                            s.Sounds = snd;
                        break;
                    case "transport":
                        s.UseBluetooth = string.Equals(val, "bluetooth", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "port":
                        if (int.TryParse(val, out var p) && p > 0)
                            s.TcpPort = p;
                        break;
                }
            }
        }
        catch
        {
        }

        return s;
    }

    /// <summary>
    /// Unlike Load, I/O errors here reach the caller. Sounds is written as "True" or "False", which
    /// bool.TryParse reads back.
    /// </summary>
    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        var transport = UseBluetooth ? "bluetooth" : "wifi";
        var line =
            $"Pass:{Password}, body:{BodyTracker}, key:{RecKey}, talk:{TalkKey}, sounds:{Sounds}, transport:{transport}, port:{TcpPort}";
        File.WriteAllText(ConfigPath, line);
    }

    public string BodyTracker { get; set; } = BodyTrackerConfig.DefaultBlob;

    public string RecKey { get; set; } = "Super+Alt+R";
    public string TalkKey { get; set; } = "Alt+T";
    public bool Sounds { get; set; } = true;
    public int TcpPort { get; set; } = 5321;
    public int DsuPort { get; set; } = 26760;

    public string[] BodyMappings =>
        string.IsNullOrWhiteSpace(BodyTracker)
            ? Array.Empty<string>()
            : BodyTracker.Split('&', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Cuts the line just before each marker, so a value containing one of these marker strings is
    /// split there. Example: "Pass:ab, body:x?A&amp;y?B, key:Alt+R" finds ", body:" at index 7,
    /// yields "Pass:ab", then continues from index 9 to give "body:x?A&amp;y?B" and "key:Alt+R".
    /// </summary>
    private static IEnumerable<string> SplitTopLevel(string line)
    {
        var keys = new[] { ", body:", ", key:", ", talk:", ", sounds:", ", transport:", ", port:" };
        var parts = new List<string>();
        var start = 0;
        while (start < line.Length)
        {
            var next = -1;
            foreach (var key in keys)
            {
                // Searching from start + 1 keeps the found marker after the current part's start;
                // the nearest marker of all keys wins.
                var idx = line.IndexOf(key, start + 1, StringComparison.Ordinal);
                if (idx >= 0 && (next < 0 || idx < next))
                    next = idx;
            }

            if (next < 0)
            {
                parts.Add(line[start..].Trim().TrimStart(',').Trim());
                break;
            }

            parts.Add(line[start..next].Trim().TrimStart(',').Trim());
            // Skips the ", " of the marker, so the next part begins at its key name.
            start = next + 2;
        }

        return parts.Where(p => !string.IsNullOrWhiteSpace(p));
    }
}

/*
 * On Linux, opens the Settings app when the stored password is blank or "NULL", unless pgrep
 * already finds a Settings process. Launch candidates are tried in turn: the first-run script, the
 * "vgamepad-settings" desktop entry through gtk-launch, a per-user binary and then the system
 * binary. Trying stops at the first one TryStart reports as started.
 */
namespace VGamepad.Core.Settings;

/// <summary>
/// Linux: open Settings on first launch when tablet password is still unset.
/// </summary>
public static class FirstRun
{
    public static bool PasswordNeedsSetup(AppSettings? settings = null)
    {
        // With no settings passed, they are read from disk; "null" in any letter case also counts
        // as unset.
        settings ??= AppSettings.Load();
        return string.IsNullOrWhiteSpace(settings.Password) ||
               string.Equals(settings.Password, "NULL", StringComparison.OrdinalIgnoreCase);
    }

    public static void TryOpenSettingsIfPasswordUnset(AppSettings? settings = null)
    {
        if (!OperatingSystem.IsLinux())
            return;

        if (!PasswordNeedsSetup(settings))
            return;

        try
        {
            // Skip launching when a process whose command line names VGamepad.Settings is already
            // running (Linux keeps only 15 characters of a process name, so -x cannot match); if
            // pgrep fails, launching goes ahead.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "pgrep",
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            psi.ArgumentList.Add("-f");
            psi.ArgumentList.Add("VGamepad.Settings");
            using var check = System.Diagnostics.Process.Start(psi);
            // pgrep prints matching PIDs, so any non-blank output means an instance exists.
            var output = check?.StandardOutput.ReadToEnd() ?? "";
            check?.WaitForExit(2000);
            if (!string.IsNullOrWhiteSpace(output))
                return;
        }
        catch
        {
        }

        if (TryStart("/opt/vgamepad/bin/vgamepad-first-run.sh"))
            return;

        if (TryStart("gtk-launch", null, "vgamepad-settings"))
            return;

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var userBin = Path.Combine(home, ".local", "share", "vgamepad", "settings", "VGamepad.Settings");
        if (TryStart(userBin, Path.GetDirectoryName(userBin)))
            return;

        TryStart("/opt/vgamepad/settings/VGamepad.Settings", "/opt/vgamepad/settings");
    }

    private static bool TryStart(string fileName, string? workingDirectory = null, params string[] args)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return false;
            // Paths with '/' must exist; bare names such as gtk-launch are left to the PATH search
            // when the process starts.
            if (fileName.Contains('/') && !File.Exists(fileName))
                return false;

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = fileName,
                WorkingDirectory = workingDirectory ?? (fileName.Contains('/') ? Path.GetDirectoryName(fileName) ?? "" : ""),
                UseShellExecute = false,
            };
            foreach (var arg in args)
                psi.ArgumentList.Add(arg);
            // Success means only that the process started; the program is not waited for and its
            // exit code is not checked, so a gtk-launch that fails later still stops the
            // fallbacks.
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

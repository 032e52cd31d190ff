/*
 * Keeps a second server process from starting on Linux by opening a lock file with FileShare.None.
 * A second open of the same file fails with IOException, and Acquired is then false. On other
 * systems Acquired is true and no lock is taken. The lock lasts only while the stream is open, so
 * the guard must live until exit; Dispose releases it.
 */
using System;
using System.IO;

namespace VGamepad.Server;

/// <summary>Prevents multiple instances fighting for TCP/BLE.</summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private FileStream? _lockFile;

    public bool Acquired { get; }

    public SingleInstanceGuard()
    {
        if (!OperatingSystem.IsLinux())
        {
            Acquired = true;
            return;
        }

        try
        {
            var path = GetLockPath();
            // The parent folder, such as ~/.config/vgamepad, may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _lockFile = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            Acquired = true;
        }
        catch (IOException)
        {
            // Only IOException counts as "already running"; other exceptions propagate out of the
            // constructor.
            Acquired = false;
        }
    }

    private static string GetLockPath()
    {
        // Preference order is XDG_RUNTIME_DIR, then HOME/.config/vgamepad, then the temp folder.
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (!string.IsNullOrEmpty(runtime))
            return Path.Combine(runtime, "vgamepad-server.lock");
        var home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrEmpty(home))
            return Path.Combine(home, ".config", "vgamepad", "server.lock");
        return Path.Combine(Path.GetTempPath(), "vgamepad-server.lock");
    }

    public void Dispose()
    {
        _lockFile?.Dispose();
    }
}

/*
 * Shows a desktop notification by running notify-send with the timeout, title and body as separate
 * arguments; any start failure is swallowed.
 */
using System.Diagnostics;
using VGamepad.Core.Abstractions;

namespace VGamepad.LinuxInput;

/// <summary>Desktop notifications through notify-send; a missing or failing notify-send is ignored.</summary>
public sealed class NotifySendNotifier : INotifier
{
    public void Show(string title, string body, int timeoutMs = 5000)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = "notify-send", UseShellExecute = false };
            psi.ArgumentList.Add("-t");
            psi.ArgumentList.Add(timeoutMs.ToString());
            psi.ArgumentList.Add(title);
            psi.ArgumentList.Add(body);
            // The process is not waited for; using only releases the handle.
            using var p = Process.Start(psi);
        }
        catch { }
    }
}

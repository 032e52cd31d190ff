using VGamepad.Core.Abstractions;

namespace VGamepad.LinuxInput;

/// <summary>Fallback when not on Linux: notifications go to the console.</summary>
public sealed class ConsoleNotifier : INotifier
{
    public void Show(string title, string body, int timeoutMs = 5000) =>
        Console.WriteLine($"[{title}] {body}");
}

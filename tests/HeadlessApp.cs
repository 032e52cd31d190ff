using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(VGamepad.Tests.HeadlessApp))]

namespace VGamepad.Tests;

/// <summary>The Settings app on Avalonia's headless platform, drawn by Skia so frames can be captured.</summary>
static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<VGamepad.Settings.App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont();
}

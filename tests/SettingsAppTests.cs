/*
 * Drives the settings windows headlessly through Avalonia and checks what each of them writes or
 * sends. Every test first points the config folder at a fresh temporary one, then builds a window
 * and reaches its view model through DataContext. Saves are checked by reading the config file
 * back. The body mapping is checked end to end through a loopback game server, and the update
 * dialog through a fake browser launcher placed first on PATH. Pump lets dispatcher work such as
 * async continuations and timers run before the next assertion.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using VGamepad.Core;
using VGamepad.Core.Settings;
using VGamepad.Settings.ViewModels;
using VGamepad.Settings.Views;
using Xunit;

namespace VGamepad.Tests;

public class SettingsAppTests
{
    [AvaloniaFact]
    public void MainWindowShowsTheSettingsAndSavesOnlyWithAPassword()
    {
        TestEnv.UseTempConfig();
        new AppSettings { Password = "loaded", RecKey = "Alt+S" }.Save();
        // The loaded password and hotkey are shown only once the window has been shown and its
        // visual tree built.
        var window = new MainWindow();
        window.Show();
        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        var password = window.GetVisualDescendants().OfType<TextBox>().First();
        Assert.Equal("loaded", password.Text);
        Assert.Contains(window.GetVisualDescendants().OfType<ComboBox>(), c => "Alt+S".Equals(c.SelectedItem));

        // Deleting the file first lets the next assertion prove that a rejected save writes
        // nothing at all.
        File.Delete(AppSettings.ConfigPath);
        password.Text = "";
        vm.SaveCommand.Execute(null);
        Assert.False(File.Exists(AppSettings.ConfigPath));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text?.Contains("set a password") == true);

        password.Text = "hunter2";
        vm.SaveCommand.Execute(null);
        // The saved file starts with the password field, followed by the remaining fields
        // separated by commas.
        Assert.StartsWith("Pass:hunter2, ", File.ReadAllText(AppSettings.ConfigPath));
        window.Close();
    }

    [Theory]
    [InlineData("1.3", true)]
    [InlineData("1.10", true)]
    [InlineData("1.2", false)]
    [InlineData("1.2.0", false)]
    [InlineData("1.1", false)]
    public void UpdateCheckOffersOnlyANewerVersion(string advertised, bool newer) =>
        Assert.Equal(newer, UpdateCheck.IsNewerThanCurrent(advertised));

    [AvaloniaFact]
    public void UpdateDialogOpensTheDownloadPageOnlyFromItsButton()
    {
        TestEnv.UseTempConfig();
        var bin = Directory.CreateTempSubdirectory("vgamepad-browser").FullName;
        var opened = Path.Combine(bin, "opened");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        var window = new MainWindow();
        window.Show();
        // AskForUpdateAsync is private, so reflection is used to call it with an advertised
        // version.
        var ask = typeof(MainViewModel).GetMethod("AskForUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;

        ask.Invoke(window.DataContext, ["9.9"]);
        // The dialog has exactly one button, and clicking it must launch the releases page.
        Assert.Single(window.OwnedWindows).GetVisualDescendants().OfType<Button>().Single()
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Pump(300);
        // The launcher runs as a separate process, so the file is polled for instead of being
        // expected at once.
        TestEnv.Until(() => File.Exists(opened));
        Assert.Equal([AppVersion.ReleasesUrl], File.ReadAllLines(opened));

        File.Delete(opened);
        ask.Invoke(window.DataContext, ["9.9"]);
        Assert.Single(window.OwnedWindows).Close();
        // Closing the dialog without clicking must launch nothing; the extra second gives a stray
        // launch time to appear.
        Pump(300);
        Thread.Sleep(1000);
        Assert.False(File.Exists(opened));
        window.Close();
    }

    [AvaloniaFact]
    public void BodyMappingApplyReachesTheServerAndResetRestoresTheDefaults()
    {
        TestEnv.UseTempConfig();
        new AppSettings { Password = "secret", RecKey = "Alt+S" }.Save();
        var window = new BodyMappingWindow();
        window.Show();
        var vm = Assert.IsType<BodyMappingViewModel>(window.DataContext);
        // The first combo box is the one that drives body:left_handUp, as the server check below
        // shows.
        var leftHandLeft = window.GetVisualDescendants().OfType<ComboBox>().First();
        Assert.Equal("LEFT", leftHandLeft.SelectedItem);
        leftHandLeft.SelectedItem = "A / Cross";
        vm.SaveCommand.Execute(null);

        var settings = AppSettings.Load();
        // Saving the body mapping keeps the other settings, such as the recording key, that were
        // already in the file.
        Assert.Equal("Alt+S", settings.RecKey);
        var factory = new FakeFactory();
        using (var server = new ServerWithPhone(factory, settings: settings))
        {
            server.Register("p1");
            server.Send("p1@body:left_handUp");
            // Once the mapping is saved, the left_handUp gesture presses A and left_handDown
            // releases it.
            TestEnv.Until(() => factory.Pads[0].Buttons.GetValueOrDefault("A"));
            server.Send("p1@body:left_handDown");
            TestEnv.Until(() => !factory.Pads[0].Buttons["A"]);
        }

        vm.ResetCommand.Execute(null);
        Assert.Equal("LEFT", leftHandLeft.SelectedItem);
        vm.SaveCommand.Execute(null);
        // After a reset and a save, the stored blob is the default mapping again.
        Assert.Equal(BodyTrackerConfig.DefaultBlob, AppSettings.Load().BodyTracker);
        window.Close();
    }

    [AvaloniaFact]
    public void SimulatorPlaysBodyDatagramsWhileOpen()
    {
        TestEnv.UseTempConfig();
        var mapping = new BodyMappingWindow();
        mapping.Show();
        var vm = (BodyMappingViewModel)mapping.DataContext!;
        vm.SimulatorCommand.Execute(null);
        // Running the command twice still leaves a single simulator window open.
        vm.SimulatorCommand.Execute(null);
        var simulator = Assert.IsType<SimulatorWindow>(Assert.Single(mapping.OwnedWindows));
        var before = Frame(simulator);

        using (var phone = new UdpClient())
            phone.Send("body:sit"u8.ToArray(), new IPEndPoint(IPAddress.Loopback, 15321));
        Pump(800);
        Assert.NotEqual(before, Frame(simulator));

        simulator.Close();
        // This bind succeeds only when nothing holds port 15321 any more, so it checks that
        // closing the simulator freed its socket.
        using (new UdpClient(new IPEndPoint(IPAddress.Loopback, 15321))) { }
        mapping.Close();
    }

    /// <summary>
    /// Returns the window's last rendered frame as PNG bytes, so two frames can be compared for any
    /// visible change.
    /// </summary>
    static byte[] Frame(Window window)
    {
        using var png = new MemoryStream();
        window.CaptureRenderedFrame()!.Save(png);
        return png.ToArray();
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that a one-shot timer ends after ms milliseconds, so queued
    /// UI work runs while the test waits on the UI thread.
    /// </summary>
    static void Pump(int ms)
    {
        var frame = new DispatcherFrame();
        DispatcherTimer.RunOnce(() => frame.Continue = false, TimeSpan.FromMilliseconds(ms));
        Dispatcher.UIThread.PushFrame(frame);
    }
}

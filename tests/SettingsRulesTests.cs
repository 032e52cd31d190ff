/*
 * Checks the rules behind AppSettings and BodyTrackerConfig without a UI: the config file round
 * trip, the fallbacks used for bad or missing fields, the check for an unset password, and how a
 * press mapping edits the blob so that each body gesture's release entry stays in step with its
 * press.
 */
using VGamepad.Core.Settings;
using Xunit;

namespace VGamepad.Tests;

public class SettingsRulesTests
{
    [Fact]
    public void SettingsSaveAndLoadRoundTrip()
    {
        TestEnv.UseTempConfig();
        // With no config file, the password loads as the "NULL" marker.
        Assert.Equal("NULL", AppSettings.Load().Password);

        new AppSettings
        {
            // The comma in the password and the "?" in the body tracker blob must both come back
            // unchanged through the comma-separated file.
            Password = "a,b", BodyTracker = "sit?A", RecKey = "Ctrl+R", TalkKey = "Alt+M",
            Sounds = false, UseBluetooth = true, TcpPort = 6000,
        }.Save();
        var s = AppSettings.Load();
        Assert.Equal(("a,b", "sit?A", "Ctrl+R", "Alt+M", false, true, 6000),
            (s.Password, s.BodyTracker, s.RecKey, s.TalkKey, s.Sounds, s.UseBluetooth, s.TcpPort));
    }

    [Fact]
    public void SettingsParseRules()
    {
        TestEnv.UseTempConfig();
        Directory.CreateDirectory(AppSettings.ConfigDirectory);
        File.WriteAllText(AppSettings.ConfigPath,
            "Pass:, key:Alt+S (Default), sounds:maybe, transport:usb, port:-4");
        var s = AppSettings.Load();
        Assert.Equal(("NULL", "Alt+S", true, false, 5321), (s.Password, s.RecKey, s.Sounds, s.UseBluetooth, s.TcpPort));
        Assert.True(FirstRun.PasswordNeedsSetup(s));
    }

    [Theory]
    [InlineData("NULL", true)]
    [InlineData("null", true)]
    [InlineData(" ", true)]
    [InlineData("pw", false)]
    public void PasswordNeedsSetupOnlyWhenUnset(string password, bool expected) =>
        Assert.Equal(expected, FirstRun.PasswordNeedsSetup(new AppSettings { Password = password }));

    [Fact]
    public void BodyMappingKeepsTheDownReleaseInStep()
    {
        var cfg = new BodyTrackerConfig("");
        Assert.Equal(BodyTrackerConfig.DefaultBlob, cfg.Blob);

        cfg.SetPressMapping("left_handForward", "A / Cross");
        // Gesture names are looked up without regard to case, and display labels such as "A /
        // Cross" are stored as short codes.
        Assert.Equal("A", BodyTrackerConfig.ResolveAction(cfg.Blob, "LEFT_HANDFORWARD"));
        Assert.Equal("!A!NL!Menu!LB!NU", BodyTrackerConfig.ResolveAction(cfg.Blob, "left_handDown"));

        cfg.SetPressMapping("both_handUp", "SELECT / Share");
        // "SELECT / Share" is stored as "View", and the matching release entry picks it up.
        Assert.Equal("View", BodyTrackerConfig.ResolveAction(cfg.Blob, "both_handUp"));
        Assert.Equal("!Y!NR!View!RB!NU", BodyTrackerConfig.ResolveAction(cfg.Blob, "right_handDown"));

        // An empty choice leaves sit showing its "DOWN" mapping, and an unknown gesture resolves
        // to an empty action.
        cfg.SetPressMapping("sit", "");
        Assert.Equal("DOWN", cfg.GetDisplayChoice("sit"));
        Assert.Equal("Y / Triangle", cfg.GetDisplayChoice("right_handDown"));
        Assert.Equal("", BodyTrackerConfig.ResolveAction(cfg.Blob, "left_hand"));

        var fresh = new BodyTrackerConfig("left_handUp?X");
        fresh.SetPressMapping("left_handUp", "B / Circle");
        // Entries are "gesture?action" joined by "&"; changing a press also writes the matching
        // down entry that releases it with "!".
        Assert.Equal("left_handUp?B&left_handDown?!B", fresh.Blob);

        // Left Hand Left still presses LB, so left_handDown keeps releasing it when Left Hand Up moves off LB.
        var shared = new BodyTrackerConfig("");
        shared.SetPressMapping("left_handUp", "LB / Shoulder Left");
        shared.SetPressMapping("left_handUpUp", "X / Square");
        Assert.Equal("!X!LB!Menu!LB!NU", BodyTrackerConfig.ResolveAction(shared.Blob, "left_handDown"));
    }
}

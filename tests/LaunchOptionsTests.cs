/*
 * Parses argument lists into LaunchOptions and checks switch matching, range clamps, defaults and
 * switches that imply others.
 */
using Common;

namespace Common.Tests;

public class LaunchOptionsTests
{
    [Fact]
    public void SwitchesMatchCaseInsensitivelyAndKeepValueCase()
    {
        // Surrounding spaces and letter case in switch names are ignored, the value after --Map
        // keeps its case, and an unknown switch is skipped.
        var o = LaunchOptions.Parse(new[] { " --LOCAL-Mode ", "--Map", "Levels/MyDir", "--unknown" });
        Assert.True(o.IsLocalMode);
        Assert.Equal("Levels/MyDir", o.MapDirectory);
    }

    [Fact]
    public void PortsAndPlayerCountsAreClamped()
    {
        // Ports are held to 1024..65535 and expected players to 2..4.
        Assert.Equal(1024, LaunchOptions.Parse(new[] { "--port", "80" }).Port);
        Assert.Equal(65535, LaunchOptions.Parse(new[] { "--port", "70000" }).Port);
        Assert.Equal(4, LaunchOptions.Parse(new[] { "--expected-players", "8" }).ExpectedPlayers);
        Assert.Equal(2, LaunchOptions.Parse(new[] { "--expected-players", "1" }).ExpectedPlayers);
    }

    [Fact]
    public void ValueSwitchAtTheEndKeepsTheDefault()
    {
        // A value switch with nothing after it leaves the default port of 7777.
        var o = LaunchOptions.Parse(new[] { "--port" });
        Assert.Equal(7777, o.Port);
        var login = LaunchOptions.Parse(new[] { "--network-login", "alice" });
        Assert.Null(login.NetworkLoginUser);
    }

    [Fact]
    public void DualScreenImpliesLocalModeAndMultiview()
    {
        var o = LaunchOptions.Parse(new[] { "--dual-screen" });
        Assert.True(o.DualScreen);
        Assert.True(o.IsLocalMode);
        Assert.True(o.EnableMultiview);
    }
}

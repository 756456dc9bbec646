using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Harness;

public class LauncherTests {
    public LauncherTests() { Reset(); }

    [Fact]
    public void QuoteFollowsTheWindowsRules() {
        Assert.Equal("\"plain\"", BurnerLauncher.Quote("plain"));
        Assert.Equal("\"C:\\a b\\c\"", BurnerLauncher.Quote("C:\\a b\\c"));
        Assert.Equal("\"a\\\\\\\"b\"", BurnerLauncher.Quote("a\\\"b"));
        Assert.Equal("\"C:\\a b\\\\\"", BurnerLauncher.Quote("C:\\a b\\"));
    }

    [Fact]
    public void SecondLauncherSaysSoAndExits() {
        int code = 0;
        var thread = new Thread(() => {
            using (new Mutex(true, @"Local\UrbanChaosBurnerEdition")) {
                Answer(DialogResult.OK);
                code = (int)Call(null, "Main", new object[] { new string[0] });
            }
        });
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); Assert.True(thread.Join(60000));
        Assert.Equal(1, code);
    }

    [Fact]
    public void WindowOpensNotReady() {
        Run(async form => {
            Assert.Equal("PREPARE YOUR GAME", ((Label)Get(form, "heading")).Text);
            await Click(form, "SELECT GAME");
            Assert.True(((Control)Get(form, "source")).Visible);
        });
    }
}

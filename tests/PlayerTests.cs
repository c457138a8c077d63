/*
 * Shows a Player with a minimal configuration, full screen off, and checks the answers to single
 * ExternalInterface calls made as the movie would make them. Each answer comes back as the encoded
 * XML string, such as <true/> or <string>it</string>. Because ShownPlayer clears and rewrites the
 * configuration folder on each construction, every test starts from the same files.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PlayerNM;
using Xunit;

public class PlayerTests
{
    private const string Config = "<Config><CurrentUser full_screen=\"0\" /></Config>";

    [Fact]
    public void StartWritesTheMovieToBaseAndLoadsIt()
    {
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            string movie = Path.Combine(Application.StartupPath, "base");
            Assert.True(shown.Player.Visible);
            // The first three bytes FWS mark an uncompressed SWF file.
            Assert.Equal("FWS", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(movie), 0, 3));
            Assert.True(File.Exists(Path.Combine(Application.StartupPath, "calendar", "Calendario.swf")));
            // The expected path is joined with a backslash, not Path.Combine, so it matches the
            // text the Movie property holds.
            Assert.Equal(Application.StartupPath + "\\base", shown.Flash.Movie);
        }
        // Closing the player is expected to remove the written movie.
        Assert.False(File.Exists(Path.Combine(Application.StartupPath, "base")));
    }

    [Fact]
    public void IsReadyAfterStart()
    {
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            Assert.Equal("<true/>", shown.Call("isReady"));
        }
    }

    [Fact]
    public void GetLanguageGivesTheCultureLanguage()
    {
        CultureInfo culture = Thread.CurrentThread.CurrentCulture;
        Thread.CurrentThread.CurrentCulture = new CultureInfo("it-IT");
        try
        {
            using (ShownPlayer shown = new ShownPlayer(Config))
            {
                // Only the culture's two-letter language is expected, so it-IT gives it.
                Assert.Equal("<string>it</string>", shown.Call("getLanguage"));
            }
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }
    }

    [Fact]
    public void GetCurrentDirGivesTheConfigurationFolder()
    {
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            Assert.Equal("<string>" + Player.localDir + "</string>", shown.Call("getCurrentDir"));
        }
    }

    [Fact]
    public void GetGuidGivesThePlayerIdOfLicLic()
    {
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            string answer = shown.Call("FROM_UI_getGUID");
            string lic = Path.Combine(Path.GetDirectoryName(typeof(Player).Assembly.Location), "lic.lic");
            // The answer must begin with the 16 bytes of the GUID on lic.lic's first line, in
            // ToByteArray order, as 32 lower-case hex digits; eight more hex digits follow and are
            // not checked.
            string guidHex = BitConverter.ToString(new Guid(File.ReadAllLines(lic)[0]).ToByteArray()).Replace("-", "").ToLower();
            Assert.Matches("^<string>" + guidHex + "[0-9a-f]{8}</string>$", answer);
        }
    }

    [Fact]
    public void ExecuteMsCommandRunsTheProcess()
    {
        string file = Path.Combine(Path.GetTempPath(), "player-command-" + Guid.NewGuid());
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            // Both arguments are URL-escaped, so the player must unescape them before it starts
            // the program; the answer is <null/>.
            Assert.Equal("<null/>", shown.Call("FROM_UI_Execute_MS_Command", Uri.EscapeDataString("/usr/bin/touch"), Uri.EscapeDataString(file)));
        }
        // Polls up to 100 times at 50 ms, about five seconds, because the started process may
        // finish after the call returns.
        for (int i = 0; i < 100 && !File.Exists(file); i++)
            Thread.Sleep(50);
        Assert.True(File.Exists(file));
        File.Delete(file);
    }

    [Fact]
    public void CheckSettingsIsFalseWithoutTheSettingsProgram()
    {
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            // The expected answer when the settings program is absent is <false/>.
            Assert.Equal("<false/>", shown.Call("FROM_UI_checkSettings"));
        }
    }

    [Fact]
    public void UnknownCallGivesNull()
    {
        using (ShownPlayer shown = new ShownPlayer(Config))
        {
            // An unknown name answers <null/> rather than failing.
            Assert.Equal("<null/>", shown.Call("noSuchCall", "x"));
        }
    }
}

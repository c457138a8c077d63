/*
 * Starts Player.exe under mono as its own process, from the test assembly's folder, and checks the
 * exit code and the files left behind. MakeProject writes a password-protected zip, with one
 * project/cfg_server.xml entry, into a uniquely named .tou file in the temp folder. The load tests
 * pass that file to the player and then look for cfg_server.xml directly in Player.localDir. The
 * last test reads lic.lic beside the executable across three runs to see when the stored id
 * changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using PlayerNM;
using Xunit;

// The command-line jobs, run as a user runs them: they end the process with Environment.Exit.
public class CommandLineTests
{
    private static readonly string folder = Path.GetDirectoryName(typeof(Player).Assembly.Location);

    private static int RunPlayer(params string[] arguments)
    {
        // Each argument is quoted and joined with spaces, so ("load", "/tmp/a b.tou") becomes
        // Player.exe "load" "/tmp/a b.tou" and a path with spaces stays one argument.
        ProcessStartInfo start = new ProcessStartInfo("mono", "Player.exe \"" + string.Join("\" \"", arguments) + "\"");
        start.WorkingDirectory = folder;
        start.UseShellExecute = false;
        using (Process player = Process.Start(start))
        {
            // A one-minute limit keeps a player that never exits from stalling the run; it is
            // killed and the test fails.
            if (!player.WaitForExit(60000))
            {
                player.Kill();
                Assert.Fail("Player did not exit");
            }
            return player.ExitCode;
        }
    }

    private static string MakeProject()
    {
        // A GUID name keeps repeated or parallel runs from sharing a project file.
        string tou = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tou");
        using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile())
        {
            zip.Password = "<ZIP_PASSWORD>";
            zip.AddEntry("project/cfg_server.xml", "<Config><CurrentUser full_screen=\"0\" /></Config>");
            zip.Save(tou);
        }
        return tou;
    }

    [Fact]
    public void LoadImportsTheProjectAndKeepsTheFile()
    {
        string tou = MakeProject();
        Assert.Equal(0, RunPlayer("load", tou));
        Assert.True(File.Exists(Path.Combine(Player.localDir, "cfg_server.xml")));
        Assert.True(File.Exists(tou));
        File.Delete(tou);
    }

    [Fact]
    public void LoadDImportsTheProjectAndDeletesTheFile()
    {
        string tou = MakeProject();
        Assert.Equal(0, RunPlayer("load_d", tou));
        Assert.True(File.Exists(Path.Combine(Player.localDir, "cfg_server.xml")));
        // Unlike load, load_d is expected to remove the .tou after importing it.
        Assert.False(File.Exists(tou));
    }

    [Fact]
    public void ReloadDeletesTheConfiguration()
    {
        Directory.CreateDirectory(Player.localDir);
        // reload is expected to exit with 1, not 0, and to remove the whole configuration folder.
        Assert.Equal(1, RunPlayer("reload"));
        Assert.False(Directory.Exists(Player.localDir));
    }

    [Fact]
    public void PlayerIdStaysOverStartsUntilTheSerialFileTimeMoves()
    {
        string lic = Path.Combine(folder, "lic.lic");
        RunPlayer("reload");
        string first = File.ReadAllText(lic);
        RunPlayer("reload");
        Assert.Equal(first, File.ReadAllText(lic));
        string serial = Path.Combine(folder, "__1.enc");
        // The first two runs must leave lic.lic unchanged; only moving this file's write time back
        // an hour is expected to make the next start write a different id.
        File.SetLastWriteTime(serial, File.GetLastWriteTime(serial).AddHours(-1));
        RunPlayer("reload");
        Assert.NotEqual(first, File.ReadAllText(lic));
    }
}

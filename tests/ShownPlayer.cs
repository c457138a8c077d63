/*
 * Builds a Player the way Program does and shows it, after resetting Player.localDir to hold only
 * the given cfg_server.xml, or nothing when that is null. For the object's lifetime, Console.Out
 * is a synchronized StringWriter, so the requests the Flash control writes can be searched by
 * WaitForCall. Dispose closes the player and restores the saved writer. Call and Invoke build the
 * same invoke XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using AxShockwaveFlashObjects;
using PlayerNM;

// A Player constructed as Program does and shown, with its Flash control's standard output captured.
internal sealed class ShownPlayer : IDisposable
{
    private readonly StringWriter output = new StringWriter();
    private readonly TextWriter console = Console.Out;

    public readonly Player Player;
    public readonly AxShockwaveFlash Flash;

    public ShownPlayer(string cfgServerXml)
    {
        if (Directory.Exists(Player.localDir))
            Directory.Delete(Player.localDir, true);
        if (cfgServerXml != null)
        {
            Directory.CreateDirectory(Player.localDir);
            File.WriteAllText(Path.Combine(Player.localDir, "cfg_server.xml"), cfgServerXml);
        }
        // Synchronized so that writes and the reads in WaitForCall do not interleave on the
        // StringWriter.
        Console.SetOut(TextWriter.Synchronized(output));
        Player = new Player(new string[0]);
        Player.Show();
        Flash = Player.Controls.OfType<AxShockwaveFlash>().Single();
    }

    public static string Invoke(string name, params string[] arguments)
    {
        StringBuilder request = new StringBuilder("<invoke name=\"" + name + "\" returntype=\"xml\"><arguments>");
        // Arguments go in unescaped, so they must not contain <, & or >.
        foreach (string argument in arguments)
            request.Append("<string>" + argument + "</string>");
        return request.Append("</arguments></invoke>").ToString();
    }

    // The movie calling the player: the answer given to SetReturnValue.
    public string Call(string name, params string[] arguments)
    {
        return Flash.PlayFlashCall(Invoke(name, arguments));
    }

    // Pumps the UI until the player has called the movie with this request.
    public bool WaitForCall(string request)
    {
        // The loop gives up after five seconds, and the final check still counts a match written
        // during the last pass.
        DateTime end = DateTime.Now.AddSeconds(5);
        while (!output.ToString().Contains(request) && DateTime.Now < end)
        {
            // DoEvents runs the form's pending messages on the test thread, since nothing else
            // pumps them there.
            Application.DoEvents();
            System.Threading.Thread.Sleep(20);
        }
        return output.ToString().Contains(request);
    }

    public void Dispose()
    {
        Player.Close();
        Console.SetOut(console);
    }
}

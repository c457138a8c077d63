/*
 * Checks the XML that ExternalInterfaceProxy reads and writes for a Flash control, in both
 * directions. The constructor switches the thread to de-DE before building the proxy, so number
 * text that followed the current culture would read 2,5 rather than 2.5. Dispose puts the saved
 * culture back and disposes the control. One test feeds a request through PlayFlashCall and checks
 * the decoded call and the reply. The other captures Console.Out while the proxy calls out.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using AxShockwaveFlashObjects;
using Flash.External;
using Xunit;

// The rules of Flash's ExternalInterface XML, both ways, in a culture with a decimal comma.
public class BridgeTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this holds the caller's culture and
    /// not de-DE.
    /// </summary>
    private readonly CultureInfo culture = Thread.CurrentThread.CurrentCulture;
    private readonly AxShockwaveFlash flash = new AxShockwaveFlash();
    private readonly ExternalInterfaceProxy proxy;

    public BridgeTests()
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
        proxy = new ExternalInterfaceProxy(flash);
    }

    public void Dispose()
    {
        Thread.CurrentThread.CurrentCulture = culture;
        flash.Dispose();
    }

    [Fact]
    public void MovieRequestsAreDecodedAndAnswersEncoded()
    {
        ExternalInterfaceCall call = null;
        proxy.ExternalInterfaceCall += (sender, e) =>
        {
            call = e.FunctionCall;
            // The handler's return value becomes the answer; its <, & and > must come back as
            // entities.
            return "x<y&z>";
        };
        string answer = flash.PlayFlashCall("<invoke name=\"f\" returntype=\"xml\"><arguments><string>a &lt; b &amp; c &gt; d</string><number>2.5</number><true/><false/><null/><undefined/></arguments></invoke>");
        Assert.Equal("f", call.FunctionName);
        // <undefined/> decodes to null just like <null/>, and <number> decodes to a double.
        Assert.Equal(new object[] { "a < b & c > d", 2.5, true, false, null, null }, call.Arguments);
        Assert.Equal("<string>x&lt;y&amp;z&gt;</string>", answer);
    }

    [Fact]
    public void PlayerCallsAreEncoded()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            // The outgoing request lands in the captured writer, and the call itself is expected
            // to return null.
            Assert.Null(proxy.Call("f", "a<b&c>", 1.5, true, false, null));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("<invoke name=\"f\" returntype=\"xml\"><arguments><string>a&lt;b&amp;c&gt;</string><number>1.5</number><true/><false/><null/></arguments></invoke>", output.ToString().Trim());
    }
}

/*
 * Exercises the player's SIP phone over UDP on loopback, with Peer sockets acting as the PBX and
 * the door station. Config writes a cfg_server.xml that turns on the SIP client and registration
 * and points the PBX address at the pbx Peer's ephemeral port. Each test shows a Player and sends
 * FROM_UI_Update_Licenses before anything else. Messages go out with Send or Call to port 5060.
 * They are read back with Receive, which blocks until a message with the wanted start line arrives
 * or its five-second timeout throws a SocketException.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The test plays the PBX and the door station over UDP on 127.0.0.1; the player listens on 5060.
public class IntercomTests
{
    /// <summary>
    /// One UDP socket on an ephemeral loopback port; it sends every message to the player's port
    /// 5060 and receives whatever arrives on its own port.
    /// </summary>
    private sealed class Peer : IDisposable
    {
        private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        public Peer()
        {
            // With this timeout, a Receive that finds nothing matching throws SocketException
            // instead of hanging, and NoPhoneWithoutTheSipLicence relies on that.
            socket.Client.ReceiveTimeout = 5000;
        }

        public int Port
        {
            get { return ((IPEndPoint)socket.Client.LocalEndPoint).Port; }
        }

        // The next message that starts with startLine; others are passed over.
        public string Receive(string startLine)
        {
            while (true)
            {
                IPEndPoint source = null;
                string message = Encoding.UTF8.GetString(socket.Receive(ref source));
                if (message.StartsWith(startLine))
                    return message;
            }
        }

        public void Send(string message)
        {
            byte[] data = Encoding.UTF8.GetBytes(message);
            socket.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 5060));
        }

        public void Call(string method)
        {
            // Via and Contact carry this Peer's port so responses and later requests such as BYE
            // come back to this socket; Call-ID, From tag and CSeq number are the same for every
            // method, so a CANCEL names the same call and transaction as the INVITE.
            Send(method + " sip:201@127.0.0.1:5060 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1:" + Port + ";branch=z9hG4bKdoor\r\n" +
                "From: <sip:door@127.0.0.1>;tag=door\r\nTo: <sip:201@127.0.0.1>\r\nCall-ID: door-call\r\nCSeq: 1 " + method + "\r\n" +
                "Contact: <sip:door@127.0.0.1:" + Port + ">\r\nContent-Length: 0\r\n\r\n");
        }

        public void Reply(string request, string status, string headers)
        {
            StringBuilder response = new StringBuilder("SIP/2.0 " + status + "\r\n");
            // The response copies Via, From, Call-ID and CSeq unchanged and adds ;tag=peer to To,
            // so the player can match it to its request; other headers, Contact included, are
            // dropped.
            foreach (string line in request.Split(new string[] { "\r\n" }, StringSplitOptions.None))
            {
                if (Regex.IsMatch(line, "^(Via|From|Call-ID|CSeq):"))
                    response.Append(line + "\r\n");
                else if (line.StartsWith("To:"))
                    response.Append(line + ";tag=peer\r\n");
            }
            // Extra headers must each end in \r\n because Content-Length follows directly; the
            // blank line ends a message with no body.
            Send(response + headers + "Content-Length: 0\r\n\r\n");
        }

        public void Dispose()
        {
            socket.Close();
        }
    }

    private static string Config(Peer pbx)
    {
        return "<Config><CurrentUser full_screen=\"0\" sip_client=\"1\" register=\"1\" sip_username=\"201\" sip_password=\"secret\" " +
            "sip_pbx_ip=\"127.0.0.1\" sip_pbx_port=\"" + pbx.Port + "\" /></Config>";
    }

    /// <summary>
    /// The leading space or comma keeps nonce from matching inside cnonce; the value runs to the
    /// next quote or comma, so for nc=00000001, cnonce="ab" the results are 00000001 and ab, and a
    /// missing name gives an empty string.
    /// </summary>
    private static string Param(string header, string name)
    {
        return Regex.Match(header, "[ ,]" + name + "=\"?([^\",]*)").Groups[1].Value;
    }

    private static string Md5(string text)
    {
        using (MD5 md5 = MD5.Create())
        {
            // Lower-case hex without dashes, the form the digest values are compared in.
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
        }
    }

    [Fact]
    public void RegistersWithDigestAndUnregistersOnClose()
    {
        using (Peer pbx = new Peer())
        {
            using (ShownPlayer shown = new ShownPlayer(Config(pbx)))
            {
                shown.Call("FROM_UI_Update_Licenses", "1", "1", "1");
                // The request URI is the registrar address with the PBX port; the trailing space
                // keeps a shorter port from matching as a prefix of a longer one.
                string register = pbx.Receive("REGISTER sip:127.0.0.1:" + pbx.Port + " ");
                Assert.Contains("\r\nExpires: 3600\r\n", register);
                pbx.Reply(register, "401 Unauthorized", "WWW-Authenticate: Digest realm=\"door\", nonce=\"n0nce\", qop=\"auth\"\r\n");
                // Only the retried REGISTER, sent after the 401, carries the Authorization header
                // read here.
                string auth = Regex.Match(pbx.Receive("REGISTER "), "\r\nAuthorization: (.*)\r\n").Groups[1].Value;
                Assert.Equal("sip:127.0.0.1:" + pbx.Port, Param(auth, "uri"));
                string ha2 = Md5("REGISTER:" + Param(auth, "uri"));
                // Recomputes the expected response for qop=auth as
                // MD5(HA1:nonce:nc:cnonce:auth:HA2), with HA1 = MD5(201:door:secret) and nc and
                // cnonce taken from the player's own header.
                Assert.Equal(Md5(Md5("201:door:secret") + ":n0nce:" + Param(auth, "nc") + ":" + Param(auth, "cnonce") + ":auth:" + ha2), Param(auth, "response"));
                pbx.Reply(register, "200 OK", "Expires: 3600\r\n");
                // Gives the player time to handle the 200 before the using block closes it.
                Thread.Sleep(300);
            }
            // Closing the player is expected to send a REGISTER with Expires 0.
            Assert.Contains("\r\nExpires: 0\r\n", pbx.Receive("REGISTER "));
        }
    }

    [Fact]
    public void DoorCallRingsTheUiAndIsAnsweredAndHungUp()
    {
        using (Peer pbx = new Peer())
        using (Peer door = new Peer())
        using (ShownPlayer shown = new ShownPlayer(Config(pbx)))
        {
            shown.Call("FROM_UI_Update_Licenses", "1", "1", "1");
            door.Call("INVITE");
            door.Receive("SIP/2.0 180 Ringing");
            // WaitForCall pumps the form's messages until this exact invoke request shows up in
            // the captured output.
            Assert.True(shown.WaitForCall(ShownPlayer.Invoke("TO_UI_Incoming_Call", "door")));
            shown.Call("FROM_UI_Start_Talk");
            string ok = door.Receive("SIP/2.0 ");
            Assert.StartsWith("SIP/2.0 200 OK", ok);
            // The 200 must carry an SDP audio line offering payload 0 as PCMU at 8000 Hz.
            Assert.Contains("\r\nm=audio ", ok);
            Assert.Contains("\r\na=rtpmap:0 PCMU/8000", ok);
            shown.Call("FROM_UI_Stop_Talk");
            // The BYE is addressed to the door's Contact URI, with the door Peer's port.
            door.Receive("BYE sip:door@127.0.0.1:" + door.Port + " SIP/2.0");
        }
    }

    [Fact]
    public void CancelledDoorCallTakesTheUiToTheMainPage()
    {
        using (Peer pbx = new Peer())
        using (Peer door = new Peer())
        using (ShownPlayer shown = new ShownPlayer(Config(pbx)))
        {
            shown.Call("FROM_UI_Update_Licenses", "1", "1", "1");
            door.Call("INVITE");
            door.Receive("SIP/2.0 180 Ringing");
            door.Call("CANCEL");
            // Both responses carry CSeq number 1, so the method name tells the 200 for the CANCEL
            // apart from the 487 that ends the INVITE.
            Assert.Contains("CSeq: 1 CANCEL", door.Receive("SIP/2.0 200 OK"));
            Assert.Contains("CSeq: 1 INVITE", door.Receive("SIP/2.0 487 "));
            Assert.True(shown.WaitForCall(ShownPlayer.Invoke("TO_UI_goToMainPage")));
        }
    }

    [Fact]
    public void CallNumberInvitesTheNumberAtTheRegistrar()
    {
        using (Peer pbx = new Peer())
        using (ShownPlayer shown = new ShownPlayer(Config(pbx)))
        {
            shown.Call("FROM_UI_Update_Licenses", "1", "1", "1");
            shown.Call("FROM_UI_CallNumber", "202");
            // The callee is addressed at the PBX host and port taken from the configuration.
            string invite = pbx.Receive("INVITE sip:202@127.0.0.1:" + pbx.Port + " SIP/2.0");
            pbx.Reply(invite, "200 OK", "Contact: <sip:202@127.0.0.1:" + pbx.Port + ">\r\n");
            // The ACK's To must carry the tag that Reply added, showing the player took the dialog
            // from the 200.
            Assert.Contains("To: <sip:202@127.0.0.1:" + pbx.Port + ">;tag=peer", pbx.Receive("ACK sip:202@127.0.0.1:" + pbx.Port + " SIP/2.0"));
        }
    }

    [Fact]
    public void NoPhoneWithoutTheSipLicence()
    {
        using (Peer pbx = new Peer())
        using (ShownPlayer shown = new ShownPlayer(Config(pbx)))
        {
            shown.Call("FROM_UI_Update_Licenses", "0", "1", "1");
            // With the first licence flag at 0, no REGISTER reaches the PBX, so Receive times out
            // with a SocketException.
            Assert.Throws<SocketException>(() => pbx.Receive("REGISTER "));
            // Binding port 5060 here throws if the player still holds a socket on it.
            new UdpClient(5060).Close();
        }
    }
}

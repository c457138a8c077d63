/*
 * RunSip binds UDP port 5060 and starts a background thread that parses each datagram. Holding a
 * lock on this object, that thread hands requests to HandleRequest and responses to
 * HandleResponse; the public call methods take the same lock, so the call record and registration
 * counters change under one lock. Registration sends REGISTER, retries once with digest
 * credentials after a 401 or 407, and re-registers from a one-shot timer before the granted time
 * runs out. Only one call is kept in lastCall, so a second INVITE is refused with 486. Log lines
 * and UI notices are posted to the SynchronizationContext captured at construction.
 * SetRegistrationParameters must come before RunSip, which resolves the registrar.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace InstantSoftphone
{
    // The intercom: a SIP (RFC 3261) user agent over UDP that registers with the PBX, rings the UI when
    // the door station calls, answers, hangs up and dials. There is no sound device: no RTP media is
    // played or captured.
    public class SipPhone
    {
        public delegate void WriteMessageDel(string message);
        public delegate object DelegateProxyCall(string functionName, params object[] arguments);
        public delegate void DRemoveScreenSaver();

        /// <summary>
        /// Write invokes this on the UI context without a null check, so it must be set before
        /// RunSip.
        /// </summary>
        public WriteMessageDel wm;
        /// <summary>
        /// Called as "TO_UI_Incoming_Call" with the caller's user part, and as "TO_UI_goToMainPage"
        /// when the peer ends the call; the returned value is ignored.
        /// </summary>
        public DelegateProxyCall proxyCall;
        public DRemoveScreenSaver removeScreenSaverDelegate;

        /// <summary>
        /// Used as the local bind port, as the port advertised in Via and Contact, and as the
        /// default remote port in Resolve.
        /// </summary>
        private const int SipPort = 5060;
        /// <summary>
        /// Only advertised in the SDP; no socket is ever opened on it.
        /// </summary>
        private const int RtpPort = 4000;

        /// <summary>
        /// Captured on the constructing thread; with no context there, a plain
        /// SynchronizationContext posts to the thread pool, so the callbacks then run off any UI
        /// thread.
        /// </summary>
        private readonly SynchronizationContext uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly Random random = new Random();
        /// <summary>
        /// Set by HandleResponse when a REGISTER ends in failure or in an unregister; StopSip waits
        /// on it.
        /// </summary>
        private readonly ManualResetEvent unregistered = new ManualResetEvent(false);
        /// <summary>
        /// Null before RunSip and after StopSip; Receive stops looping once this no longer holds
        /// the socket it started with.
        /// </summary>
        private UdpClient socket;
        private string userName;
        private string authName;
        private string password;
        private string registrar;
        /// <summary>
        /// Stays null when registrar is null, and CallNumber then sends straight to the host in the
        /// dialled URI.
        /// </summary>
        private IPEndPoint registrarEndPoint;

        /// <summary>
        /// Fixed for the object's life, so every REGISTER, refresh and unregister shares one
        /// Call-ID and From tag while registerCSeq rises by one each time.
        /// </summary>
        private readonly string registerCallId;
        private readonly string registerTag;
        private int registerCSeq = 0;
        /// <summary>
        /// The Expires of the last REGISTER sent: a challenged retry repeats it, and zero tells
        /// HandleResponse that the 2xx answers an unregister.
        /// </summary>
        private int registerExpires = 0;
        /// <summary>
        /// True when the last REGISTER carried credentials, so a second 401 or 407 counts as a
        /// failure instead of retrying again.
        /// </summary>
        private bool registerAuthSent = false;
        private bool registered = false;
        private Timer refreshTimer;

        /// <summary>
        /// The single dialog or call attempt; null when idle.
        /// </summary>
        private Call lastCall;
        private System.Media.SoundPlayer ring;

        /// <summary>
        /// State of one call, incoming or outgoing, kept between the handler calls of its dialog.
        /// </summary>
        private class Call
        {
            public bool Incoming;
            public SipMessage Invite;
            public IPEndPoint Source;
            public string CallId;
            public string LocalTag;
            /// <summary>
            /// Our From header with our tag: for an incoming call this is the received To plus the
            /// tag we chose.
            /// </summary>
            public string LocalFrom;
            /// <summary>
            /// The peer's header, which carries their tag once they have answered or called in.
            /// </summary>
            public string RemoteTo;
            public string RequestUri;
            /// <summary>
            /// The peer's Contact URI, where in-dialog ACK and BYE are sent.
            /// </summary>
            public string RemoteTarget;
            /// <summary>
            /// Branch and InviteCSeq of the last INVITE sent, reused by CANCEL so it matches that
            /// transaction.
            /// </summary>
            public string Branch;
            public int CSeq;
            public int InviteCSeq;
            public bool AuthSent;
            public bool Answered;
            public bool Established;
        }

        public SipPhone()
        {
            registerCallId = NewTag();
            registerTag = NewTag();
        }

        public void SetRegistrationParameters(string userName, string authName, string password, string registrar)
        {
            this.userName = userName;
            this.authName = authName;
            this.password = password;
            this.registrar = registrar;
        }

        /// <summary>
        /// Order matters: the registrar is resolved first (DNS failure throws), then port 5060 is
        /// bound (a port already in use throws), and the receiver starts before REGISTER is sent so
        /// its response is not missed.
        /// </summary>
        public void RunSip(bool register)
        {
            if (registrar != null)
                registrarEndPoint = Resolve(registrar);
            socket = new UdpClient(new IPEndPoint(IPAddress.Any, SipPort));
            Thread receiver = new Thread(Receive);
            receiver.IsBackground = true;
            receiver.Start();
            if (register)
            {
                // SendRegister changes registerCSeq and registerExpires, which the receiver thread
                // also reads.
                lock (this)
                {
                    SendRegister(3600, null);
                }
            }
        }

        public void setRingtone(int ringtone)
        {
            // For example, 2 loads ring2.wav from the assembly's folder; errors from a missing
            // file show up at PlayLooping, where HandleRequest catches them.
            ring = new System.Media.SoundPlayer(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SipPhone).Assembly.Location), "ring" + ringtone + ".wav"));
        }

        /// <summary>
        /// The refresh timer is disposed first so no refresh REGISTER follows the unregister. The
        /// wait happens outside the lock, because the receiver thread needs the lock to handle the
        /// response. It ends early on any final REGISTER response and otherwise after 2 s. Closing
        /// the socket then ends Receive.
        /// </summary>
        public void StopSip()
        {
            if (socket == null)
                return;
            if (refreshTimer != null)
                refreshTimer.Dispose();
            if (registered)
            {
                unregistered.Reset();
                lock (this)
                {
                    SendRegister(0, null);
                }
                unregistered.WaitOne(2000);
            }
            socket.Close();
            socket = null;
            StopRing();
        }

        /// <summary>
        /// Only an incoming call not yet answered is answered; repeat calls do nothing. The 200
        /// carries the same To tag as the 180 and an SDP answer. Established is set later, when the
        /// ACK arrives.
        /// </summary>
        public void AnswerLastCall()
        {
            lock (this)
            {
                if (lastCall == null || !lastCall.Incoming || lastCall.Answered)
                    return;
                lastCall.Answered = true;
                StopRing();
                Respond(lastCall.Invite, lastCall.Source, 200, "OK", lastCall.LocalTag, Sdp(lastCall.Source));
                Write("Call answered");
            }
        }

        /// <summary>
        /// Three cases: an incoming call still ringing is refused with 486, an answered or
        /// established call gets a BYE with the next CSeq, and an outgoing call with no final
        /// response yet gets a CANCEL. The call is then dropped locally without waiting for any
        /// reply.
        /// </summary>
        public void HangUpLastCall()
        {
            lock (this)
            {
                if (lastCall == null)
                    return;
                if (lastCall.Incoming && !lastCall.Answered)
                {
                    Respond(lastCall.Invite, lastCall.Source, 486, "Busy Here", lastCall.LocalTag, null);
                }
                else if (lastCall.Answered || lastCall.Established)
                {
                    SendInDialog("BYE", ++lastCall.CSeq);
                }
                else
                {
                    // CANCEL copies the INVITE's Request-URI, branch, From, To, Call-ID and CSeq
                    // number, which is how the peer matches it to the pending INVITE.
                    Send(lastCall.Source, Request("CANCEL", lastCall.RequestUri, lastCall.Source, lastCall.Branch, lastCall.LocalFrom, lastCall.RemoteTo, lastCall.CallId, lastCall.InviteCSeq, "", null));
                }
                Write("Call hung up");
                EndCall();
            }
        }

        public void CallNumber(string number)
        {
            lock (this)
            {
                try
                {
                    string uri = number.StartsWith("sip:") ? number : "sip:" + (number.Contains("@") ? number : number + "@" + registrar);
                    lastCall = new Call();
                    lastCall.RequestUri = uri;
                    lastCall.RemoteTo = "<" + uri + ">";
                    lastCall.Source = registrarEndPoint ?? Resolve(HostPort(uri));
                    lastCall.CallId = NewTag() + "@" + LocalAddress(lastCall.Source);
                    lastCall.LocalTag = NewTag();
                    // Without a registrar, the From domain is this machine's address on the route
                    // to the target.
                    lastCall.LocalFrom = "<sip:" + userName + "@" + (registrar ?? LocalAddress(lastCall.Source).ToString()) + ">;tag=" + lastCall.LocalTag;
                    SendInvite(null);
                    Write("Calling " + uri);
                }
                catch (Exception e)
                {
                    lastCall = null;
                    Write("Call to " + number + " failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// The caller must hold the lock. From and To are both the address of record, and each send
        /// gets a new branch and the next CSeq. Expires 0 asks the registrar to drop the binding.
        /// Credentials are added only when a challenge is passed.
        /// </summary>
        private void SendRegister(int expires, SipMessage challenge)
        {
            string uri = "sip:" + registrar;
            string aor = "<sip:" + userName + "@" + registrar + ">";
            string headers = "Contact: <sip:" + userName + "@" + LocalAddress(registrarEndPoint) + ":" + SipPort + ">\r\nExpires: " + expires + "\r\n";
            if (challenge != null)
                headers += Authorization(challenge, "REGISTER", uri);
            registerExpires = expires;
            registerAuthSent = challenge != null;
            Send(registrarEndPoint, Request("REGISTER", uri, registrarEndPoint, NewBranch(), aor + ";tag=" + registerTag, aor, registerCallId, ++registerCSeq, headers, null));
        }

        /// <summary>
        /// Each send, first or after a challenge, gets a new branch and the next CSeq (1, then 2
        /// after a 401), keeping the Call-ID and From tag. InviteCSeq records it for ACK and
        /// CANCEL.
        /// </summary>
        private void SendInvite(SipMessage challenge)
        {
            string headers = "Contact: <sip:" + userName + "@" + LocalAddress(lastCall.Source) + ":" + SipPort + ">\r\n";
            if (challenge != null)
                headers += Authorization(challenge, "INVITE", lastCall.RequestUri);
            lastCall.Branch = NewBranch();
            lastCall.InviteCSeq = ++lastCall.CSeq;
            Send(lastCall.Source, Request("INVITE", lastCall.RequestUri, lastCall.Source, lastCall.Branch, lastCall.LocalFrom, lastCall.RemoteTo, lastCall.CallId, lastCall.InviteCSeq, headers, Sdp(lastCall.Source)));
        }

        /// <summary>
        /// Sends directly to the host:port in RemoteTarget rather than to the registrar. ACK passes
        /// the INVITE's CSeq and BYE passes the next one.
        /// </summary>
        private void SendInDialog(string method, int cseq)
        {
            IPEndPoint target = Resolve(HostPort(lastCall.RemoteTarget));
            Send(target, Request(method, lastCall.RemoteTarget, target, NewBranch(), lastCall.LocalFrom, lastCall.RemoteTo, lastCall.CallId, cseq, "", null));
        }

        private void Receive()
        {
            UdpClient receiving = socket;
            // StopSip sets socket to null, so this loop ends even when Receive itself did not
            // throw.
            while (socket == receiving)
            {
                try
                {
                    IPEndPoint source = null;
                    byte[] data = receiving.Receive(ref source);
                    // Datagrams that are not SIP, or that lack the blank line after the headers,
                    // parse to null and are dropped.
                    SipMessage message = SipMessage.Parse(Encoding.UTF8.GetString(data));
                    if (message != null)
                    {
                        lock (this)
                        {
                            if (message.IsResponse)
                                HandleResponse(message, source);
                            else
                                HandleRequest(message, source);
                        }
                    }
                }
                catch (SocketException)
                {
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        private void HandleRequest(SipMessage request, IPEndPoint source)
        {
            // A request belongs to the current call only when its Call-ID matches.
            bool inCall = lastCall != null && lastCall.CallId == request["Call-ID"];
            switch (request.Method)
            {
                case "INVITE":
                    // A retransmitted INVITE or re-INVITE of the current call gets no answer at
                    // all.
                    if (inCall)
                        return;
                    if (lastCall != null)
                    {
                        Respond(request, source, 486, "Busy Here", NewTag(), null);
                        return;
                    }
                    lastCall = new Call();
                    lastCall.Incoming = true;
                    lastCall.Invite = request;
                    lastCall.Source = source;
                    lastCall.CallId = request["Call-ID"];
                    lastCall.LocalTag = NewTag();
                    // Our From is their To plus our tag, and our To is their From. Requests we
                    // send in this dialog therefore swap the headers as SIP dialogs require.
                    lastCall.LocalFrom = request["To"] + ";tag=" + lastCall.LocalTag;
                    lastCall.RemoteTo = request["From"];
                    lastCall.RemoteTarget = Uri(request["Contact"] ?? request["From"]);
                    // The 180 already carries our tag, the same one the later 200 or 486 uses.
                    Respond(request, source, 180, "Ringing", lastCall.LocalTag, null);
                    string caller = User(request["From"]);
                    Write("Incoming call from " + caller);
                    if (ring != null)
                    {
                        try
                        {
                            ring.PlayLooping();
                        }
                        catch (Exception e)
                        {
                            Write("Ring: " + e.Message);
                        }
                    }
                    // Both delegates are invoked without null checks, so they must be set before a
                    // call can come in.
                    uiContext.Post(delegate
                    {
                        removeScreenSaverDelegate();
                        proxyCall("TO_UI_Incoming_Call", caller);
                    }, null);
                    break;
                case "ACK":
                    // An ACK establishes the call only after we have sent the 200.
                    if (inCall && lastCall.Answered)
                        lastCall.Established = true;
                    break;
                case "BYE":
                case "CANCEL":
                    // A BYE or CANCEL for an unknown Call-ID, or a CANCEL after we answered, gets
                    // 481.
                    if (!inCall || (request.Method == "CANCEL" && lastCall.Answered))
                    {
                        Respond(request, source, 481, "Call/Transaction Does Not Exist", null, null);
                        return;
                    }
                    Respond(request, source, 200, "OK", null, null);
                    if (request.Method == "CANCEL")
                        Respond(lastCall.Invite, lastCall.Source, 487, "Request Terminated", lastCall.LocalTag, null);
                    Write("Call ended by " + User(request["From"]));
                    EndCall();
                    uiContext.Post(delegate
                    {
                        proxyCall("TO_UI_goToMainPage");
                    }, null);
                    break;
            }
        }

        private void HandleResponse(SipMessage response, IPEndPoint source)
        {
            int status = response.Status;
            // Provisional responses such as 100 and 180 are ignored.
            if (status < 200)
                return;
            // Cases: a first 401 or 407 resends with credentials and the same expiry; any other
            // response of 300 or more is a failure; a 2xx to Expires 0 means unregistered; any
            // other 2xx means registered.
            if (response.Method == "REGISTER" && response["Call-ID"] == registerCallId)
            {
                if ((status == 401 || status == 407) && !registerAuthSent)
                {
                    SendRegister(registerExpires, response);
                }
                else if (status >= 300)
                {
                    Write("Registration failed: " + response.StartLine);
                    registered = false;
                    unregistered.Set();
                }
                else if (registerExpires == 0)
                {
                    Write("Unregistered from " + registrar);
                    registered = false;
                    unregistered.Set();
                }
                else
                {
                    int expires = registerExpires;
                    // The first ";expires=" in the first Contact header wins over the Expires
                    // header, which wins over the value requested. For example, ";expires=1800"
                    // gives 1800.
                    Match granted = Regex.Match(response["Contact"] ?? "", ";\\s*expires=(\\d+)");
                    if (granted.Success)
                        expires = int.Parse(granted.Groups[1].Value);
                    else if (response["Expires"] != null)
                        expires = int.Parse(response["Expires"]);
                    Write("Registered to " + registrar + " for " + expires + " s");
                    registered = true;
                    if (refreshTimer != null)
                        refreshTimer.Dispose();
                    // A one-shot timer fires at four fifths of the granted time: 3600 gives 2880
                    // s, and 1 gives 0, raised to 1 s. Its REGISTER has no credentials and resets
                    // registerAuthSent, so each refresh may be challenged and answered once.
                    refreshTimer = new Timer(delegate
                    {
                        lock (this)
                        {
                            SendRegister(3600, null);
                        }
                    }, null, Math.Max(1, expires * 4 / 5) * 1000L, Timeout.Infinite);
                }
                return;
            }
            // Responses to BYE and CANCEL are not acted on.
            if (response.Method != "INVITE")
                return;
            // Only an outgoing call can match an INVITE response.
            bool inCall = lastCall != null && !lastCall.Incoming && lastCall.CallId == response["Call-ID"];
            if (status >= 300)
            {
                string to = response["To"];
                int cseq = int.Parse(response["CSeq"].Split(' ')[0]);
                // Every non-2xx final INVITE response is ACKed back to its sender, even for calls
                // that are not ours. The ACK uses the response's To, From and Call-ID, the same
                // CSeq number and the branch of its first Via.
                Send(source, Request("ACK", Uri(to), source, Branch(response["Via"]), response["From"], to, response["Call-ID"], cseq, "", null));
                if (!inCall)
                    return;
                // One retry with credentials only; AuthSent stops a second.
                if ((status == 401 || status == 407) && !lastCall.AuthSent)
                {
                    lastCall.AuthSent = true;
                    SendInvite(response);
                    return;
                }
                Write("Call failed: " + response.StartLine);
                EndCall();
            }
            else if (inCall)
            {
                lastCall.RemoteTo = response["To"];
                lastCall.RemoteTarget = Uri(response["Contact"] ?? response["To"]);
                lastCall.Established = true;
                SendInDialog("ACK", lastCall.InviteCSeq);
                Write("Call established");
            }
        }

        private void EndCall()
        {
            lastCall = null;
            StopRing();
        }

        /// <summary>
        /// Errors from the player are swallowed so that ending a call cannot fail here.
        /// </summary>
        private void StopRing()
        {
            try
            {
                if (ring != null)
                    ring.Stop();
            }
            catch (Exception)
            {
            }
        }

        private void Write(string message)
        {
            // Posted, not run inline, so the handlers never call into the UI while holding the
            // lock.
            uiContext.Post(delegate
            {
                wm(message);
            }, null);
        }

        private void Send(IPEndPoint target, string message)
        {
            // The socket is read once, so a concurrent StopSip setting it null between the check
            // and the send cannot cause a null dereference. Before RunSip or after StopSip,
            // nothing is sent.
            UdpClient sending = socket;
            if (sending == null)
                return;
            byte[] data = Encoding.UTF8.GetBytes(message);
            sending.Send(data, data.Length, target);
        }

        /// <summary>
        /// The Via carries this machine's address toward target, plus rport, so replies can come
        /// back to the port we sent from. headers must be empty or end in CRLF, because Body
        /// appends Content-Length and the blank line.
        /// </summary>
        private string Request(string method, string uri, IPEndPoint target, string branch, string from, string to, string callId, int cseq, string headers, string body)
        {
            return method + " " + uri + " SIP/2.0\r\n" +
                "Via: SIP/2.0/UDP " + LocalAddress(target) + ":" + SipPort + ";branch=" + branch + ";rport\r\n" +
                "Max-Forwards: 70\r\n" +
                "From: " + from + "\r\n" +
                "To: " + to + "\r\n" +
                "Call-ID: " + callId + "\r\n" +
                "CSeq: " + cseq + " " + method + "\r\n" +
                "User-Agent: Player\r\n" +
                headers + Body(body);
        }

        /// <summary>
        /// Every Via is copied in order, and From, Call-ID and CSeq are copied unchanged. Our tag
        /// is added to To only when To has none. A Contact is added only to 1xx and 2xx answers to
        /// INVITE. The response goes to the datagram's source, not to the Via address.
        /// </summary>
        private void Respond(SipMessage request, IPEndPoint target, int status, string reason, string toTag, string body)
        {
            StringBuilder response = new StringBuilder("SIP/2.0 " + status + " " + reason + "\r\n");
            foreach (string via in request.All("Via"))
                response.Append("Via: " + via + "\r\n");
            string to = request["To"];
            if (toTag != null && Tag(to) == null)
                to += ";tag=" + toTag;
            response.Append("From: " + request["From"] + "\r\nTo: " + to + "\r\nCall-ID: " + request["Call-ID"] + "\r\nCSeq: " + request["CSeq"] + "\r\n");
            if (request.Method == "INVITE" && status < 300)
                response.Append("Contact: <sip:" + userName + "@" + LocalAddress(target) + ":" + SipPort + ">\r\n");
            Send(target, response + Body(body));
        }

        private static string Body(string body)
        {
            if (body == null)
                return "Content-Length: 0\r\n\r\n";
            // Content-Length counts UTF-8 bytes, not characters.
            return "Content-Type: application/sdp\r\nContent-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body;
        }

        // Audio in PCMU only, offered or answered alike.
        private string Sdp(IPEndPoint peer)
        {
            IPAddress local = LocalAddress(peer);
            // Whole seconds since the year 1 in UTC, used as both session id and version.
            long session = DateTime.UtcNow.Ticks / 10000000;
            return "v=0\r\no=player " + session + " " + session + " IN IP4 " + local + "\r\ns=Player\r\nc=IN IP4 " + local + "\r\nt=0 0\r\n" +
                "m=audio " + RtpPort + " RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\na=sendrecv\r\n";
        }

        // RFC 2617 digest, with qop=auth when the challenge offers it.
        private string Authorization(SipMessage challenge, string method, string uri)
        {
            bool proxy = challenge.Status == 407;
            string header = challenge[proxy ? "Proxy-Authenticate" : "WWW-Authenticate"] ?? "";
            string realm = Param(header, "realm");
            string nonce = Param(header, "nonce");
            string opaque = Param(header, "opaque");
            string qop = Param(header, "qop");
            string ha1 = Utilities.CriptoUtils.MD5c(authName + ":" + realm + ":" + password);
            string ha2 = Utilities.CriptoUtils.MD5c(method + ":" + uri);
            string value = "Digest username=\"" + authName + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\", algorithm=MD5";
            if (qop != null && Array.IndexOf(qop.Replace(" ", "").Split(','), "auth") >= 0)
            {
                string cnonce = NewTag();
                value += ", qop=auth, nc=00000001, cnonce=\"" + cnonce + "\", response=\"" + Utilities.CriptoUtils.MD5c(ha1 + ":" + nonce + ":00000001:" + cnonce + ":auth:" + ha2) + "\"";
            }
            else
            {
                value += ", response=\"" + Utilities.CriptoUtils.MD5c(ha1 + ":" + nonce + ":" + ha2) + "\"";
            }
            if (opaque != null)
                value += ", opaque=\"" + opaque + "\"";
            return (proxy ? "Proxy-Authorization: " : "Authorization: ") + value + "\r\n";
        }

        /// <summary>
        /// The lookbehind keeps "nonce" from matching inside "cnonce". Values may be quoted or bare
        /// and names match in any case, so in Digest realm="pbx", nonce=abc the name nonce gives
        /// abc.
        /// </summary>
        private static string Param(string header, string name)
        {
            Match match = Regex.Match(header, "(?<![\\w-])" + name + "=(?:\"([^\"]*)\"|([^,\\s]+))", RegexOptions.IgnoreCase);
            if (!match.Success)
                return null;
            return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
        }

        /// <summary>
        /// "&lt;sip:a@b&gt;;tag=12ab" gives "12ab"; with no tag, the result is null.
        /// </summary>
        private static string Tag(string nameAddr)
        {
            Match match = Regex.Match(nameAddr, ";\\s*tag=([^;>\\s]+)");
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>
        /// With no branch parameter, the failed match yields an empty string.
        /// </summary>
        private static string Branch(string via)
        {
            return Regex.Match(via, ";\\s*branch=([^;,\\s]+)").Groups[1].Value;
        }

        // The URI of a header such as "Name" <sip:user@host:port;transport=udp>;tag=x
        private static string Uri(string nameAddr)
        {
            int open = nameAddr.IndexOf('<');
            if (open >= 0)
                return nameAddr.Substring(open + 1, nameAddr.IndexOf('>', open) - open - 1);
            // Without angle brackets, the text before the first ';' is taken.
            return nameAddr.Split(';')[0].Trim();
        }

        /// <summary>
        /// "\"Door\" &lt;sip:201@pbx&gt;" gives 201; a URI with no '@' gives what follows the
        /// colon, so sip:pbx gives pbx.
        /// </summary>
        private static string User(string nameAddr)
        {
            string uri = Uri(nameAddr);
            int colon = uri.IndexOf(':');
            int at = uri.IndexOf('@');
            return at > colon ? uri.Substring(colon + 1, at - colon - 1) : uri.Substring(colon + 1);
        }

        private static string HostPort(string uri)
        {
            string rest = uri.Substring(uri.IndexOf(':') + 1);
            rest = rest.Substring(rest.IndexOf('@') + 1);
            return rest.Split(';', '?')[0];
        }

        // "host[:port]", the port 5060 when none is given.
        private static IPEndPoint Resolve(string hostPort)
        {
            string[] parts = hostPort.Split(':');
            int port = parts.Length > 1 ? int.Parse(parts[1]) : SipPort;
            IPAddress address;
            if (!IPAddress.TryParse(parts[0], out address))
                address = Array.Find(Dns.GetHostAddresses(parts[0]), a => a.AddressFamily == AddressFamily.InterNetwork);
            return new IPEndPoint(address, port);
        }

        // This machine's address on the route to the peer.
        private static IPAddress LocalAddress(IPEndPoint peer)
        {
            // Connect on a UDP socket sends nothing; it only makes the OS choose the route and
            // source address.
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(peer);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }

        private string NewTag()
        {
            // Two Random.Next values, each printed as 8 hex digits, so 16 characters.
            return random.Next().ToString("x8") + random.Next().ToString("x8");
        }

        private string NewBranch()
        {
            // The z9hG4bK prefix marks a branch as built under RFC 3261 rules.
            return "z9hG4bK" + NewTag();
        }

        /// <summary>
        /// A parsed SIP start line and header list. Headers keep their order and duplicates, and
        /// compact names are expanded so lookups by full name find them. The body is never read.
        /// </summary>
        private class SipMessage
        {
            private static readonly Dictionary<string, string> compact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "v", "Via" }, { "f", "From" }, { "t", "To" }, { "i", "Call-ID" }, { "m", "Contact" }, { "l", "Content-Length" }, { "c", "Content-Type" }
            };

            private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

            public string StartLine;

            public static SipMessage Parse(string text)
            {
                int end = text.IndexOf("\r\n\r\n");
                // && binds tighter than ||, and the Substring is reached only once end >= 0, so a
                // CRLF is known to exist. A response starts with "SIP/2.0 ", and a request's first
                // line ends with " SIP/2.0".
                if (end < 0 || !text.StartsWith("SIP/2.0 ") && !text.Substring(0, text.IndexOf("\r\n")).EndsWith(" SIP/2.0"))
                    return null;
                string[] lines = text.Substring(0, end).Split(new string[] { "\r\n" }, StringSplitOptions.None);
                SipMessage message = new SipMessage();
                message.StartLine = lines[0];
                for (int i = 1; i < lines.Length; i++)
                {
                    int colon = lines[i].IndexOf(':');
                    // Lines with no colon, or starting with one, are skipped.
                    if (colon <= 0)
                        continue;
                    string name = lines[i].Substring(0, colon).Trim();
                    string full;
                    if (compact.TryGetValue(name, out full))
                        name = full;
                    message.headers.Add(new KeyValuePair<string, string>(name, lines[i].Substring(colon + 1).Trim()));
                }
                return message;
            }

            public bool IsResponse
            {
                get { return StartLine.StartsWith("SIP/2.0 "); }
            }

            public int Status
            {
                // "SIP/2.0 401 Unauthorized" gives 401; a malformed code makes int.Parse throw.
                get { return int.Parse(StartLine.Split(' ')[1]); }
            }

            // The request's method, or for a response that of its CSeq.
            public string Method
            {
                // "CSeq: 2 INVITE" gives INVITE.
                get { return IsResponse ? this["CSeq"].Split(' ')[1] : StartLine.Split(' ')[0]; }
            }

            /// <summary>
            /// The first value of the named header, in any case, or null when absent.
            /// </summary>
            public string this[string name]
            {
                get
                {
                    foreach (string value in All(name))
                        return value;
                    return null;
                }
            }

            public IEnumerable<string> All(string name)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    if (string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase))
                        yield return header.Value;
                }
            }
        }
    }
}

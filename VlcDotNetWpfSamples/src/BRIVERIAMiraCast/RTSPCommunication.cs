/*
 * Plays the Wi-Fi Display sink's side of RTSP over one TCP connection to the source.
 * StartCommunication starts a background thread that connects and hands the stream to a Session.
 * Session.Run reads one message at a time and sends requests to OnRequest and responses to
 * OnResponse. Requests this side sends are remembered by CSeq so their responses can be matched. A
 * SETUP trigger leads to SETUP, then PLAY on its 200, then TriggerRSP. A TEARDOWN trigger sends
 * TEARDOWN and raises TriggerDisconnect, and every event runs on the connection's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CommonFolder = BRIVERIA.DT.CommonFolder;

namespace BRIVERIAMiraCast
{
    /// <summary>
    /// Carries only the event type. The connection details stay inside RTSPCommunication.
    /// </summary>
    public class RTSPEventArgs : EventArgs
    {
        public enum EventArgsType
        {
            Info,
            TriggerRSP,
            TriggerDisconnect
        }

        public EventArgsType RTSPEventType { get; set; }
    }

    /// <summary>
    /// The Wi-Fi Display sink side of RTSP: answers the source's M1, M3, M4 and M5 requests, sends
    /// its own OPTIONS (M2), SETUP (M6) and PLAY (M7), and TEARDOWN when the source triggers it.
    /// Each connection runs on a background thread of its own.
    /// </summary>
    public class RTSPCommunication
    {
        public delegate void RTSPCommunicationEventHandler(object sender, RTSPEventArgs args);

        /// <summary>The UDP port announced to the source, where the player receives the stream.</summary>
        public const ushort RtpPort = 19000;

        /// <summary>
        /// Invoked synchronously on the connection thread, so a subscriber that touches UI objects
        /// must marshal to its own thread.
        /// </summary>
        private readonly RTSPCommunicationEventHandler _handler;

        public RTSPCommunication(RTSPCommunicationEventHandler handler)
        {
            _handler = handler;
        }

        public void StartCommunication(IPAddress addr, ushort port)
        {
            // Each call makes a new thread and a new Session, and nothing ties them together.
            // IsBackground keeps the thread from holding the process open.
            var thread = new Thread(() => Communicate(addr, port));
            thread.IsBackground = true;
            thread.Start();
        }

        private class Message
        {
            public string StartLine;
            /// <summary>
            /// Header names match case-insensitively, and a repeated header keeps its last value.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body = "";

            public string Header(string name)
            {
                string value;
                // A missing header yields "" rather than null, so callers can Split or parse the
                // result directly.
                return Headers.TryGetValue(name, out value) ? value : "";
            }
        }

        private void Communicate(IPAddress addr, ushort port)
        {
            try
            {
                // The client is disposed when Run returns, either because the source closed or
                // because OnResponse gave up, and also when an exception is thrown.
                using (var client = new TcpClient())
                {
                    client.Connect(addr, port);
                    new Session(this, client.GetStream()).Run();
                }
            }
            catch (Exception e)
            {
                // Connect refusals and I/O errors end up here. They are logged, the thread ends,
                // and no event is raised.
                CommonFolder.Logger.log_error(e.ToString(), e.HResult, "RTSPCommunication", "Communicate");
            }
        }

        private void Raise(RTSPEventArgs.EventArgsType type)
        {
            _handler(this, new RTSPEventArgs { RTSPEventType = type });
        }

        private class Session
        {
            private readonly RTSPCommunication _owner;
            private readonly Stream _stream;
            /// <summary>The method of each request this sink sent, by its CSeq.</summary>
            private readonly Dictionary<string, string> _sent = new Dictionary<string, string>();
            /// <summary>
            /// Pre-incremented in Send, so the first request this sink sends carries CSeq 1.
            /// </summary>
            private int _cseq;
            private string _presentationUrl = "";
            /// <summary>
            /// Filled from the SETUP response and echoed in PLAY and TEARDOWN. It stays "" until
            /// then.
            /// </summary>
            private string _session = "";

            public Session(RTSPCommunication owner, Stream stream)
            {
                _owner = owner;
                _stream = stream;
            }

            public void Run()
            {
                Message message;
                // Read returns null on a closed connection or a truncated body, which ends the
                // session.
                while ((message = Read()) != null)
                {
                    string[] start = message.StartLine.Split(' ');
                    // A response's start line looks like "RTSP/1.0 200 OK", so start[1] is its
                    // status. A request's start line begins with its method.
                    if (start[0].StartsWith("RTSP/"))
                    {
                        // Returning ends the session, and the using block in Communicate then
                        // closes the connection.
                        if (!OnResponse(message, start.Length > 1 ? start[1] : ""))
                            return;
                    }
                    else
                        OnRequest(message, start[0]);
                }
            }

            private void OnRequest(Message request, string method)
            {
                string cseq = request.Header("CSeq");
                switch (method)
                {
                    case "OPTIONS":
                        // The reply to the source's OPTIONS goes out before this sink's own
                        // OPTIONS.
                        Reply(cseq, "Public: org.wfa.wfd1.0, GET_PARAMETER, SET_PARAMETER\r\n", "");
                        Send("OPTIONS * RTSP/1.0", "Require: org.wfa.wfd1.0\r\n");
                        break;
                    case "GET_PARAMETER":
                        var body = new StringBuilder();
                        // Each body line names one parameter and is answered as "name: value". An
                        // empty body, such as a keep-alive, gets a 200 with no Content-Type and no
                        // body.
                        foreach (string name in Lines(request.Body))
                            body.Append(name).Append(": ").Append(ParameterValue(name)).Append("\r\n");
                        Reply(cseq, body.Length == 0 ? "" : "Content-Type: text/parameters\r\n", body.ToString());
                        break;
                    case "SET_PARAMETER":
                        // The 200 goes out before the parameters are acted on, so it precedes any
                        // SETUP or TEARDOWN they trigger.
                        Reply(cseq, "", "");
                        foreach (string line in Lines(request.Body))
                            OnParameter(line);
                        break;
                }
            }

            private static string ParameterValue(string name)
            {
                // Fixed capability strings are returned for the three known names, and any other
                // name is answered "none".
                switch (name)
                {
                    case "wfd_video_formats":
                        return "00 00 01 08 0001FFFF 1FFFFFFF 00000FFF 00 0000 0000 00 none none";
                    case "wfd_audio_codecs":
                        return "LPCM 00000003 00, AAC 00000001 00";
                    case "wfd_client_rtp_ports":
                        // For example, "RTP/AVP/UDP;unicast 19000 0 mode=play".
                        return "RTP/AVP/UDP;unicast " + RtpPort + " 0 mode=play";
                    default:
                        return "none";
                }
            }

            private void OnParameter(string line)
            {
                // Splits at the first colon so that URL values keep their own colons, and ignores
                // lines that have no colon.
                int colon = line.IndexOf(':');
                if (colon < 0)
                    return;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name == "wfd_presentation_URL")
                    _presentationUrl = value.Split(' ')[0];
                else if (name == "wfd_trigger_method" && value == "SETUP")
                    Send("SETUP " + _presentationUrl + " RTSP/1.0", "Transport: RTP/AVP/UDP;unicast;client_port=" + RtpPort + "\r\n");
                else if (name == "wfd_trigger_method" && value == "TEARDOWN")
                {
                    // The session id comes from the SETUP response, or is "" if none has arrived
                    // yet.
                    Send("TEARDOWN " + _presentationUrl + " RTSP/1.0", "Session: " + _session + "\r\n");
                    _owner.Raise(RTSPEventArgs.EventArgsType.TriggerDisconnect);
                }
            }

            /// <summary>Returns false when the session cannot go on.</summary>
            private bool OnResponse(Message response, string status)
            {
                string method;
                // Responses whose CSeq this sink never sent are ignored and the session goes on.
                // Entries in _sent are never removed.
                if (!_sent.TryGetValue(response.Header("CSeq"), out method))
                    return true;
                if (status != "200")
                {
                    CommonFolder.Logger.log_error(method + " answered " + response.StartLine, 0, "RTSPCommunication", "OnResponse");
                    // A failed SETUP or PLAY stops the session. Other failed requests are only
                    // logged.
                    return method != "SETUP" && method != "PLAY";
                }
                // A 200 to SETUP leads to PLAY, and a 200 to PLAY raises TriggerRSP. For a header
                // "Session: abc;timeout=30", the id kept is "abc".
                if (method == "SETUP")
                {
                    _session = response.Header("Session").Split(';')[0].Trim();
                    Send("PLAY " + _presentationUrl + " RTSP/1.0", "Session: " + _session + "\r\n");
                }
                else if (method == "PLAY")
                    _owner.Raise(RTSPEventArgs.EventArgsType.TriggerRSP);
                return true;
            }

            private void Reply(string cseq, string headers, string body)
            {
                // Every reply is 200 OK and echoes the request's CSeq. Each line in headers must
                // already end in CRLF.
                Write("RTSP/1.0 200 OK\r\nCSeq: " + cseq + "\r\n" + headers, body);
            }

            private void Send(string requestLine, string headers)
            {
                string cseq = (++_cseq).ToString();
                // Stores the method, such as "SETUP", under the new CSeq so OnResponse can tell
                // what was answered.
                _sent[cseq] = requestLine.Split(' ')[0];
                Write(requestLine + "\r\nCSeq: " + cseq + "\r\n" + headers, "");
            }

            private void Write(string head, string body)
            {
                // Content-Length is added only when there is a body. With ASCII, the byte count
                // equals the character count.
                if (body.Length > 0)
                    head += "Content-Length: " + Encoding.ASCII.GetByteCount(body) + "\r\n";
                // The blank line ends the head, and the body follows it directly.
                byte[] bytes = Encoding.ASCII.GetBytes(head + "\r\n" + body);
                _stream.Write(bytes, 0, bytes.Length);
            }

            /// <summary>Reads one message, or null when the source has closed the connection.</summary>
            private Message Read()
            {
                var message = new Message();
                string line;
                do
                {
                    // Blank lines between messages are skipped, and end of stream before a start
                    // line returns null.
                    line = ReadLine();
                    if (line == null)
                        return null;
                }
                while (line.Length == 0);
                message.StartLine = line;
                // The headers end at a blank line or at end of stream.
                while (!string.IsNullOrEmpty(line = ReadLine()))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        message.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                int length;
                // A missing, non-numeric or zero Content-Length means the message has no body.
                if (int.TryParse(message.Header("Content-Length"), out length) && length > 0)
                {
                    byte[] body = new byte[length];
                    int read = 0;
                    while (read < length)
                    {
                        // Read may return fewer bytes than asked, so the loop continues. A return
                        // of 0 means the peer closed, and the partial message is dropped.
                        int n = _stream.Read(body, read, length - read);
                        if (n == 0)
                            return null;
                        read += n;
                    }
                    message.Body = Encoding.ASCII.GetString(body);
                }
                return message;
            }

            private string ReadLine()
            {
                var line = new StringBuilder();
                int b;
                // Reads byte by byte so that no body bytes are consumed while scanning the head.
                // Each '\r' is dropped, so CRLF and bare LF both end a line.
                while ((b = _stream.ReadByte()) != '\n')
                {
                    // At end of stream a partial line is still returned. Null is returned only if
                    // nothing was read.
                    if (b < 0)
                        return line.Length > 0 ? line.ToString() : null;
                    if (b != '\r')
                        line.Append((char)b);
                }
                return line.ToString();
            }

            private static IEnumerable<string> Lines(string body)
            {
                // Splits on CRLF or LF, drops empty entries and trims each line.
                foreach (string line in body.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    yield return line.Trim();
            }
        }
    }
}

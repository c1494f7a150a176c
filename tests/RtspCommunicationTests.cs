/*
 * Acts as a Wi-Fi Display source on the loopback interface against the RTSPCommunication sink. The
 * constructor listens on a free port, has the sink connect to it, and wraps the accepted socket in
 * an ASCII reader and writer. Each test then scripts the source's side: Send issues requests,
 * Answer replies to the sink's own requests with their CSeq echoed, and Read parses every incoming
 * message. Events raised by the sink are queued so tests can wait for them, or rule them out, with
 * timeouts. xUnit builds a fresh instance per test, so each test gets its own connection, which
 * Dispose closes.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIVERIAMiraCast;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plays a Miracast source on 127.0.0.1 against the player's RTSP sink.
    /// </summary>
    public class RtspCommunicationTests : IDisposable
    {
        private const string Url = "rtsp://127.0.0.1/wfd1.0/streamid=0";
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled from the sink's callback, while TryTake with a timeout lets a test wait for an
        /// event or show that none came.
        /// </summary>
        private readonly BlockingCollection<RTSPEventArgs.EventArgsType> events = new BlockingCollection<RTSPEventArgs.EventArgsType>();
        private TcpClient sink;
        private StreamReader reader;
        private StreamWriter writer;

        public RtspCommunicationTests()
        {
            // The listener must be started before StartCommunication so that the sink's connect
            // finds it. Port 0 lets the OS pick a free port, which is read back on the next line.
            listener.Start();
            var communication = new RTSPCommunication((sender, args) => events.Add(args.RTSPEventType));
            communication.StartCommunication(IPAddress.Loopback, (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
            // Blocks until the sink connects. The 10 second receive timeout makes a silent sink
            // fail the read instead of hanging the test.
            sink = listener.AcceptTcpClient();
            sink.ReceiveTimeout = 10000;
            reader = new StreamReader(sink.GetStream(), Encoding.ASCII);
            // AutoFlush puts each Write on the socket at once. Without it, a request could sit in
            // the buffer while Read waits for a reply that never comes.
            writer = new StreamWriter(sink.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        }

        [Fact]
        public void SourceDrivesM1ToM7ThenTeardown()
        {
            Send("OPTIONS * RTSP/1.0", 1, "Require: org.wfa.wfd1.0");
            string m1 = Read();
            Assert.StartsWith("RTSP/1.0 200 OK\r\nCSeq: 1\r\n", m1);
            Assert.Contains("Public: org.wfa.wfd1.0, GET_PARAMETER, SET_PARAMETER\r\n", m1);

            string m2 = Read();
            Assert.StartsWith("OPTIONS * RTSP/1.0\r\n", m2);
            Assert.Contains("Require: org.wfa.wfd1.0\r\n", m2);
            Answer(m2, "");

            Send("GET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0", 2, "Content-Type: text/parameters", "wfd_video_formats\r\nwfd_audio_codecs\r\nwfd_client_rtp_ports\r\nwfd_uibc_capability\r\n");
            string m3 = Read();
            Assert.StartsWith("RTSP/1.0 200 OK\r\nCSeq: 2\r\n", m3);
            Assert.Contains("Content-Type: text/parameters\r\n", m3);
            Assert.Matches("\r\nwfd_video_formats: [0-9A-F]{2} ", m3);
            Assert.Matches("\r\nwfd_audio_codecs: [A-Z]", m3);
            Assert.Contains("\r\nwfd_client_rtp_ports: RTP/AVP/UDP;unicast " + RTSPCommunication.RtpPort + " 0 mode=play\r\n", m3);
            Assert.Contains("\r\nwfd_uibc_capability: none\r\n", m3);

            Send("SET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0", 3, "Content-Type: text/parameters", "wfd_presentation_URL: " + Url + " none\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK\r\nCSeq: 3\r\n", Read());
            Send("SET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0", 4, "Content-Type: text/parameters", "wfd_trigger_method: SETUP\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK\r\nCSeq: 4\r\n", Read());

            string m6 = Read();
            Assert.StartsWith("SETUP " + Url + " RTSP/1.0\r\n", m6);
            Assert.Contains("Transport: RTP/AVP/UDP;unicast;client_port=" + RTSPCommunication.RtpPort + "\r\n", m6);
            // The sink numbers its own requests, so SETUP must not reuse the CSeq of its earlier
            // OPTIONS.
            Assert.NotEqual(CSeq(m2), CSeq(m6));
            // The PLAY checked below must carry the session id without the ;timeout=30 suffix.
            Answer(m6, "Session: 6B8B4567;timeout=30\r\nTransport: RTP/AVP/UDP;unicast;client_port=19000;server_port=5000\r\n");

            string m7 = Read();
            Assert.StartsWith("PLAY " + Url + " RTSP/1.0\r\n", m7);
            Assert.Contains("Session: 6B8B4567\r\n", m7);
            // Half a second with no event shows that playback waits for the PLAY reply.
            Assert.False(events.TryTake(out _, 500), "playback was triggered before PLAY was answered");
            Answer(m7, "Session: 6B8B4567\r\n");
            Assert.True(events.TryTake(out var played, 5000));
            Assert.Equal(RTSPEventArgs.EventArgsType.TriggerRSP, played);

            Send("SET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0", 5, "Content-Type: text/parameters", "wfd_trigger_method: TEARDOWN\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK\r\nCSeq: 5\r\n", Read());
            string teardown = Read();
            Assert.StartsWith("TEARDOWN " + Url + " RTSP/1.0\r\n", teardown);
            Assert.Contains("Session: 6B8B4567\r\n", teardown);
            Assert.True(events.TryTake(out var disconnected, 5000));
            Assert.Equal(RTSPEventArgs.EventArgsType.TriggerDisconnect, disconnected);
        }

        [Fact]
        public void KeepAliveGetsBare200AndRefusedSetupEndsTheSession()
        {
            Send("GET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0", 7, null);
            Assert.Equal("RTSP/1.0 200 OK\r\nCSeq: 7\r\n", Read());

            Send("SET_PARAMETER rtsp://localhost/wfd1.0 RTSP/1.0", 8, "Content-Type: text/parameters", "wfd_presentation_URL: " + Url + " none\r\nwfd_trigger_method: SETUP\r\n");
            Assert.StartsWith("RTSP/1.0 200 OK\r\nCSeq: 8\r\n", Read());
            string setup = Read();
            Assert.StartsWith("SETUP " + Url + " RTSP/1.0\r\n", setup);
            // A non-200 answer to SETUP. The sink is expected to close the connection, so ReadLine
            // returns null, without raising any event.
            writer.Write("RTSP/1.0 454 Session Not Found\r\nCSeq: " + CSeq(setup) + "\r\n\r\n");

            Assert.Null(reader.ReadLine());
            Assert.Empty(events);
        }

        public void Dispose()
        {
            sink.Close();
            listener.Stop();
        }

        private void Send(string requestLine, int cseq, string header, string body = "")
        {
            // A null header leaves only the CSeq line, as in the keep-alive GET_PARAMETER.
            writer.Write(requestLine + "\r\nCSeq: " + cseq + "\r\n" + (header == null ? "" : header + "\r\n"));
            // Body length equals its byte count because the stream is ASCII. An empty body gets no
            // Content-Length header.
            if (body.Length > 0)
                writer.Write("Content-Length: " + body.Length + "\r\n");
            writer.Write("\r\n" + body);
        }

        private void Answer(string request, string headers)
        {
            writer.Write("RTSP/1.0 200 OK\r\nCSeq: " + CSeq(request) + "\r\n" + headers + "\r\n");
        }

        /// <summary>One message: its head with every line ended by CRLF, then its body.</summary>
        private string Read()
        {
            var message = new StringBuilder();
            int length = 0;
            string line;
            // Head lines run until the empty line. A null line means the sink closed the
            // connection mid-message, which fails the assert.
            while ((line = reader.ReadLine()) != "")
            {
                Assert.NotNull(line);
                message.Append(line).Append("\r\n");
                if (line.StartsWith("Content-Length:"))
                    length = int.Parse(line.Substring(15).Trim());
            }
            var body = new char[length];
            // Read may return fewer chars than asked, so this loops until the Content-Length count
            // is filled. A length of 0 skips the body.
            for (int read = 0; read < length;)
                read += reader.Read(body, read, length - read);
            return message.Append(body).ToString();
        }

        private static string CSeq(string message)
        {
            // 8 is the length of "\r\nCSeq: ". For "OPTIONS * RTSP/1.0\r\nCSeq: 5\r\n", the text
            // between it and the next CRLF is "5". Read ends every head line with CRLF, so that
            // closing CRLF is present.
            int start = message.IndexOf("\r\nCSeq: ") + 8;
            return message.Substring(start, message.IndexOf("\r\n", start) - start);
        }
    }
}

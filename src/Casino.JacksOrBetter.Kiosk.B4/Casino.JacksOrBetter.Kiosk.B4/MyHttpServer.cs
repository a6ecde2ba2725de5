namespace Casino.JacksOrBetter.Kiosk
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;

    public delegate string HttpStatsRequestReceivedEventHandler(object sender, string data);

    /// <summary>
    /// Serves HTTP on a port: the body of each request goes to HttpStatsRequestReceived, and what it
    /// returns is the answer; an exception from it is answered with status 500 and its message. A request
    /// whose Content-Length is not a number from 0 to MaxLength is answered with status 400.
    /// </summary>
    public class MyHttpServer
    {
        // The longest body taken: a game request is a few kilobytes
        private const int MaxLength = 1024 * 1024;

        /// <summary>
        /// Guards _ended and the listener's start and stop, so an end() that comes before listen()
        /// keeps the listener from ever starting.
        /// </summary>
        private readonly object _lock = new object();
        private readonly TcpListener _listener;
        private bool _ended;

        public event HttpStatsRequestReceivedEventHandler HttpStatsRequestReceived;

        public MyHttpServer(int port)
        {
            _listener = new TcpListener(IPAddress.Any, port);
        }

        /// <summary>
        /// Serves requests, one at a time, until end() is called.
        /// </summary>
        public void listen()
        {
            lock (_lock)
            {
                if (_ended)
                {
                    return;
                }
                _listener.Start();
            }

            while (true)
            {
                TcpClient client;
                // Stopping the listener in end() makes the blocked accept throw. Only once _ended
                // is set is that taken as a normal exit; any other exception leaves listen().
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception) when (_ended)
                {
                    return;
                }

                using (client)
                {
                    // Only IOException is caught here: a client that drops mid-request is logged
                    // and the loop moves on to the next client.
                    try
                    {
                        process(client.GetStream());
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("MyHttpServer: {0}", e.Message);
                    }
                }
            }
        }

        public void end()
        {
            lock (_lock)
            {
                _ended = true;
                _listener.Stop();
            }
        }

        private void process(NetworkStream stream)
        {
            // Request line and headers, up to the blank line
            var head = new StringBuilder();
            // The head is read one byte at a time, so no body byte is taken before Content-Length
            // is known. Each byte becomes one char, so header text is treated as single-byte.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return;
                }
                head.Append((char)b);
            }

            int length = 0;
            foreach (string line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    // A value that is not an integer becomes -1 and is refused below. With no
                    // header the length stays 0 and the body is empty. If the header repeats, the
                    // last one wins.
                    length = int.TryParse(line.Substring("Content-Length:".Length).Trim(), out length) ? length : -1;
                }
                else if (line.StartsWith("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
                {
                    // This is sent at once, so a client waiting for it goes on to send the body.
                    Write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
                }
            }

            if (length < 0 || length > MaxLength)
            {
                Write(stream, "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                return;
            }

            var body = new byte[length];
            for (int read = 0, n; read < length; read += n)
            {
                // A connection that closes before the full body arrives gets no answer at all.
                if ((n = stream.Read(body, read, length - read)) == 0)
                {
                    return;
                }
            }

            string status = "200 OK";
            string answer;
            try
            {
                answer = HttpStatsRequestReceived(this, Encoding.UTF8.GetString(body));
            }
            catch (Exception e)
            {
                status = "500 Internal Server Error";
                answer = e.Message;
            }

            // A null answer is sent as an empty body; the length header counts UTF-8 bytes, not
            // chars.
            byte[] content = Encoding.UTF8.GetBytes(answer ?? "");
            Write(stream, string.Format("HTTP/1.1 {0}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", status, content.Length));
            stream.Write(content, 0, content.Length);
        }

        private static void Write(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

// Stand-in Usenet (NNTP) server, for running and testing GetHeaders on this machine: no served
// package offers the XZVER compressed overview. It serves the articles of a spool folder
// (<spool>/<group>/<article number>, each file header lines, a blank line and the body) on
// loopback, one connection after another. It shares no code with the NntpClientLib stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NewsServer
{
    class Program
    {
        /// <summary>
        /// Usage: NewsServer &lt;spool folder&gt; &lt;port&gt; &lt;username&gt; &lt;password&gt; [noxzver]
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: NewsServer <spool folder> <port> <username> <password> [noxzver]");
                return;
            }
            var listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[1]));
            listener.Start();
            Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " on localhost:" + args[1]);
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        new Session(client.GetStream(), args).Run();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Connection ended : " + ex.Message);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One client connection: its login and selected group.
    /// </summary>
    class Session
    {
        private readonly StreamReader m_reader;
        private readonly BufferedStream m_out;
        private readonly string[] m_args;
        private string m_user;
        private bool m_loggedIn;
        private string m_group;

        public Session(Stream stream, string[] args)
        {
            m_reader = new StreamReader(stream, Encoding.UTF8);
            m_out = new BufferedStream(stream);
            m_args = args;
        }

        /// <summary>
        /// Answers commands until QUIT or until the client drops.
        /// </summary>
        public void Run()
        {
            Send("200 NewsServer stand-in ready");
            m_out.Flush();
            string line;
            while ((line = m_reader.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 2);
                var command = parts[0].ToUpperInvariant();
                var argument = parts.Length > 1 ? parts[1].Trim() : "";
                var auth = argument.Split(' ', 2);
                if (command == "QUIT")
                {
                    Send("205 closing connection");
                    m_out.Flush();
                    return;
                }
                else if (command == "CAPABILITIES")
                {
                    Send("101 capability list follows");
                    var capabilities = new List<string> { "VERSION 2", "READER", "AUTHINFO USER", "OVER" };
                    if (!m_args.Skip(4).Contains("noxzver"))
                        capabilities.Add("XZVER");
                    SendBlock(capabilities.Select(Encoding.UTF8.GetBytes));
                }
                else if (command == "AUTHINFO" && auth.Length == 2 && auth[0].ToUpperInvariant() == "USER")
                {
                    m_user = auth[1];
                    Send("381 password required");
                }
                else if (command == "AUTHINFO" && auth.Length == 2 && auth[0].ToUpperInvariant() == "PASS")
                {
                    m_loggedIn = m_user == m_args[2] && auth[1] == m_args[3];
                    Send(m_loggedIn ? "281 authentication accepted" : "481 authentication failed");
                }
                else if (!m_loggedIn)
                {
                    Send("480 authentication required");
                }
                else if (command == "GROUP")
                {
                    Group(argument);
                }
                else if ((command == "XOVER" || command == "XZVER" || command == "HEAD") && m_group == null)
                {
                    Send("412 no newsgroup selected");
                }
                else if (command == "XOVER" || command == "XZVER")
                {
                    Overview(argument, command == "XZVER");
                }
                else if (command == "HEAD")
                {
                    Head(argument);
                }
                else
                {
                    Send("500 unknown command");
                }
                m_out.Flush();
            }
        }

        /// <summary>
        /// Selects a group folder and replies with its count, first and last article numbers.
        /// </summary>
        private void Group(string name)
        {
            var folder = Path.Combine(m_args[0], name);
            if (name.Length == 0 || !Directory.Exists(folder))
            {
                Send("411 no such newsgroup");
                return;
            }
            m_group = folder;
            var numbers = Articles();
            var first = numbers.Count > 0 ? numbers[0] : 0;
            var last = numbers.Count > 0 ? numbers[numbers.Count - 1] : 0;
            Send("211 " + numbers.Count + " " + first + " " + last + " " + name);
        }

        /// <summary>
        /// XOVER or XZVER "first-last": one overview line per article present in the range, as
        /// text or as a yEnc block of the text compressed with raw deflate.
        /// </summary>
        private void Overview(string range, bool compressed)
        {
            // The first number may be negative, so the separator is looked for after it.
            var dash = range.IndexOf('-', 1);
            var first = Int64.Parse(dash == -1 ? range : range.Substring(0, dash));
            var last = dash == -1 ? first : Int64.Parse(range.Substring(dash + 1));
            var lines = Articles().Where(n => n >= first && n <= last).Select(OverviewLine).ToList();
            if (lines.Count == 0)
            {
                Send("423 no articles in that range");
            }
            else if (!compressed)
            {
                Send("224 overview information follows");
                SendBlock(lines.Select(Encoding.UTF8.GetBytes));
            }
            else
            {
                Send("224 compressed overview information follows");
                var deflated = new MemoryStream();
                using (var deflater = new DeflateStream(deflated, CompressionLevel.Optimal))
                {
                    deflater.Write(Encoding.UTF8.GetBytes(String.Concat(lines.Select(line => line + "\r\n"))));
                }
                SendBlock(YEncode(deflated.ToArray()));
            }
        }

        /// <summary>
        /// HEAD n: the article's header lines as stored.
        /// </summary>
        private void Head(string argument)
        {
            var file = Path.Combine(m_group, argument);
            if (!Int64.TryParse(argument, out var number) || !File.Exists(file))
            {
                Send("423 no such article in this group");
                return;
            }
            var headerLines = File.ReadAllLines(file).TakeWhile(line => line.Length > 0).ToList();
            Send("221 " + number + " " + Field(Headers(headerLines), "Message-ID"));
            SendBlock(headerLines.Select(Encoding.UTF8.GetBytes));
        }

        /// <summary>
        /// The article numbers in the selected group's folder, read anew at each call.
        /// </summary>
        private List<long> Articles()
        {
            return Directory.GetFiles(m_group)
                .Select(Path.GetFileName)
                .Where(name => Int64.TryParse(name, out _))
                .Select(Int64.Parse)
                .OrderBy(number => number)
                .ToList();
        }

        /// <summary>
        /// Number, Subject, From, Date, Message-ID, References, bytes and body lines, tab-separated.
        /// </summary>
        private string OverviewLine(long number)
        {
            var file = Path.Combine(m_group, number.ToString());
            var lines = File.ReadAllLines(file);
            var blank = Array.IndexOf(lines, "");
            var headers = Headers(blank == -1 ? lines : lines.Take(blank));
            var bodyLines = blank == -1 ? 0 : lines.Length - blank - 1;
            return number + "\t" + Field(headers, "Subject") + "\t" + Field(headers, "From")
                + "\t" + Field(headers, "Date") + "\t" + Field(headers, "Message-ID")
                + "\t" + Field(headers, "References") + "\t" + new FileInfo(file).Length + "\t" + bodyLines;
        }

        /// <summary>
        /// Header names and values, folded lines joined to the header before them.
        /// </summary>
        private static Dictionary<string, string> Headers(IEnumerable<string> headerLines)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string name = null;
            foreach (var line in headerLines)
            {
                var colon = line.IndexOf(':');
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && name != null)
                {
                    headers[name] += " " + line.Trim();
                }
                else if (colon > 0)
                {
                    name = line.Substring(0, colon);
                    headers[name] = line.Substring(colon + 1).Trim();
                }
            }
            return headers;
        }

        private static string Field(Dictionary<string, string> headers, string name)
        {
            return headers.TryGetValue(name, out var value) ? value : "";
        }

        /// <summary>
        /// One yEnc block: each byte plus 42, with NUL, CR, LF and "=" escaped as "=" and the byte
        /// plus 64, in lines of at most 128 encoded bytes.
        /// </summary>
        private static List<byte[]> YEncode(byte[] data)
        {
            var lines = new List<byte[]> { Encoding.ASCII.GetBytes("=ybegin line=128 size=" + data.Length + " name=xzver") };
            var line = new List<byte>();
            foreach (var b in data)
            {
                var encoded = (byte)(b + 42);
                var output = encoded == 0 || encoded == '\r' || encoded == '\n' || encoded == '='
                    ? new[] { (byte)'=', (byte)(encoded + 64) }
                    : new[] { encoded };
                if (line.Count + output.Length > 128)
                {
                    lines.Add(line.ToArray());
                    line.Clear();
                }
                line.AddRange(output);
            }
            if (line.Count > 0)
                lines.Add(line.ToArray());
            lines.Add(Encoding.ASCII.GetBytes("=yend size=" + data.Length));
            return lines;
        }

        private void Send(string line)
        {
            m_out.Write(Encoding.UTF8.GetBytes(line + "\r\n"));
        }

        /// <summary>
        /// Sends the lines of a multi-line reply, dot-stuffed, and the closing "." line.
        /// </summary>
        private void SendBlock(IEnumerable<byte[]> lines)
        {
            foreach (var line in lines)
            {
                if (line.Length > 0 && line[0] == '.')
                    m_out.WriteByte((byte)'.');
                m_out.Write(line);
                m_out.Write(Encoding.ASCII.GetBytes("\r\n"));
            }
            Send(".");
        }
    }
}

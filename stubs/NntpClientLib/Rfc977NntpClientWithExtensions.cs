// Stand-in for the NNTP client library that GetHeaders uses, which no package registry serves:
// written from GetHeaders' own calls, not from any published copy of that library. It speaks
// NNTP (RFC 3977) over TCP, with the XZVER compressed overview (yEnc of raw deflate).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace NntpClientLib
{
    /// <summary>
    /// An NNTP reader connection: login, group selection and article headers, one command at a
    /// time. A reply other than the one expected throws with the server's line.
    /// </summary>
    public class Rfc977NntpClientWithExtensions
    {
        /// <summary>
        /// Header names of the overview fields, in the order the server sends them.
        /// </summary>
        private static readonly string[] m_overviewFields =
            { "Article-ID", "Subject", "From", "Date", "Message-ID", "References", "Bytes", "Lines" };

        private Stream m_stream;
        private bool? m_supportsXzver;

        public NewsgroupHeader CurrentGroup { get; private set; }

        /// <summary>
        /// True when the server's CAPABILITIES list names XZVER; asked once, on first use.
        /// </summary>
        public bool SupportsXzver
        {
            get
            {
                if (m_supportsXzver == null)
                {
                    m_supportsXzver = Command("CAPABILITIES").StartsWith("101") &&
                        ReadBlock().Any(line => Text(line).Trim().Equals("XZVER", StringComparison.OrdinalIgnoreCase));
                }
                return m_supportsXzver.Value;
            }
        }

        /// <summary>
        /// Connects to "host" on port 119, or to "host:port", and reads the server's greeting.
        /// </summary>
        public void Connect(string server)
        {
            var host = server;
            var port = 119;
            var colon = server.LastIndexOf(':');
            if (colon != -1)
            {
                host = server.Substring(0, colon);
                port = Int32.Parse(server.Substring(colon + 1));
            }
            m_stream = new BufferedStream(new TcpClient(host, port).GetStream());
            var greeting = Text(ReadLine());
            if (!greeting.StartsWith("200") && !greeting.StartsWith("201"))
                throw new Exception(greeting);
        }

        /// <summary>
        /// Logs in with AUTHINFO USER and AUTHINFO PASS.
        /// </summary>
        public void AuthenticateUser(string username, string password)
        {
            Expect("AUTHINFO USER " + username, "381");
            Expect("AUTHINFO PASS " + password, "281");
        }

        /// <summary>
        /// Selects a group and keeps its first and last article numbers as CurrentGroup.
        /// </summary>
        public void SelectNewsgroup(string group)
        {
            var reply = Expect("GROUP " + group, "211").Split(' ');
            CurrentGroup = new NewsgroupHeader
            {
                FirstArticleId = Int64.Parse(reply[2]),
                LastArticleId = Int64.Parse(reply[3])
            };
        }

        /// <summary>
        /// The overview (XOVER) of the articles first to last; empty when the range holds none.
        /// </summary>
        public IEnumerable<ArticleHeadersDictionary> RetrieveArticleHeaders(long first, long last)
        {
            return ParseOverview(RetrieveOverview("XOVER", first, last).Select(Text));
        }

        /// <summary>
        /// The overview of the articles first to last through XZVER: one yEnc block of the
        /// overview text compressed with raw deflate.
        /// </summary>
        public IEnumerable<ArticleHeadersDictionary> RetrieveArticleHeadersCompressed(long first, long last)
        {
            var data = YDecode(RetrieveOverview("XZVER", first, last));
            var text = new MemoryStream();
            if (data.Length > 0)
            {
                using (var inflater = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    inflater.CopyTo(text);
                }
            }
            return ParseOverview(Text(text.ToArray()).Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0));
        }

        /// <summary>
        /// The headers of one article (HEAD), folded lines joined to the header before them.
        /// </summary>
        public ArticleHeadersDictionary RetrieveArticleHeader(long id)
        {
            Expect("HEAD " + id, "221");
            var head = new ArticleHeadersDictionary();
            string name = null;
            foreach (var line in ReadBlock().Select(Text))
            {
                var colon = line.IndexOf(':');
                if ((line.StartsWith(" ") || line.StartsWith("\t")) && name != null)
                {
                    var values = head[name];
                    values[values.Count - 1] += line;
                }
                else if (colon > 0)
                {
                    name = line.Substring(0, colon);
                    head.AddHeader(name, line.Substring(colon + 1).Trim());
                }
            }
            return head;
        }

        /// <summary>
        /// Sends an XOVER or XZVER range and reads the lines of a 224 reply; a 423 reply (no
        /// article in the range) gives no lines.
        /// </summary>
        private List<byte[]> RetrieveOverview(string command, long first, long last)
        {
            var reply = Command(command + " " + first + "-" + last);
            if (reply.StartsWith("423"))
                return new List<byte[]>();
            if (!reply.StartsWith("224"))
                throw new Exception(reply);
            return ReadBlock();
        }

        /// <summary>
        /// Splits overview lines at their tabs into headers; fields after Lines are "Name: value".
        /// </summary>
        private static List<ArticleHeadersDictionary> ParseOverview(IEnumerable<string> lines)
        {
            var result = new List<ArticleHeadersDictionary>();
            foreach (var line in lines)
            {
                var fields = line.Split('\t');
                var head = new ArticleHeadersDictionary();
                for (int i = 0; i < fields.Length; i++)
                {
                    var colon = fields[i].IndexOf(':');
                    if (i < m_overviewFields.Length)
                        head.AddHeader(m_overviewFields[i], fields[i]);
                    else if (colon > 0)
                        head.AddHeader(fields[i].Substring(0, colon), fields[i].Substring(colon + 1).Trim());
                }
                result.Add(head);
            }
            return result;
        }

        /// <summary>
        /// Decodes the data lines of a yEnc block: each byte less 42, and a byte after "=" less
        /// 64 as well; the =ybegin, =ypart and =yend lines are skipped.
        /// </summary>
        private static byte[] YDecode(List<byte[]> lines)
        {
            var data = new MemoryStream();
            foreach (var line in lines)
            {
                if (line.Length > 1 && line[0] == '=' && line[1] == 'y')
                    continue;
                for (int i = 0; i < line.Length; i++)
                {
                    int b = line[i];
                    if (b == '=' && i + 1 < line.Length)
                        b = line[++i] - 64;
                    data.WriteByte((byte)(b - 42));
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// Sends an expected command and returns its reply, or throws with the reply when its code
        /// is not the one expected.
        /// </summary>
        private string Expect(string command, string code)
        {
            var reply = Command(command);
            if (!reply.StartsWith(code))
                throw new Exception(reply);
            return reply;
        }

        /// <summary>
        /// Sends one command line and returns the server's reply line.
        /// </summary>
        private string Command(string command)
        {
            var bytes = Encoding.UTF8.GetBytes(command + "\r\n");
            m_stream.Write(bytes, 0, bytes.Length);
            m_stream.Flush();
            return Text(ReadLine());
        }

        /// <summary>
        /// Reads the lines of a multi-line reply up to the "." line, undoing the dot-stuffing.
        /// </summary>
        private List<byte[]> ReadBlock()
        {
            var lines = new List<byte[]>();
            for (var line = ReadLine(); !(line.Length == 1 && line[0] == '.'); line = ReadLine())
                lines.Add(line.Length > 0 && line[0] == '.' ? line[1..] : line);
            return lines;
        }

        /// <summary>
        /// Reads one line as bytes, without its CR LF.
        /// </summary>
        private byte[] ReadLine()
        {
            var line = new MemoryStream();
            int b;
            while ((b = m_stream.ReadByte()) != '\n')
            {
                if (b == -1)
                    throw new IOException("Connection closed by the server");
                line.WriteByte((byte)b);
            }
            var bytes = line.ToArray();
            return bytes.Length > 0 && bytes[^1] == '\r' ? bytes[..^1] : bytes;
        }

        private static string Text(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes);
        }
    }
}

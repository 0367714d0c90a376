using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace GetHeaders.Tests
{
    /// <summary>
    /// A temporary folder with a spool of group alt.test, the stand-in news server serving it on
    /// a free loopback port, and runs of the real GetHeaders program in that folder.
    /// </summary>
    public sealed class Helper : IDisposable
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("getheaders").FullName;
        public string DataFile => Path.Combine(Folder, "(alt.test).tsv");
        public int ExitCode { get; private set; }
        private string Group => Path.Combine(Folder, "spool", "alt.test");
        private Process m_server;
        private int m_port;

        /// <summary>
        /// Writes article n of the spool, dated "date" (RFC 5322 form).
        /// </summary>
        public void Article(long n, string date, string subject = "Post")
        {
            Directory.CreateDirectory(Group);
            File.WriteAllText(Path.Combine(Group, n.ToString()), "From: Tester <t@test.invalid>\nSubject: " + subject
                + "\nDate: " + date + "\nMessage-ID: <" + n + "@test.invalid>\n\nBody line\n");
        }

        /// <summary>
        /// Articles first to last, one a day from 2026-11-01 at noon, skipping those in "missing".
        /// </summary>
        public void Days(int first, int last, params int[] missing)
        {
            for (int n = first; n <= last; n++)
                if (Array.IndexOf(missing, n) == -1)
                    Article(n, new DateTime(2026, 10, 31, 12, 0, 0).AddDays(n).ToString("r").Replace("GMT", "+0000"));
        }

        /// <summary>
        /// The data file line that GetHeaders writes for article n of the spool.
        /// </summary>
        public string Line(long n, string date, string subject = "Post")
        {
            var bytes = new FileInfo(Path.Combine(Group, n.ToString())).Length;
            return n + "\t" + date + "\t" + subject + "\tTester <t@test.invalid>\t<" + n + "@test.invalid>\t" + bytes + "\t0";
        }

        public void StartServer(bool xzver = true)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_server = Start("NewsServer.dll", Path.Combine(Folder, "spool"), m_port.ToString(), "user", "secret", xzver ? "" : "noxzver");
            if (m_server.StandardOutput.ReadLine() == null)
                throw new Exception("News server did not start: " + m_server.StandardError.ReadToEnd());
        }

        /// <summary>
        /// Runs GetHeaders against the server as user "user" with password "secret" for alt.test,
        /// followed by "args", and returns what it printed.
        /// </summary>
        public string Run(params string[] args)
        {
            var login = new[] { "-s", "localhost:" + m_port, "-u", "user", "-p", "secret", "-g", "alt.test" };
            return Exec([.. login, .. args]);
        }

        /// <summary>
        /// Runs GetHeaders with only "args" and returns what it printed.
        /// </summary>
        public string Exec(params string[] args)
        {
            using var process = Start("GetHeaders.dll", args);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            ExitCode = process.ExitCode;
            return output + error.Result;
        }

        public string[] Data()
        {
            return File.ReadAllLines(DataFile);
        }

        private Process Start(string assembly, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            // A zone east of UTC, so that a date left in local time shows in the data file.
            start.Environment["TZ"] = "Asia/Tokyo";
            return Process.Start(start);
        }

        public void Dispose()
        {
            if (m_server != null)
            {
                m_server.Kill();
                m_server.Dispose();
            }
            Directory.Delete(Folder, true);
        }
    }
}

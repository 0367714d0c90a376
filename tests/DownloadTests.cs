using System.IO;
using System.Linq;
using Xunit;

namespace GetHeaders.Tests
{
    /// <summary>
    /// Runs of the real program against the stand-in news server, one test a job.
    /// </summary>
    public class DownloadTests
    {
        [Fact]
        public void RefusedStartsNameWhatIsMissingAndWriteNothing()
        {
            using var h = new Helper();

            // With no arguments at all, every required option is reported at once, followed by the
            // usage text.
            var printed = h.Exec();
            Assert.Contains("Error in params", printed);
            foreach (var name in new[] { "Password", "Username", "Server", "Group" })
                Assert.Contains(name + " can not be empty", printed);
            Assert.Contains("-to  Trim Old", printed);

            // "-p" is the last argument and has no value after it, so the password still counts as
            // empty.
            printed = h.Exec("-s", "localhost:1", "-u", "user", "-g", "alt.test", "-p");
            Assert.Contains("Password can not be empty", printed);

            var missing = Path.Combine(h.Folder, "missing");
            printed = h.Exec("-s", "localhost:1", "-u", "user", "-p", "secret", "-g", "alt.test", "-dp", missing);
            Assert.Contains("Output path (" + missing + ") does not exist", printed);
            // Refused starts create nothing, not even a data file; no spool exists either, since
            // no article was written.
            Assert.Empty(Directory.GetFileSystemEntries(h.Folder));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FirstDownloadWritesTheNewestArticles(bool xzver)
        {
            using var h = new Helper();
            h.Days(1, 3);
            // The "+0000 (UTC)" comment, the non-ASCII letters and the "=" in the subject pass
            // through UTF-8 and, under XZVER, yEnc escaping and deflate.
            h.Article(4, "Thu, 05 Nov 2026 10:00:00 +0000 (UTC)", "Grüße . = über");
            // 11:30 at -0100 is 12:30 UTC, which is the time the data line must show.
            h.Article(5, "Fri, 06 Nov 2026 11:30:00 -0100", ".dotted");
            h.StartServer(xzver);

            // With 5 as the last article and "-rbs 2", the expected range is 3-5, which is three
            // articles and not two.
            var printed = h.Run("-rbs", "2");

            Assert.Equal(xzver, printed.Contains("Using compressed headers (xzver)"));
            Assert.Contains("Getting headers (3-5)", printed);
            Assert.Equal(new[]
            {
                h.Line(3, "2026-11-03 12:00:00Z"),
                h.Line(4, "2026-11-05 10:00:00Z", "Grüße . = über"),
                h.Line(5, "2026-11-06 12:30:00Z", ".dotted")
            }, h.Data());
        }

        [Fact]
        public void StartDateSearchStartsAtTheArticleFound()
        {
            using var h = new Helper();
            h.Days(1, 9);
            h.StartServer();

            var printed = h.Run("-sd", "2026-11-6", "-tbs", "0");

            Assert.Contains("Found date : 6 : 2026-11-06 12:00:00Z", printed);
            // Articles 1 to 5 predate the start date, so they are not written.
            Assert.Equal(new[] { "6", "7", "8", "9" }, h.Data().Select(Id));
        }

        [Fact]
        public void DownloadAllGoesBlockByBlockUntilTheEndDate()
        {
            using var h = new Helper();
            h.Days(1, 9);
            h.StartServer();

            var printed = h.Run("-sd", "2026-11-2", "-tbs", "0", "-rbs", "1", "-da", "true");
            Assert.Contains("Getting headers (8-9)", printed);
            Assert.Equal(new[] { "2", "3", "4", "5", "6", "7", "8", "9" }, h.Data().Select(Id));

            // The "end" prefix names a second data file, "end(alt.test).tsv", so this run does not
            // touch the first file. Article 6 is the first one past the end date, so the run stops
            // there and never asks for block 8-9.
            printed = h.Run("-fp", "end", "-sd", "2026-11-2", "-ed", "2026-11-5", "-tbs", "12", "-rbs", "1", "-da", "true");
            Assert.Contains("Cut off end date reached : 2026-11-06 12:00:00Z", printed);
            Assert.DoesNotContain("Getting headers (8-9)", printed);
            var ended = File.ReadAllLines(Path.Combine(h.Folder, "end(alt.test).tsv"));
            Assert.Equal(new[] { "2", "3", "4", "5" }, ended.Select(Id));
        }

        [Fact]
        public void ResumeFillsHolesAndFollowsTheNewestSavedArticle()
        {
            using var h = new Helper();
            // Article 4 is never written, so it stays a hole that the server cannot fill.
            h.Days(1, 12, 4);
            h.StartServer();
            // The holes are 2, 4 and 6-8, which makes 5 articles in 3 blocks. Of these, 4 can be
            // fetched (2, 6, 7 and 8) and article 4 cannot.
            File.WriteAllLines(h.DataFile, new[] { 1, 3, 5, 9, 10 }.Select(n => h.Line(n, "2026-11-01 12:00:00Z")));

            var printed = h.Run("-to", "false");

            Assert.Contains("Total missing headers 5 in 3 blocks", printed);
            Assert.Contains("Missing downloaded    : 4", printed);
            Assert.Contains("Missing not available : 1", printed);
            Assert.Contains("Getting headers (11-50011)", printed);
            // Filled holes are appended after the saved lines, and articles after 10 come last.
            Assert.Equal(new[] { "1", "3", "5", "9", "10", "2", "6", "7", "8", "11", "12" }, h.Data().Select(Id));
        }

        [Fact]
        public void TrimOldDropsEntriesOlderThanTheBufferUnlessTurnedOff()
        {
            using var h = new Helper();
            h.Days(1, 3);
            h.StartServer();
            var saved = new[] { h.Line(1, "2026-11-01 12:00:00Z"), h.Line(2, "2026-11-02 12:00:00Z"), h.Line(3, "2026-11-03 12:00:00Z") };
            File.WriteAllLines(h.DataFile, saved);

            // Article 3 is the newest, so nothing new is added, and with trimming off the file
            // keeps all three lines.
            var printed = h.Run("-to", "false", "-tbs", "24");
            Assert.DoesNotContain("Headers dropped", printed);
            Assert.Equal(saved, h.Data());

            printed = h.Run("-tbs", "24");
            Assert.Contains("Headers kept    : 1", printed);
            Assert.Contains("Headers dropped : 2", printed);
            // Only article 3's line is kept, so the line dated exactly 24 hours before it is
            // dropped as well.
            Assert.Equal(new[] { saved[2] }, h.Data());
        }

        [Fact]
        public void WrongPasswordAndBadDateEndTheRun()
        {
            using var h = new Helper();
            h.Days(1, 2);
            h.Article(3, "yesterday noon", "Undated");
            h.StartServer();

            // The server's 481 reply is printed, and the run ends before any data file is written.
            var printed = h.Run("-p", "wrong");
            Assert.Contains("481 authentication failed", printed);
            Assert.NotEqual(0, h.ExitCode);
            Assert.False(File.Exists(h.DataFile));

            // Article 3's date cannot be parsed, so the run fails and prints the article's date
            // and subject.
            printed = h.Run();
            Assert.Contains("Error parsing article", printed);
            Assert.Contains("Date : yesterday noon", printed);
            Assert.Contains("Subject : Undated", printed);
            Assert.NotEqual(0, h.ExitCode);
        }

        /// <summary>
        /// The article number, which is the first tab-separated field of a data line.
        /// </summary>
        private static string Id(string line)
        {
            return line.Split('\t')[0];
        }
    }
}

/*
 * Checks that Options loads key=value settings from the file given by -c, that later command-line
 * flags override them, and that unparsable values are reported on the console while the earlier
 * value stays.
 */
using System;
using System.IO;
using GetHeaders.classes;
using Xunit;

namespace GetHeaders.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ConfigFileSetsValuesCommandLineWinsAndBadValuesKeepTheEarlierOne()
        {
            var config = Path.GetTempFileName();
            // Holds a comment line, a month-13 date and spaces around '=' to test skipping,
            // rejection and trimming.
            File.WriteAllText(config, "# settings\nServer=news.test.invalid\nGroup=alt.config\nRetreiveBlockSize=10\n"
                + "TimeBufferSize=3\nStartDate=2020-13-40\nDownloadAll=true\nUsername = spaced user\n");
            var printed = new StringWriter();
            var console = Console.Out;
            // Captures console output, which the validation-message asserts read.
            Console.SetOut(printed);
            try
            {
                var opt = new Options(new[] { "-c", config, "-g", "alt.cli", "-tbs", "x", "-ed", "2021-2-3" });

                Assert.Equal("news.test.invalid", opt.Server);
                Assert.Equal("alt.cli", opt.Group);
                Assert.Equal("spaced user", opt.Username);
                Assert.Equal(10, opt.RetreiveBlockSize);
                // Parsing "-tbs x" fails, so the config's 3 survives.
                Assert.Equal(3, opt.TimeBufferSize);
                Assert.True(opt.DownloadAll);
                Assert.Equal(DateTime.MinValue, opt.StartDate);
                Assert.Equal(new DateTime(2021, 2, 3), opt.EndDate);
                Assert.Contains("StartDate not valid (2020-13-40)", printed.ToString());
                Assert.Contains("-tbs TimeBufferSize not valid (x)", printed.ToString());
            }
            finally
            {
                // Done in finally so a failed assert still restores the console.
                Console.SetOut(console);
                File.Delete(config);
            }
        }
    }
}

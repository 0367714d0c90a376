/*
 * Keeps a tab-separated file of newsgroup article headers up to date from an NNTP server. Main
 * first trims the file to a time window behind its newest header, then scans it to set maxID (the
 * highest stored id) and missingHeaderSets (gaps between stored ids), and those two static fields
 * decide what is fetched next. After connecting, it appends any headers it can get for the gaps,
 * then appends new headers in blocks that start after maxID, at an id found by GetIndexIdForDate,
 * or one block below the group's last id. The columns it reads back are the ones
 * ArticleHeader.ToString writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NntpClientLib;
using GetHeaders.classes;

namespace GetHeaders
{
    class Program
    {
        /// <summary>
        /// Highest article id read from the data file by GetMissingArticles; -1 means there was no
        /// file or no ids, and Main then picks another start point.
        /// </summary>
        private static long maxID = -1;
        /// <summary>
        /// Inclusive [first, last] id ranges to fetch. It is null when the data file does not
        /// exist, and an empty list when the file exists but has no ids or no gaps.
        /// </summary>
        private static List<long[]> missingHeaderSets = null;

        static void Main(string[] args)
        {
            // Options reads command-line flags, with an optional config file beneath them. When
            // the check fails, usage has already been printed and the process exits with code 0.
            Options opt = new Options(args);
            if (!opt.VerifyOptions())
            {
                Environment.Exit(0);
            }

            // setup paths
            var path = new DirectoryInfo(opt.DataPath);
            if (path.Exists == false)
            {
                Console.WriteLine("Output path (" + path.FullName + ") does not exist");
                Environment.Exit(0);
            }
            // The file name is the prefix, then the lower-cased group in parentheses: prefix "h"
            // and group "Alt.Test" give "h(alt.test).tsv".
            string DataFilePath = Path.Combine(path.FullName, opt.FileNamePrefix + "(" + opt.Group.ToLower() + ").tsv");

            Console.WriteLine("Path : " + path.FullName);
            Console.WriteLine("File : " + opt.FileNamePrefix + "(" + opt.Group.ToLower() + ").tsv");
            // remove old headers
            DateTime timer = DateTime.Now;
            // Trimming runs before GetMissingArticles so that maxID and the gap list are computed
            // only from the headers that remain. TimeBufferSize is in hours, and the cut is
            // measured from the newest stored header, not from the current time.
            if (opt.TrimOld)
            {
                RemoveOldArticles(DataFilePath, new TimeSpan(opt.TimeBufferSize, 0, 0));
                Console.WriteLine("RemoveOldArticles Duration : " + DateTime.Now.Subtract(timer).TotalSeconds);
            }

            // setup missing articles
            timer = DateTime.Now;
            GetMissingArticles(DataFilePath);
            Console.WriteLine("GetMissingArticles Duration : " + DateTime.Now.Subtract(timer).TotalSeconds);

            // Connect to nntp server
            Rfc977NntpClientWithExtensions client = new Rfc977NntpClientWithExtensions();
            client.Connect(opt.Server);

            // Authenticate user
            client.AuthenticateUser(opt.Username, opt.Password);

            // Select newsgroup
            client.SelectNewsgroup(opt.Group);

            if (client.SupportsXzver)
                Console.WriteLine("Using compressed headers (xzver)");

            // find download start point
            long idStart = 0;
            // Start point precedence: continue right after the stored maximum; else, if a start
            // date was given, search for that date moved back by the time buffer; else take the
            // group's last block. With LastArticleId 1000000 and the default block size of 50000,
            // the first request is 950000-1000000.
            if (maxID > -1)
            {
                idStart = maxID + 1;
            }
            else if (maxID == -1 && opt.StartDate != DateTime.MinValue)
            {
                DateTime searchDate = opt.StartDate.Subtract(new TimeSpan(opt.TimeBufferSize, 0, 0));
                idStart = GetIndexIdForDate(client, searchDate);
            }
            else
            {
                idStart = client.CurrentGroup.LastArticleId - opt.RetreiveBlockSize;
            }

            // update the headers file
            using StreamWriter sw = new StreamWriter(new FileStream(DataFilePath, FileMode.Append));

            // download missing heardersets
            if (missingHeaderSets != null && missingHeaderSets.Count > 0)
            {
                timer = DateTime.Now;
                Console.WriteLine("Downloading " + missingHeaderSets.Count + " missing headers blocks");
                var headerCount = 0;
                var missingCount = 0;
                foreach (var headerSet in missingHeaderSets)
                {
                    IEnumerable<ArticleHeadersDictionary> articleHeaders = null;
                    if (client.SupportsXzver)
                        articleHeaders = client.RetrieveArticleHeadersCompressed(headerSet[0], headerSet[1]);
                    else
                        articleHeaders = client.RetrieveArticleHeaders(headerSet[0], headerSet[1]);

                    bool found = false;

                    // parse results
                    foreach (ArticleHeadersDictionary head in articleHeaders)
                    {
                        ArticleHeader temp = new ArticleHeader(head);

                        // Only headers whose id lies inside the requested block are written, and a
                        // block that yields none is counted as not available. Parse errors here
                        // are not caught, so they end the run.
                        if (temp.m_articleId >= headerSet[0] && temp.m_articleId <= headerSet[1])
                        {
                            sw.WriteLine(temp.ToString());
                            headerCount++;
                            found = true;
                        }
                    }

                    if (!found)
                        missingCount++;
                }

                Console.WriteLine("Download Missing Duration : " + DateTime.Now.Subtract(timer).TotalSeconds);
                Console.WriteLine("Missing downloaded    : " + headerCount);
                Console.WriteLine("Missing not available : " + missingCount);
            }

            // retrieve article id 's to download
            long headerCounter = 0;

            long idRetreive = opt.RetreiveBlockSize;

            DateTime lastDate = DateTime.MinValue;

            DateTime maxDate = DateTime.MaxValue;
            // With no end date, maxDate stays at DateTime.MaxValue and the cut-off never triggers.
            // Otherwise the end date is pushed later by the time buffer in hours.
            if (opt.EndDate != DateTime.MinValue)
                maxDate = opt.EndDate.Add(new TimeSpan(opt.TimeBufferSize, 0, 0));

            timer = DateTime.Now;
            bool hitEnd = false;
            // The do/while fetches at least one block even when idStart is already past the
            // group's last id.
            do
            {
                Console.WriteLine("Getting headers (" + idStart + "-" + (idStart + idRetreive) + ")");

                IEnumerable<ArticleHeadersDictionary> articleHeaders = null;
                if (client.SupportsXzver)
                    articleHeaders = client.RetrieveArticleHeadersCompressed(idStart, idStart + idRetreive);
                else
                    articleHeaders = client.RetrieveArticleHeaders(idStart, idStart + idRetreive);

                // parse results
                foreach (ArticleHeadersDictionary head in articleHeaders)
                {
                    try
                    {
                        ArticleHeader temp = new ArticleHeader(head);

                        // lastDate is the latest date seen so far, not the date of this header.
                        // Once any header passes maxDate the run stops, and that header is not
                        // written.
                        if (lastDate < temp.m_date)
                            lastDate = temp.m_date;

                        if (lastDate > maxDate)
                        {
                            hitEnd = true;
                            break;
                        }

                        headerCounter++;
                        sw.WriteLine(temp.ToString());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("****************************************************");
                        Console.WriteLine("Error parsing article");
                        Console.WriteLine();
                        foreach (var kvp in head)
                        {
                            foreach (var kvp2 in kvp.Value)
                            {
                                Console.WriteLine(kvp.Key + " : " + kvp2);
                            }
                        }
                        Console.WriteLine();
                        Console.WriteLine(ex.ToString());
                        Console.WriteLine("****************************************************");
                        // Rethrowing after logging ends the run; the writer is still closed on
                        // the way out, so headers written so far are kept.
                        throw ex;
                    }
                    // Progress is printed every 5000 written headers: at headerCounter 15000 it
                    // prints " 15k" and the latest date in "u" form.
                    if (headerCounter % 5000 == 0)
                        Console.WriteLine(" " + (headerCounter / 5000 * 5) + "k " + lastDate.ToString("u"));
                }

                if (hitEnd)
                {
                    Console.WriteLine("Cut off end date reached : " + lastDate.ToString("u"));
                    break;
                }

                // Without DownloadAll only one block is fetched. Otherwise the next block starts
                // one past the last requested id, so 950000-1000000 is followed by
                // 1000001-1050001.
                if (opt.DownloadAll == false)
                    break;

                // move on to the next block of headers
                idStart = idStart + idRetreive + 1;

            } while (idStart <= client.CurrentGroup.LastArticleId);
            Console.WriteLine("Download headers Duration : " + DateTime.Now.Subtract(timer).TotalSeconds);

            // close the file
            sw.Close();

            Console.WriteLine("Headers downloaded : " + headerCounter);
        }

        /// <summary>
        /// Binary search over the group's article ids for a header dated near when; it returns the
        /// last id probed. Each probe is check = max - (max - min) / 2: min 100 and max 200 probe
        /// 150, and if that header is older than when, min becomes 150 and the next probe is 175.
        /// The search stops once the next probe was already tried. This also covers an exact date
        /// match, because min and max then stay unchanged.
        /// </summary>
        private static long GetIndexIdForDate(Rfc977NntpClientWithExtensions client, DateTime when)
        {
            Console.WriteLine("Searching for date : " + when.ToString("u"));

            long max = client.CurrentGroup.LastArticleId;
            long min = client.CurrentGroup.FirstArticleId;
            long check = max - ((max - min) / 2);

            List<long> searchHistory = new List<long>();

            var foundDate = false;

            while (!foundDate)
            {
                var temp = client.RetrieveArticleHeader(check);
                // The Date is parsed with the current culture and converted to UTC like
                // ArticleHeader, but without its fallback, so a Date that cannot be parsed throws
                // here.
                var tdate = DateTime.Parse(temp["Date"][0], System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal);
                searchHistory.Add(check);

                Console.WriteLine("Query for date : "  + check + " : " + tdate.ToString("u") + " " + when.Subtract(tdate).TotalDays.ToString("0.0000"));

                if (tdate < when)
                {
                    min = check;
                }
                else if (tdate > when)
                {
                    max = check;
                }
                else
                {
                    foundDate = true;
                }

                var newCheck = max - ((max - min) / 2);
                // When max - min reaches 1 the formula keeps yielding max, so this repeat check is
                // what ends the loop.
                if (searchHistory.Contains(newCheck))
                {
                    foundDate = true;
                    Console.WriteLine("Found date : " + check + " : " + tdate.ToString("u") + " " + when.Subtract(tdate).TotalDays.ToString("0.0000"));
                    break;
                }

                check = newCheck;
            }

            return check;
        }

        /// <summary>
        /// Reads the data file and forms a sorted list of the ID's, then checks to see if there are any gaps to fill
        /// </summary>
        /// <param name="dataFilePath">path to articleheader file</param>
        private static void GetMissingArticles(string dataFilePath)
        {
            var dataFile = new FileInfo(dataFilePath);
            if (dataFile.Exists == false)
                return;

            missingHeaderSets = new List<long[]>();
            List<Int64> idList = new List<long>();

            Console.WriteLine("Building missing ID list");
            Console.WriteLine("Extracting header ID's from data file");
            using (var reader = new StreamReader(dataFilePath))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    // Each line must begin with the id followed by a tab, as
                    // ArticleHeader.ToString writes. A line without a tab makes IndexOf return -1,
                    // and Substring then throws.
                    var sindex = line.IndexOf('\t');
                    var tid = line.Substring(0, sindex);
                    var tidi = Int64.Parse(tid);
                    idList.Add(tidi);
                    line = reader.ReadLine();
                }
            }

            // An existing but empty file leaves maxID at -1 and the gap list empty.
            if (idList.Count == 0)
                return;

            // sort them and find max and min
            idList.Sort();

            Console.WriteLine("Min header ID : " + idList[0]);
            Console.WriteLine("Max header ID : " + idList[idList.Count - 1]);

            // set max for future use
            maxID = idList[idList.Count - 1];

            Console.WriteLine("Finding missing ID blocks");
            // count missing set size
            long totalMissingHeaders = 0;

            // find holes (skip the last item which is the max, since that is current or last download)
            for (int i = 1; i < idList.Count - 1; i++)
            {
                // Each pair of neighbouring sorted ids bounds a gap from prev+1 to cur-1;
                // duplicate or consecutive ids give start >= end and no gap. The loop stops before
                // the last pair, so any gap just below the maximum is never listed.
                long start = idList[i - 1] + 1;
                long end = idList[i];

                if (start < end)
                {
                    long tstart = start;
                    long tend = end - 1;
                    // break into 10k blocks max (eliminates b0rken headers)
                    while ((tend - tstart) > 10000)
                    {
                        // For stored ids 100 and 25105, the gap 101-25104 is split into 101-10100,
                        // 10101-20100 and a remainder of 20101-25104. The total grows by 10000,
                        // 10000 and 25105-20101 = 5004, which is 25004 ids. The remainder can hold
                        // up to 10001 ids, since the loop runs only while the span exceeds 10000.
                        long tend2 = tstart + 10000 - 1;
                        long[] sets2 = { tstart, tend2 };
                        missingHeaderSets.Add(sets2);
                        totalMissingHeaders += 10000;
                        tstart += 10000;
                    }

                    long[] sets = { tstart, tend };
                    missingHeaderSets.Add(sets);
                    totalMissingHeaders += end - tstart;
                }
            }
            Console.WriteLine("Total missing headers " + totalMissingHeaders + " in " + missingHeaderSets.Count + " blocks");

        }

        /// <summary>
        /// Makes two passes over the file. The first finds the newest date in the second
        /// tab-separated column, parsed exactly in "u" form. The second copies to a .trimmed file
        /// only the lines dated strictly after that newest date minus olderThanSpan; the original
        /// is then deleted and the copy moved into its place. With a 6-hour span, a line exactly 6
        /// hours older than the newest is dropped, and one 5 hours older is kept.
        /// </summary>
        private static void RemoveOldArticles(string dataFilePath, TimeSpan olderThanSpan)
        {
            var dataFile = new FileInfo(dataFilePath);
            if (dataFile.Exists == false)
                return;

            // find max
            Console.WriteLine("Finding max date in data file");
            DateTime max = DateTime.MinValue;
            using (var reader = new StreamReader(dataFilePath))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    var startindex = line.IndexOf('\t');
                    var endindex = line.IndexOf('\t', startindex + 1);
                    var dateString = line.Substring(startindex + 1, endindex - startindex - 1);
                    var date = DateTime.ParseExact(dateString, "u", System.Globalization.CultureInfo.InvariantCulture);
                    if (date > max)
                        max = date;
                    line = reader.ReadLine();
                }
            }

            // An empty file leaves max at DateTime.MinValue, so nothing is rewritten.
            if (max == DateTime.MinValue)
                return;


            Console.WriteLine("Removing old headers");
            var maxEpoch = max.Subtract(olderThanSpan);

            Int64 keptCount = 0;
            Int64 droppedCount = 0;
            using (var reader = new StreamReader(dataFilePath))
            using (var writer = new StreamWriter(dataFilePath + ".trimmed"))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    var startindex = line.IndexOf('\t');
                    var endindex = line.IndexOf('\t', startindex + 1);
                    var dateString = line.Substring(startindex + 1, endindex - startindex - 1);
                    var date = DateTime.ParseExact(dateString, "u", System.Globalization.CultureInfo.InvariantCulture);
                    if (date > maxEpoch)
                    {
                        writer.WriteLine(line);
                        keptCount++;
                    }
                    else
                    {
                        droppedCount++;
                    }
                    line = reader.ReadLine();
                }
            }

            Console.WriteLine("Headers kept    : " + keptCount);
            Console.WriteLine("Headers dropped : " + droppedCount);

            // The copy has been completed and closed by the using block before the original is
            // deleted and replaced.
            FileInfo dataFileToDelete = new FileInfo(dataFilePath);
            dataFileToDelete.Delete();
            FileInfo dataFileToRename = new FileInfo(dataFilePath + ".trimmed");
            dataFileToRename.MoveTo(dataFilePath);


        }
    }
}

/*
 * Collects run settings from command-line flags and an optional key=value config file. The
 * constructor sets defaults, reads the flags once to learn the config path, loads the file, then
 * reads the flags again, so a flag on the command line overrides the same setting from the file. A
 * value that fails to parse prints a message and keeps whatever was set before. VerifyOptions
 * checks only the four connection settings and prints usage when any is missing.
 */
using System;
using System.Globalization;
using System.IO;

namespace GetHeaders.classes
{
    public class Options
    {
        /// <summary>
        /// DateTime.MinValue marks the start date as unset, and Main checks for that value before
        /// searching.
        /// </summary>
        public DateTime StartDate { get; private set; }
        /// <summary>
        /// This is also MinValue when unset. Otherwise Main stops once a header is later than this
        /// date plus TimeBufferSize hours.
        /// </summary>
        public DateTime EndDate { get; private set; }
        /// <summary>
        /// In hours. It widens the start and end dates and sets how far behind the newest header
        /// RemoveOldArticles keeps lines.
        /// </summary>
        public int TimeBufferSize { get; private set; }
        /// <summary>
        /// Number of ids requested per block. It is also how far back from the group's last id Main
        /// starts when it has nothing else to go on.
        /// </summary>
        public int RetreiveBlockSize { get; private set; }
        /// <summary>
        /// Prepended to the data file name; empty by default.
        /// </summary>
        public string FileNamePrefix { get; private set; }
        /// <summary>
        /// Must name an existing directory, or Main exits.
        /// </summary>
        public string DataPath { get; private set; }
        public string Group { get; private set; }
        public string Server { get; private set; }
        public string Username { get; private set; }
        public string Password { get; private set; }
        /// <summary>
        /// Only set from the -c flag, so a config file cannot name another config file.
        /// </summary>
        public string ConfigFile { get; private set; }
        /// <summary>
        /// When false, Main fetches a single block.
        /// </summary>
        public bool DownloadAll { get; private set; }
        /// <summary>
        /// When true, Main trims the data file before anything else.
        /// </summary>
        public bool TrimOld { get; private set; }

        public Options(string[] args)
        {
            // Defaults: one 50000-id block, a 6-hour buffer, no dates, the current directory, and
            // trimming on.
            FileNamePrefix = "";
            RetreiveBlockSize = 50000;
            TimeBufferSize = 6;
            StartDate = DateTime.MinValue;
            EndDate = DateTime.MinValue;
            DataPath = ".";
            DownloadAll = false;
            TrimOld = true;

            ExtractOptions(args);

            // An empty or absent -c skips the file. The second ExtractOptions below reapplies
            // every flag, so -g a together with Group=b in the file leaves Group as a.
            if (!String.IsNullOrEmpty(ConfigFile))
            {
                LoadConfigFile(ConfigFile);
            }

            // overwrite config with command line
            ExtractOptions(args);
        }

        private void LoadConfigFile(string path)
        {
            // Reads the ConfigFile property rather than path; the constructor passes that same
            // value, so they agree.
            FileInfo configFile = new FileInfo(ConfigFile);
            if (configFile.Exists == false)
            {
                Console.WriteLine("Config file not found (" + path + ")");
                return;
            }

            using (var reader = new StreamReader(ConfigFile))
            {
                string line = reader.ReadLine();
                while (line != null)
                {
                    // The comment check happens before trimming, so "#" must be the first
                    // character. An indented '#' line is still parsed, though its key cannot match
                    // any setting. Blank or whitespace-only lines, and lines without '=', are
                    // skipped.
                    if (line.Length > 0 && !line.StartsWith("#"))
                    {
                        line = line.Trim();
                        var index = line.IndexOf('=');
                        if (index != -1)
                        {
                            // Splits on the first '=', so a value may itself contain '='. Keys
                            // match case-insensitively; both sides are trimmed, so "Group = x"
                            // sets Group to "x".
                            var key = line.Substring(0, index).Trim();
                            var value = line.Substring(index + 1, line.Length - index - 1).Trim();

                            // Typed settings are only changed when the value is non-empty. String
                            // settings below accept an empty value, which for Group, Server,
                            // Username or Password then fails VerifyOptions unless a flag supplies
                            // it. Unknown keys are ignored.
                            if (key.Equals("StartDate", StringComparison.InvariantCultureIgnoreCase) &&
                                !String.IsNullOrEmpty(value))
                            {
                                try
                                {
                                    // The yyyy-M-d format accepts a month and day with or without
                                    // a leading zero.
                                    this.StartDate = DateTime.ParseExact(value, "yyyy-M-d",
                                        CultureInfo.InvariantCulture);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("StartDate not valid (" + value + ") " + ex.Message);
                                }
                            }
                            else if (key.Equals("EndDate", StringComparison.InvariantCultureIgnoreCase) &&
                                !String.IsNullOrEmpty(value))
                            {
                                try
                                {
                                    this.EndDate = DateTime.ParseExact(value, "yyyy-M-d",
                                        CultureInfo.InvariantCulture);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("EndDate not valid (" + value + ") " + ex.Message);
                                }
                            }
                            else if (key.Equals("TimeBufferSize", StringComparison.InvariantCultureIgnoreCase) &&
                                !String.IsNullOrEmpty(value))
                            {
                                try
                                {
                                    // Int32.Parse uses the current culture, and any Int32 is
                                    // accepted, including zero or negative values.
                                    this.TimeBufferSize = Int32.Parse(value);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("TimeBufferSize not valid (" + value + ") " + ex.Message);
                                }
                            }
                            else if (key.Equals("RetreiveBlockSize", StringComparison.InvariantCultureIgnoreCase) &&
                                !String.IsNullOrEmpty(value))
                            {
                                try
                                {
                                    this.RetreiveBlockSize = Int32.Parse(value);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("RetreiveBlockSize not valid (" + value + ") " + ex.Message);
                                }
                            }
                            else if (key.Equals("DownloadAll", StringComparison.InvariantCultureIgnoreCase) &&
                                !String.IsNullOrEmpty(value))
                            {
                                try
                                {
                                    // Boolean.Parse accepts True or False in any letter case.
                                    // Other text, such as yes or 1, fails and leaves the previous
                                    // value.
                                    this.DownloadAll = Boolean.Parse(value);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("DownloadAll not valid (" + value + ") " + ex.Message);
                                }
                            }
                            else if (key.Equals("TrimOld", StringComparison.InvariantCultureIgnoreCase) &&
                                !String.IsNullOrEmpty(value))
                            {
                                try
                                {
                                    this.TrimOld = Boolean.Parse(value);
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("TrimOld not valid (" + value + ") " + ex.Message);
                                }
                            }
                            else if (key.Equals("FileNamePrefix", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // String values are taken as written after trimming. A repeated
                                // key keeps its last value, since each line overwrites the
                                // property.
                                this.FileNamePrefix = value;
                            }
                            else if (key.Equals("DataPath", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.DataPath = value;
                            }
                            else if (key.Equals("Group", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.Group = value;
                            }
                            else if (key.Equals("Server", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.Server = value;
                            }
                            else if (key.Equals("Username", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.Username = value;
                            }
                            else if (key.Equals("Password", StringComparison.InvariantCultureIgnoreCase))
                            {
                                this.Password = value;
                            }
                        }
                    }
                    line = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Collects every missing required setting before reporting, so one run lists all of them.
        /// DataPath, dates and sizes are not checked here.
        /// </summary>
        public bool VerifyOptions()
        {
            var retval = string.Empty;
            if (String.IsNullOrEmpty(Password))
                retval += "Password can not be empty\n";
            if (String.IsNullOrEmpty(Username))
                retval += "Username can not be empty\n";
            if (String.IsNullOrEmpty(Server))
                retval += "Server can not be empty\n";
            if (String.IsNullOrEmpty(Group))
                retval += "Group can not be empty\n";

            // Returns false after printing the collected messages and the flag list; Main exits on
            // false.
            if (retval.Length > 0)
            {
                Console.WriteLine("Error in params");
                Console.WriteLine();
                Console.WriteLine(retval);
                Console.WriteLine();
                Console.WriteLine("Usage:");
                Console.WriteLine("\t-sd  Start Date");
                Console.WriteLine("\t-ed  End Date");
                Console.WriteLine("\t-tbs Time Buffer Size");
                Console.WriteLine("\t-rbs Retreive BlockSize");
                Console.WriteLine("\t-fp  Filename Prefix");
                Console.WriteLine("\t-dp  Data Path");
                Console.WriteLine("\t-g   Group");
                Console.WriteLine("\t-s   Server");
                Console.WriteLine("\t-u   Username");
                Console.WriteLine("\t-p   Password");
                Console.WriteLine("\t-c   Config File");
                Console.WriteLine("\t-da  Download All");
                Console.WriteLine("\t-to  Trim Old");
                return false;
            }
            return true;
        }

        private void ExtractOptions(string[] args)
        {
            // Arguments are read as flag/value pairs; a flag given as the last argument has no
            // value and is ignored. Unknown flags skip their following value too.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                // Flags match exactly and case-sensitively, unlike config keys. Values are taken
                // by position, so a flag missing its value shifts the pairs: -g -s host -u me sets
                // Group to "-s", treats host as an unknown flag that swallows -u, and never sets
                // Username.
                if (args[i].Equals("-sd"))
                {
                    try
                    {
                        // Command-line values are trimmed, and dates use the same yyyy-M-d form as
                        // the config file.
                        this.StartDate = DateTime.ParseExact(args[i + 1].Trim(), "yyyy-M-d",
                                        CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-sd StartDate not valid (" + args[i + 1].Trim() + ") " + ex.Message);
                    }
                }
                else if (args[i].Equals("-ed"))
                {
                    try
                    {
                        this.EndDate = DateTime.ParseExact(args[i + 1].Trim(), "yyyy-M-d",
                                        CultureInfo.InvariantCulture);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-ed EndDate not valid (" + args[i + 1].Trim() + ") " + ex.Message);
                    }
                }
                else if (args[i].Equals("-tbs"))
                {
                    try
                    {
                        this.TimeBufferSize = Int32.Parse(args[i + 1].Trim());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-tbs TimeBufferSize not valid (" + args[i + 1].Trim() + ") " + ex.Message);
                    }
                }
                else if (args[i].Equals("-rbs"))
                {
                    try
                    {
                        this.RetreiveBlockSize = Int32.Parse(args[i + 1].Trim());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-rbs RetreiveBlockSize not valid (" + args[i + 1].Trim() + ") " + ex.Message);
                    }
                }
                else if (args[i].Equals("-fp"))
                {
                    // String flags take the trimmed value as is, even when it is empty.
                    this.FileNamePrefix = args[i + 1].Trim();
                }
                else if (args[i].Equals("-g"))
                {
                    this.Group = args[i + 1].Trim();
                }
                else if (args[i].Equals("-s"))
                {
                    this.Server = args[i + 1].Trim();
                }
                else if (args[i].Equals("-u"))
                {
                    this.Username = args[i + 1].Trim();
                }
                else if (args[i].Equals("-p"))
                {
                    this.Password = args[i + 1].Trim();
                }
                else if (args[i].Equals("-c"))
                {
                    // Also read in the first pass, which is how the constructor learns which file
                    // to load.
                    this.ConfigFile = args[i + 1].Trim();
                }
                else if (args[i].Equals("-dp"))
                {
                    this.DataPath = args[i + 1].Trim();
                }
                else if (args[i].Equals("-da"))
                {
                    try
                    {
                        // Same Boolean.Parse rule as the config file: only True or False, in any
                        // letter case.
                        this.DownloadAll = Boolean.Parse(args[i + 1].Trim());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-da DownloadAll not valid (" + args[i + 1].Trim() + ") " + ex.Message);
                    }
                }
                else if (args[i].Equals("-to"))
                {
                    try
                    {
                        this.TrimOld = Boolean.Parse(args[i + 1].Trim());
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("-to TrimOld not valid (" + args[i + 1].Trim() + ") " + ex.Message);
                    }
                }
            }
        }
    }
}

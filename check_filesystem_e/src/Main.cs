/*
 * Checks that every file matching a name pattern under a directory tree has a length that is an
 * exact multiple of an expected size, and reports the result as a Nagios-style exit code with one
 * status line. Run parses ARG=VALUE arguments into static fields, arms a timer, then calls
 * walkDirectoryTree, which recurses through subfolders and adds to the shared counters and the
 * corrupt file list. Every outcome, including the timer firing, ends the process through
 * ExitToNagios, which stops the timer before calling Environment.Exit.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;

namespace check_filesystem_e {
    internal static class Main {
        private const string AUTHOR     = "Sample Monitoring Ltd";
        private const string PROGRAMNAME = "check_filesystem";
        private const string VERSION     = "Revision: 1.2";

        /// <summary>
        /// Exit codes follow the Nagios plugin convention: 0 OK, 1 WARNING, 2 CRITICAL, 3 UNKNOWN.
        /// </summary>
        private const int OK       = 0;
        private const int WARNING  = 1;
        private const int CRITICAL = 2;
        private const int UNKNOWN  = 3;

        private static string path = "notSet";
        private static string[] exclude;
        private static string filename = "notSet";
        private static int    filesize = -1;
        private static int    timeout  = 15;
        private static bool   debug    = false;

        private static int    status = OK;
        /// <summary>
        /// Holds each corrupt file's full path followed by " - ". It stays null until the first
        /// corrupt file is found.
        /// </summary>
        private static string corruptFiles = null;
        private static int    corruptCount = 0;
        private static int    wellCount    = 0;

        private static System.Timers.Timer _timer;

        static Main() {
            timer = new System.Timers.Timer();
        }

        /// <summary>
        /// The setter moves the Elapsed handler from any old timer to the new one, so only the
        /// current timer can end the run on timeout.
        /// </summary>
        private static System.Timers.Timer timer {
            get {
                return _timer;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                // Delegates built from the same static method compare equal, so this fresh
                // delegate can still unsubscribe the handler added earlier.
                ElapsedEventHandler elapsedEventHandler = new ElapsedEventHandler(pluginTimedout);
                if (_timer != null)
                    _timer.Elapsed -= elapsedEventHandler;
                _timer = value;
                if (_timer == null)
                    return;
                _timer.Elapsed += elapsedEventHandler;
            }
        }

        [STAThread]
        public static void Run(string[] args) {
            try {
                // Arguments match by case-insensitive prefix in any order. The value is the text
                // between the first and second '=', so "subdir=a=b" sets path to "a". version,
                // usage and help exit as soon as they are reached.
                foreach (string arg in args) {
                    if (arg.ToLower().StartsWith("debug"))
                        debug = true;
                    if (arg.ToLower().StartsWith("version"))
                        PrintVersion();
                    if (arg.ToLower().StartsWith("usage"))
                        PrintUsage();
                    if (arg.ToLower().StartsWith("help"))
                        PrintHelp();
                    if (arg.ToLower().StartsWith("subdir="))
                        path = arg.Split('=')[1];
                    if (arg.ToLower().StartsWith("exclude="))
                        exclude = Strings.Split(arg.Split('=')[1], ",");
                    if (arg.ToLower().StartsWith("filename="))
                        filename = arg.Split('=')[1];
                    if (arg.ToLower().StartsWith("filesize="))
                        filesize = Conversions.ToInteger(arg.Split('=')[1]);
                    if (arg.ToLower().StartsWith("timeout="))
                        timeout = Conversions.ToInteger(arg.Split('=')[1]);
                }

                // subdir, filename and filesize are required, while exclude and timeout are
                // optional.
                if (path == "notSet" | filename == "notSet" | filesize == -1)
                    ExitToNagios(CRITICAL, "Arguments not set correctly or missing. Please use ARG=VALUE");
                if (exclude != null) {
                    // Each exclude entry becomes the full path of path + separator + name, so it
                    // matches a subfolder's FullName in walkDirectoryTree whether subdir was given
                    // relative or with a trailing separator.
                    for (int index = 0; index <= exclude.Length - 1; ++index)
                        exclude[index] = Path.GetFullPath(path + Path.DirectorySeparatorChar + exclude[index]);
                }
                if (debug) {
                    Console.WriteLine("Subdir: " + path);
                    if (exclude != null) {
                        Console.WriteLine("Exclude: ");
                        foreach (string item in exclude)
                            Console.WriteLine("\t" + item);
                    }
                    Console.WriteLine("Filename:" + filename);
                    Console.WriteLine("Filesize:" + filesize);
                }
                // With the default of 15 the interval is 15000 ms. A timeout above 2147483
                // overflows in the checked multiply, and the exception is reported as UNKNOWN.
                timer.Interval = checked(timeout * 1000);
                timer.Enabled = true;
                // The walk runs on this thread while the timer fires on another, so a slow walk is
                // cut short by pluginTimedout.
                walkDirectoryTree(path);
                // status is set to CRITICAL only by a corrupt file, so a tree with no matching
                // files still reports OK with a count of zero.
                if (status == OK)
                    ExitToNagios(OK, Strings.Replace("OK: " + wellCount + " files scaned in " + path + " No corrupt files found\r\n", @"\", "/"));
                else
                    ExitToNagios(CRITICAL, Strings.Replace("CRITICAL: " + (wellCount + corruptCount) + " files scanned in " + path + " - " + corruptCount + " Files are corrupt - " + corruptFiles.Remove(corruptFiles.Length - 3, 3), @"\", "/"));
            } catch (Exception ex) {
                if (debug)
                    Console.WriteLine(ex.StackTrace);
                // Any failure in parsing or walking, such as a missing directory, ends with
                // UNKNOWN and the exception message.
                ExitToNagios(UNKNOWN, "UNKNOWN: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the files in this folder first, then recurses into each subfolder that is not
        /// excluded. Results go only into the shared static counters and list.
        /// </summary>
        public static void walkDirectoryTree(string subdir) {
            DirectoryInfo directoryInfo = new DirectoryInfo(subdir);
            if (debug)
                Console.WriteLine(directoryInfo.FullName);
            // GetFiles treats filename as a search pattern with * and ? wildcards and does not
            // search subfolders itself.
            foreach (FileInfo fileInfo in directoryInfo.GetFiles(filename)) {
                // A file passes only if its length is an exact multiple of filesize. With filesize
                // 512, a 1024-byte file passes and a 1000-byte file is corrupt. A filesize of 0
                // throws DivideByZeroException, which Run reports as UNKNOWN.
                if (fileInfo.Length % filesize != 0L) {
                    if (debug)
                        Console.WriteLine("\tCORRUPT: " + fileInfo.Name);
                    ++corruptCount;
                    corruptFiles = corruptFiles + fileInfo.FullName + " - ";
                    status = CRITICAL;
                } else {
                    ++wellCount;
                    if (debug)
                        Console.WriteLine("\tOK: " + fileInfo.Name);
                }
            }
            foreach (DirectoryInfo subdirectoryInfo in directoryInfo.GetDirectories()) {
                bool skipping = false;
                if (exclude != null) {
                    foreach (string excluded in exclude) {
                        // The comparison is a case-insensitive match on the whole full path.
                        // Skipping the match also skips everything below it, because the walk
                        // never enters it.
                        if (excluded.ToLower().CompareTo(subdirectoryInfo.FullName.ToLower()) == 0) {
                            if (debug)
                                Console.WriteLine("Exclude: " + subdirectoryInfo.FullName);
                            skipping = true;
                            break;
                        }
                    }
                }
                if (!skipping)
                    walkDirectoryTree(subdirectoryInfo.FullName);
            }
        }

        public static int ExitToNagios(int returnCode, string message) {
            // Disabling the timer first keeps the timeout handler from writing a second message
            // while the process exits.
            timer.Enabled = false;
            // A null message still prints a blank line, because the concatenation yields just the
            // line break.
            Console.WriteLine(message + "\r\n");
            Environment.Exit(returnCode);
            // Environment.Exit does not return, so this line is never reached.
            return 0;
        }

        /// <summary>
        /// This runs on a timer thread and ends the whole process with UNKNOWN, however far the
        /// directory walk has got.
        /// </summary>
        public static void pluginTimedout(object sender, EventArgs e) {
            ExitToNagios(UNKNOWN, "UNKNOWN: Plugin terminated. Timeout achieve (" + timeout + " sec)");
        }

        public static void PrintHelp() {
            Console.WriteLine();
            Console.WriteLine("check_filesystem plugin for monitoring monitors integrity");
            Console.WriteLine("of files and report corrupted.");
            Console.WriteLine("Copyright (C) 2014-" + DateTime.Now.Year + " " + AUTHOR);
            Console.WriteLine();
            Console.WriteLine("Usage:");
            Console.WriteLine("     subdir   - Directory to start scan");
            Console.WriteLine("     exclude  - Directories exclude from scan");
            Console.WriteLine("                relativ to subdir You can use a");
            Console.WriteLine("                comma seperate list");
            Console.WriteLine("     filename - Files to scan. You can use regex here");
            Console.WriteLine("     filesize - Expected filesize");
            Console.WriteLine("     timeout  - Seconds before the plugin times out (default=15)");
            Console.WriteLine("     version  - Plugin version");
            Console.WriteLine("     help     - Show this text");
            Console.WriteLine("     debug    - Print details. NOT for use in production");
            Console.WriteLine();
            // The help, usage and version outputs all exit with UNKNOWN (3), so a monitoring
            // system never reads them as a successful check.
            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintUsage() {
            Console.WriteLine();
            Console.WriteLine("check_filesystem subdir=PATH filename=VALUE filesize=VALUE\r\n");
            Console.WriteLine("Copyright (C) 2014-" + DateTime.Now.Year + " " + AUTHOR);
            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintVersion() {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2014-" + DateTime.Now.Year + " " + AUTHOR);
            ExitToNagios(UNKNOWN, null);
        }
    }
}

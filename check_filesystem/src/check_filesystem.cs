/*
 * Scans a folder tree for files matching a name pattern and reports, by exit code and one line of
 * text, whether every such file's length is a whole multiple of an expected size. Run parses
 * key=value arguments into static fields, starts a timeout timer and calls walkDirectoryTree,
 * which recurses through subfolders, skips excluded ones and adds counts and failing paths to
 * shared static fields. Each ending of the scan or the timer goes through ExitToNagios, which
 * stops the timer, prints the message and ends the process. If the timer elapses first,
 * pluginTimedout ends the process as UNKNOWN while the walk is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace check_filesystem
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            check_filesystem.Main.Run(args);
        }
    }

    /// <summary>
    /// All state is static, and the counters are only ever added to, so Run is meant to run once
    /// per process.
    /// </summary>
    internal sealed class Main
    {
        private const string AUTHOR = "Example Software Ltd";
        private const string PROGRAMNAME = "check_filesystem";
        private const string VERSION = "Revision: 1.2";
        /// <summary>
        /// Exit codes handed to ExitToNagios: 0 to 3 stand for OK, WARNING, CRITICAL and UNKNOWN.
        /// </summary>
        private const int OK = 0;
        private const int WARNING = 1;
        private const int CRITICAL = 2;
        private const int UNKNOWN = 3;

        /// <summary>
        /// "notSet" here and -1 in filesize are markers that Run checks to find required arguments
        /// that were not given.
        /// </summary>
        private static string path = "notSet";
        /// <summary>
        /// Stays null without an exclude= argument; Run turns each entry into a full path.
        /// </summary>
        private static string[] exclude;
        private static string filename = "notSet";
        private static int filesize = -1;
        private static int timeout = 15;
        private static bool debug = false;
        /// <summary>
        /// Stays OK until walkDirectoryTree finds a corrupt file.
        /// </summary>
        private static int status = OK;
        /// <summary>
        /// Null until the first corrupt file; each append ends with " - ".
        /// </summary>
        private static string corruptFiles;
        private static int corruptCount;
        private static int wellCount;

        /// <summary>
        /// Assigning through the timer property attaches pluginTimedout to Elapsed before Run
        /// enables the timer.
        /// </summary>
        static Main()
        {
            timer = new System.Timers.Timer();
        }

        [STAThread]
        public static void Run(string[] args)
        {
            try
            {
                // Keys match by case-insensitive prefix in any order, and a repeated key keeps its
                // last value. The value is the text after the first '=' up to any second '='. A
                // value that does not convert to an integer throws and ends as UNKNOWN through the
                // catch. version, usage and help end the process when reached, so later arguments
                // are never read.
                foreach (string arg in args)
                {
                    if (arg.ToLower().StartsWith("debug")) debug = true;
                    if (arg.ToLower().StartsWith("version")) PrintVersion();
                    if (arg.ToLower().StartsWith("usage")) PrintUsage();
                    if (arg.ToLower().StartsWith("help")) PrintHelp();
                    if (arg.ToLower().StartsWith("subdir=")) path = arg.Split('=')[1];
                    if (arg.ToLower().StartsWith("exclude=")) exclude = Strings.Split(arg.Split('=')[1], ",");
                    if (arg.ToLower().StartsWith("filename=")) filename = arg.Split('=')[1];
                    if (arg.ToLower().StartsWith("filesize=")) filesize = Conversions.ToInteger(arg.Split('=')[1]);
                    if (arg.ToLower().StartsWith("timeout=")) timeout = Conversions.ToInteger(arg.Split('=')[1]);
                }

                // ExitToNagios does not return, so nothing below runs when a required argument is
                // missing.
                if (path == "notSet" | filename == "notSet" | filesize == -1)
                    ExitToNagios(CRITICAL, "Argumente nicht korrekt oder fehlend. Bitte ARG=VALUE benutzen oder Hilfe lesen");

                // Example: subdir=C:\data exclude=tmp,old\x gives C:\data\tmp and C:\data\old\x,
                // the same form as DirectoryInfo.FullName in walkDirectoryTree.
                if (exclude != null)
                    for (int i = 0; i <= exclude.Length - 1; i++)
                        exclude[i] = Path.GetFullPath(path + Path.DirectorySeparatorChar + exclude[i]);

                if (debug == true)
                {
                    Console.WriteLine("Subdir: " + path);
                    if (exclude != null)
                    {
                        Console.WriteLine("Exclude: ");
                        foreach (string item in exclude)
                            Console.WriteLine("\t" + item);
                    }
                    Console.WriteLine("Dateiname:" + filename);
                    Console.WriteLine("Dateigrösse:" + filesize);
                }

                // The interval is in milliseconds, so timeout=120 gives 120000. A timeout of zero
                // or less makes the Interval setter throw, which ends as UNKNOWN.
                timer.Interval = timeout * 1000;
                timer.Enabled = true;

                walkDirectoryTree(path);
                // The CRITICAL branch removes the last three characters, the trailing " - "
                // separator appended per corrupt file in walkDirectoryTree. Backslashes become
                // forward slashes in both messages.
                if (status == OK) ExitToNagios(OK, Strings.Replace("OK: " + wellCount + " Dateien gescannt in " + path + " - Keine korrupten Dateien gefunden\r\n", @"\", "/"));
                else ExitToNagios(CRITICAL, Strings.Replace("CRITICAL: " + (wellCount + corruptCount) + " Dateien gescannt in " + path + " - " + corruptCount + " Dateien sind korrupt - " + corruptFiles.Remove(corruptFiles.Length - 3, 3), @"\", "/"));
            }
            catch (Exception exc)
            {
                // Catches anything from parsing or the walk, such as a start folder that does not
                // exist or cannot be read.
                if (debug) Console.WriteLine(exc.StackTrace);
                ExitToNagios(UNKNOWN, "UNKNOWN: " + exc.Message);
            }
        }

        /// <summary>
        /// Depth first: the matching files in this folder are checked before any subfolder is
        /// entered, and each level of nesting adds a stack frame.
        /// </summary>
        public static void walkDirectoryTree(string subdir)
        {
            DirectoryInfo dir = new DirectoryInfo(subdir);
            if (debug == true) Console.WriteLine(dir.FullName);
            // filename is used as a wildcard search pattern and applies only to this folder; the
            // recursion below covers the subfolders.
            FileInfo[] files = dir.GetFiles(filename);
            foreach (FileInfo file in files)
            {
                // A zero filesize makes the modulo throw DivideByZeroException, which Run reports
                // as UNKNOWN; parsing in Run accepts any integer, so -1 is only a "not set"
                // marker. Example: with filesize=512 a 1536-byte file passes and a 1500-byte file
                // is corrupt.
                if ((file.Length % filesize) != 0)
                {
                    if (debug == true) Console.WriteLine("\tKORRUPT: " + file.Name);
                    corruptCount++;
                    corruptFiles += file.FullName + " - ";
                    status = CRITICAL;
                }
                else
                {
                    wellCount++;
                    if (debug == true) Console.WriteLine("\tOK: " + file.Name);
                }
            }

            // Exclusion is tested only against subfolders, so the start folder is scanned even if
            // it is listed.
            DirectoryInfo[] subdirs = dir.GetDirectories();
            foreach (DirectoryInfo subd in subdirs)
            {
                bool skipping = false;
                if (exclude != null)
                {
                    foreach (string ex in exclude)
                    {
                        // Exclude entries were made full paths under the start folder in Run,
                        // the same form as DirectoryInfo.FullName. The comparison ignores case.
                        if (ex.ToLower().CompareTo(subd.FullName.ToLower()) == 0)
                        {
                            if (debug == true) Console.WriteLine("Exclude: " + subd.FullName);
                            skipping = true;
                            break;
                        }
                    }
                }
                // Skipping a folder also skips its whole subtree.
                if (!skipping)
                    walkDirectoryTree(subd.FullName);
            }
        }

        /// <summary>
        /// The timer is disabled first so that it cannot fire while the process exits.
        /// Environment.Exit does not return; the return statement exists only for the int
        /// signature. A null message prints only the line break.
        /// </summary>
        public static int ExitToNagios(int returnCode, string message)
        {
            timer.Enabled = false;
            Console.WriteLine(message + "\r\n");
            Environment.Exit(returnCode);
            return returnCode;
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so this exit runs alongside the walk on the
        /// main thread.
        /// </summary>
        public static void pluginTimedout(object sender, EventArgs e)
        {
            ExitToNagios(UNKNOWN, "UNKNOWN: Plugin abgebrochen. Timeout erreicht (" + Strings.Format(timeout) + " sec)");
        }

        private static System.Timers.Timer _timer;
        /// <summary>
        /// Handlers built from the same static method compare equal, so -= removes the one attached
        /// earlier. For a static method, Synchronized locks on the type.
        /// </summary>
        private static System.Timers.Timer timer
        {
            get { return _timer; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                System.Timers.ElapsedEventHandler handler = new System.Timers.ElapsedEventHandler(pluginTimedout);
                if (_timer != null)
                    _timer.Elapsed -= handler;
                _timer = value;
                if (_timer != null)
                    _timer.Elapsed += handler;
            }
        }

        /// <summary>
        /// Prints the help text, then ends as UNKNOWN with an empty message.
        /// </summary>
        public static void PrintHelp()
        {
            Console.WriteLine();
            Console.WriteLine("check_filesystem - Plugin für Monitoring, zeigt Integrität von Dateien und gibt Beschädigungen aus.");
            Console.WriteLine();
            Console.WriteLine("Verwendung:");
            Console.WriteLine("     subdir   - Verzeichnis des Scanstarts");
            Console.WriteLine("     exclude  - Verzeichnis(se) ohne zu Scannen");
            Console.WriteLine("                Eine kommaseparierte Liste ist hier ebenfalls möglich");
            Console.WriteLine("     filename - Datei(en) zum Scannen. Regex möglich");
            Console.WriteLine("     filesize - Erwartete Dateigrösse");
            Console.WriteLine("     timeout  - Sekunden, bevor das Plugin sich beendet (default=15)");
            Console.WriteLine("     version  - Plugin version");
            Console.WriteLine("     help     - Zeigt diesen Text");
            Console.WriteLine("     debug    - Gibt Details aus. NICHT in Produktionsumgebung nutzen");
            Console.WriteLine();
            Console.WriteLine("Beispiel: check_filesystem.exe subdir=c:\\test filename=*.dat filesize=512 timeout=120");
            Console.WriteLine();

            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintUsage()
        {
            Console.WriteLine();
            Console.WriteLine("check_filesystem subdir=PATH filename=VALUE filesize=VALUE\r\n");
            Console.WriteLine("Copyright (C) 2014-" + Strings.Format(DateTime.Now.Year) + " " + AUTHOR);

            ExitToNagios(UNKNOWN, null);
        }

        public static void PrintVersion()
        {
            Console.WriteLine();
            Console.WriteLine(PROGRAMNAME + " - " + VERSION);
            Console.WriteLine("Copyright (C) 2014-" + Strings.Format(DateTime.Now.Year) + " " + AUTHOR);

            ExitToNagios(UNKNOWN, null);
        }
    }
}

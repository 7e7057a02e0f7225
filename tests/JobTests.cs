/*
 * End-to-end tests that build small trees of zero-filled files under a fresh temp folder and then
 * run each of the two programs with subdir, filename, filesize and optional exclude, timeout or
 * info arguments. Run returns the exit code and the captured standard output. Each test asserts on
 * those: 0 with "OK", 2 with "CRITICAL" or usage text, and 3 with "UNKNOWN" or info text. Files
 * must be made with MakeFile before Run, and Dispose removes the whole tree afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace check_filesystem.Tests
{
    // Each test runs the built program as a child process, since it ends with Environment.Exit,
    // on a folder tree made below its own temp folder.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test case, so every case gets its own empty folder.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory("check_filesystem_").FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Parent folders are created first, so names such as "sub/deeper/b.dat" work. The content
        /// is all zero bytes because only the length is checked.
        /// </summary>
        private void MakeFile(string name, int length)
        {
            string file = Path.Combine(root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, new byte[length]);
        }

        /// <summary>
        /// The program's dll is taken from the test output folder and started through the dotnet
        /// host. ArgumentList passes each argument as one item, even when paths contain spaces.
        /// </summary>
        private static (int exitCode, string output) Run(string program, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program + ".dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            // Output is read to the end before waiting, so a child that fills the pipe cannot
            // block while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), program + " did not end");
            return (process.ExitCode, output);
        }

        [Theory]
        [InlineData("check_filesystem")]
        [InlineData("check_filesystem_e")]
        public void Scan_WholeMultiples_ReportsOkWithCount(string program)
        {
            // 1024 is 2×512 and 1536 is 3×512, and c.txt does not match the pattern. That gives 2
            // files, one of them found two levels down.
            MakeFile("a.dat", 1024);
            MakeFile("sub/deeper/b.dat", 1536);
            MakeFile("c.txt", 7);

            var (exitCode, output) = Run(program, "subdir=" + root, "filename=*.dat", "filesize=512");

            Assert.Equal(0, exitCode);
            Assert.StartsWith("OK: 2 ", output);
        }

        [Theory]
        [InlineData("check_filesystem")]
        [InlineData("check_filesystem_e")]
        public void Scan_CorruptFiles_ReportsCriticalWithCountsAndPaths(string program)
        {
            // 1000 and 1 are not multiples of 512, so 2 of the 3 files are corrupt. Only their
            // paths may appear in the output.
            MakeFile("a.dat", 1024);
            MakeFile("sub/b.dat", 1000);
            MakeFile("c.dat", 1);

            var (exitCode, output) = Run(program, "subdir=" + root, "filename=*.dat", "filesize=512");

            Assert.Equal(2, exitCode);
            Assert.StartsWith("CRITICAL: 3 ", output);
            Assert.Contains(" - 2 ", output);
            Assert.Contains(Path.Combine(root, "sub", "b.dat"), output);
            Assert.Contains(Path.Combine(root, "c.dat"), output);
            Assert.DoesNotContain(Path.Combine(root, "a.dat"), output);
        }

        [Theory]
        [InlineData("check_filesystem")]
        [InlineData("check_filesystem_e")]
        public void Exclude_LeavesOutNamedSubfoldersOnly(string program)
        {
            MakeFile("a.dat", 1024);
            MakeFile("sub/b.dat", 1000);
            MakeFile("skip/below/c.dat", 7);

            // The comma-separated list removes both sub and skip, which leaves only a.dat.
            var (exitCode, output) = Run(program, "subdir=" + root, "filename=*.dat", "filesize=512", "exclude=skip,sub");

            Assert.Equal(0, exitCode);
            Assert.StartsWith("OK: 1 ", output);

            (exitCode, output) = Run(program, "subdir=" + root, "filename=*.dat", "filesize=512", "exclude=SKIP");

            // Upper-case SKIP still leaves out skip/below/c.dat, a 7-byte file that would
            // otherwise be listed. Since sub is no longer excluded, b.dat now makes the run
            // critical.
            Assert.Equal(2, exitCode);
            Assert.Contains(Path.Combine(root, "sub", "b.dat"), output);
            Assert.DoesNotContain("c.dat", output);

            (exitCode, output) = Run(program, "subdir=" + root + Path.DirectorySeparatorChar, "filename=*.dat", "filesize=512", "exclude=skip,sub");

            // A trailing separator on subdir must still let the exclusions match.
            Assert.Equal(0, exitCode);
        }

        [Theory]
        [InlineData("check_filesystem")]
        [InlineData("check_filesystem_e")]
        public void Timeout_LongScan_EndsAsUnknown(string program)
        {
            // Each folder links twice to the next, so the walk meets about a million folders.
            string next = Directory.CreateDirectory(Path.Combine(root, "d20")).FullName;
            // Builds d19 down to d1, each with links a and b to the next folder. From d1 the walk
            // meets 2^0 + … + 2^19, or 1,048,575, folders.
            for (int i = 19; i > 0; i--)
            {
                string dir = Directory.CreateDirectory(Path.Combine(root, "d" + i)).FullName;
                File.CreateSymbolicLink(Path.Combine(dir, "a"), next);
                File.CreateSymbolicLink(Path.Combine(dir, "b"), next);
                next = dir;
            }
            // Timing starts after the tree is built, so the 30-second bound measures only the run
            // and shows that timeout=1 stops the walk early.
            Stopwatch watch = Stopwatch.StartNew();

            // No .dat files exist, so only the timeout can end this run.
            var (exitCode, output) = Run(program, "subdir=" + Path.Combine(root, "d1"), "filename=*.dat", "filesize=512", "timeout=1");

            Assert.Equal(3, exitCode);
            Assert.StartsWith("UNKNOWN: ", output);
            Assert.Contains("(1 sec)", output);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
        }

        [Theory]
        [InlineData("check_filesystem", "filename=*.dat", "filesize=512")]
        [InlineData("check_filesystem_e", "filename=*.dat", "filesize=512")]
        [InlineData("check_filesystem", "subdir=/", "filesize=512")]
        [InlineData("check_filesystem_e", "subdir=/", "filesize=512")]
        [InlineData("check_filesystem", "subdir=/", "filename=*.dat")]
        [InlineData("check_filesystem_e", "subdir=/", "filename=*.dat")]
        public void MissingArgument_AsksForArgValue(string program, string first, string second)
        {
            // Each case leaves out one of subdir, filename or filesize.
            var (exitCode, output) = Run(program, first, second);

            Assert.Equal(2, exitCode);
            Assert.Contains("ARG=VALUE", output);
        }

        [Theory]
        [InlineData("check_filesystem", "filesize=abc", "")]
        [InlineData("check_filesystem_e", "filesize=abc", "")]
        [InlineData("check_filesystem", "filesize=0", "")]
        [InlineData("check_filesystem_e", "filesize=0", "")]
        [InlineData("check_filesystem", "filesize=512", "missing")]
        [InlineData("check_filesystem_e", "filesize=512", "missing")]
        public void BadInput_EndsAsUnknownWithMessage(string program, string filesize, string folder)
        {
            // Path.Combine with an empty folder returns root itself. So the first four cases scan
            // a real folder with a non-numeric or zero filesize, and "missing" names a folder that
            // was never made.
            MakeFile("a.dat", 1024);

            var (exitCode, output) = Run(program, "subdir=" + Path.Combine(root, folder), "filename=*.dat", filesize);

            Assert.Equal(3, exitCode);
            Assert.Matches("^UNKNOWN: .+", output);
            // Only the missing-folder case checks that the path is named in the message.
            if (folder != "") Assert.Contains(Path.Combine(root, folder), output);
        }

        [Theory]
        [InlineData("check_filesystem", "help", "filesize")]
        [InlineData("check_filesystem_e", "help", "filesize")]
        [InlineData("check_filesystem", "usage", "subdir=PATH filename=VALUE filesize=VALUE")]
        [InlineData("check_filesystem_e", "usage", "subdir=PATH filename=VALUE filesize=VALUE")]
        [InlineData("check_filesystem", "version", "check_filesystem - Revision: 1.2")]
        [InlineData("check_filesystem_e", "version", "check_filesystem - Revision: 1.2")]
        public void InfoArgument_PrintsTextAndExitsUnknown(string program, string argument, string text)
        {
            // The info word comes before a full set of valid arguments. The missing "OK: " shows
            // that the scan never runs.
            var (exitCode, output) = Run(program, argument, "subdir=" + root, "filename=*.dat", "filesize=512");

            Assert.Equal(3, exitCode);
            Assert.Contains(text, output);
            Assert.DoesNotContain("OK: ", output);
        }

        [Theory]
        [InlineData("check_filesystem")]
        [InlineData("check_filesystem_e")]
        public void Debug_PrintsArgumentsFoldersAndVerdicts(string program)
        {
            MakeFile("a.dat", 1024);
            MakeFile("sub/b.dat", 1000);

            var (exitCode, output) = Run(program, "debug", "subdir=" + root, "filename=*.dat", "filesize=512");

            Assert.Equal(2, exitCode);
            // Fragments must appear in this order: arguments, then each folder line ending in a
            // newline, followed by its file verdicts, then the summary. "ORRUPT" avoids depending
            // on the case of the first letter.
            string[] expected = { "Subdir: " + root, "*.dat", "512", root + "\n", "OK: a.dat", Path.Combine(root, "sub") + "\n", "ORRUPT: b.dat", "CRITICAL: 2 " };
            int at = 0;
            foreach (string text in expected)
            {
                // Searching from the previous match position makes out-of-order output fail.
                at = output.IndexOf(text, at, StringComparison.Ordinal);
                Assert.True(at >= 0, "missing in order: " + text);
            }
        }
    }
}

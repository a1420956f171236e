/*
 * Each test makes a fresh temp work folder, writes queue files whose content is a shell command
 * line, and runs the built program under mono with that folder as its working directory. The
 * assertions then look only at what the commands wrote, which files ended in queue/archive or
 * queue/error, and the queue.txt log. The commands assume a Unix system with /bin/sh.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace satin_queue_process.Tests
{
    // Starts the built program with mono in a new work folder, as a user would.
    public class ProgramTests
    {
        internal static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "queue_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Takes name and content in pairs; an odd count throws when reading the missing content.
        /// </summary>
        private static string Queue(string work, params string[] nameAndCommand)
        {
            Directory.CreateDirectory(Path.Combine(work, "queue"));
            for (int i = 0; i < nameAndCommand.Length; i += 2)
                File.WriteAllText(Path.Combine(work, "queue", nameAndCommand[i]), nameAndCommand[i + 1]);
            return work;
        }

        private static int Run(string work, string args = "")
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "satin_queue_process.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            startInfo.WorkingDirectory = work;
            startInfo.UseShellExecute = false;
            // This Mono setting maps Windows-style paths onto the Unix file system, ignoring
            // differences in backslashes and letter case.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(startInfo))
            {
                // Waits up to 60 seconds, then kills the program so a hung run fails instead of
                // blocking the test run.
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.Fail("the program did not end by itself");
                }
                // Only the empty-queue test checks the exit code.
                return p.ExitCode;
            }
        }

        [Fact]
        public void QueueRunsEachFileAndOnePrefixOneAfterAnother()
        {
            string mark = "/bin/sh -c \"echo start >> marks.txt; sleep 1; echo end >> marks.txt\"";
            string work = Queue(NewFolder(), "aaaaa1.txt", mark, "aaaaa2bbbbb.txt", mark, "aaaaa3bbbbb.txt", mark,
                "bbbbb1.txt", "/bin/sh -c \"echo other > other.txt\"", "ab", "/bin/sh -c \"echo short > short.txt\"");

            Run(work);

            // Each command sleeps one second between its marks, so overlapping runs would show as
            // start, start.
            Assert.Equal(new[] { "start", "end", "start", "end", "start", "end" }, File.ReadAllLines(Path.Combine(work, "marks.txt")));
            Assert.True(File.Exists(Path.Combine(work, "other.txt")));
            Assert.True(File.Exists(Path.Combine(work, "short.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(work, "queue")));
            Assert.Equal(new[] { "aaaaa1.txt", "aaaaa2bbbbb.txt", "aaaaa3bbbbb.txt", "ab", "bbbbb1.txt" },
                Directory.GetFiles(Path.Combine(work, "queue", "archive")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void LogGoesToThePathFolder()
        {
            // The log folder is kept apart from the work folder, so finding queue.txt there proves
            // -path was honoured.
            string logs = NewFolder();
            string work = Queue(NewFolder(), "aaaaa1.txt", "/bin/true", "bbbbb1.txt", "/bin/true");

            Run(work, "-path " + logs);

            string log = File.ReadAllText(Path.Combine(logs, "queue.txt"));
            Assert.Contains("queue started", log);
            Assert.Contains("path = " + logs, log);
            // Exactly one logged command line is expected for each of the two queue files.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("command to execute: /bin/true")));
        }

        [Fact]
        public void EmptyQueueMakesFoldersAndEnds()
        {
            // There is no queue folder at all; the program is expected to create both subfolders
            // and log to queue.txt in the work folder.
            string work = NewFolder();

            Assert.Equal(0, Run(work));

            Assert.True(Directory.Exists(Path.Combine(work, "queue", "archive")));
            Assert.True(Directory.Exists(Path.Combine(work, "queue", "error")));
            Assert.Contains("0 files found to process", File.ReadAllText(Path.Combine(work, "queue.txt")));
        }

        [Fact]
        public void FailedCommandIsLoggedAndMovedToErrorAndItsPrefixGoesOn()
        {
            // /no/such/program cannot start. The test expects that file in queue/error, while the
            // next file with the same prefix still runs.
            string work = Queue(NewFolder(), "ccccc1.txt", "/no/such/program",
                "ccccc2.txt", "/bin/sh -c \"echo ran > ran.txt\"");

            Run(work);

            Assert.Contains("file exception", File.ReadAllText(Path.Combine(work, "queue.txt")));
            Assert.True(File.Exists(Path.Combine(work, "queue", "error", "ccccc1.txt")));
            Assert.True(File.Exists(Path.Combine(work, "ran.txt")));
        }
    }
}

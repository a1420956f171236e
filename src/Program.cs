/*
 * Watches a queue folder for command files and groups them by the first five characters of their
 * lowercased file name, running each group on its own thread. Main creates the queue, archive and
 * error subfolders, then loops: it lists the folder, starts a thread for each new prefix, and
 * restarts a prefix whose thread has ended. It exits once the folder stays empty and no thread is
 * alive. Each thread reads every matching file as a command line, archives the file, and runs the
 * command, waiting for it to finish. Only Main touches the threads dictionary, while every thread
 * logs through the shared G instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace satin_queue_process
{
    class Program
    {
        /// <summary>
        /// Maps a lowercased prefix of up to five characters to the thread last started for it,
        /// with one entry per prefix seen since start.
        /// </summary>
        private static Dictionary<string, Thread> threads = new Dictionary<string, Thread>();

        private static Library.G g;

        /// <summary>
        /// Main reads only the "path" key from the dictionary that getParameters builds from this
        /// table.
        /// </summary>
        private static string[,] parameters = new string[,] {
         {"path","o",@".\","Path"}
         };

        static void Main(string[] args)
        {
            
            Library.G.showConsole(false);

            Dictionary<string, string> parms = Library.G.getParameters(args, parameters);

            g = new Library.G("queue", "queue.txt", parms["path"]);

            // A result above 1 delays start by that many minutes, e.g. 3 gives 3 * 60000 = 180000
            // ms.
            int wait = g.priorProcess();

            if (wait > 1)
                Thread.Sleep(wait * 60000);

            g.write_header("", parms);

            try
            {

                // These relative paths resolve against the current working directory, not against
                // parms["path"].
                if (!Directory.Exists(@".\queue"))
                {
                    g.WriteLog("Creating Queue Folder");
                    Directory.CreateDirectory(@".\queue");
                }

                if (!Directory.Exists(@".\queue\archive"))
                {
                    g.WriteLog("Creating Archive Folder");
                    Directory.CreateDirectory(@".\queue\archive");
                }

                if (!Directory.Exists(@".\queue\error"))
                {
                    g.WriteLog("Creating Error Folder");
                    Directory.CreateDirectory(@".\queue\error");
                }

                bool keepRunning = true;
                while (keepRunning)
                {
                    keepRunning = true;
                    try
                    {
                        DirectoryInfo d = new DirectoryInfo(@".\queue");
                        d.Refresh();
                        FileInfo[] files = d.GetFiles();

                        g.WriteLog(files.Length.ToString() + " files found to process");
                        
                        // An empty listing is rechecked after 2 s, and Main returns only if it is
                        // still empty and no thread is alive. Otherwise it waits 1 s and loops
                        // again.
                        if (files.Length == 0)
                        {
                            Thread.Sleep(2000);
                            d.Refresh();
                            files = d.GetFiles();
                            if (files.Length == 0)
                            {
                                keepRunning = false;
                                foreach (Thread thread in threads.Values)
                                {
                                    if (thread.IsAlive)
                                        keepRunning = true;
                                }

                                if (!keepRunning)
                                    return;

                                Thread.Sleep(1000);
                            }
                        }

                        // The sentinel makes the first file normally trigger a lookup, and later
                        // files with the same prefix as the previous one skip it.
                        String prefix = "*****";
                        foreach (FileInfo fi in files)
                        {
                            try
                            {
                                fi.Refresh();
                                if (fi.Exists)
                                    if (fi.Name.Substring(0, Math.Min(5, fi.Name.Length)).ToLower() != prefix)
                                    {
                                        prefix = fi.Name.Substring(0, Math.Min(5, fi.Name.Length)).ToLower();
                                        if (!threads.ContainsKey(prefix))
                                        {
                                            g.WriteLog("Creating Thread " + prefix);

                                            Thread thread = new Thread(new ParameterizedThreadStart(Program.Run));
                                            thread.Start(prefix);

                                            threads.Add(prefix, thread);
                                        }
                                        else
                                        {
                                            // A live thread is left alone. It listed its files
                                            // when it started, so newer files with its prefix wait
                                            // until it ends and a later pass replaces it here.
                                            if (!threads[prefix].IsAlive)
                                            {
                                                try
                                                {
                                                    threads[prefix].Abort();
                                                }
                                                catch { }

                                                Thread thread = new Thread(new ParameterizedThreadStart(Program.Run));
                                                thread.Start(prefix);

                                                g.WriteLog("Starting Thread " + prefix);

                                                threads[prefix] = thread;
                                            }
                                        }
                                    }
                            }
                            catch (Exception e)
                            {
                                g.WriteLog("Error " + e.Message);
                                // An error on one file pauses the whole loop for a minute before
                                // the next file.
                                Thread.Sleep(60 * 1000);
                            }
                        }

                        if (files.Length != 0)
                            Thread.Sleep(1 * 1000);
                    }
                    catch (Exception e2)
                    {
                        // Errors while listing the folder are logged and the loop keeps going.
                        Thread.Sleep(1 * 1000);
                        keepRunning = true;
                        g.WriteLog("exception: " + e2.Message);
                    }


                }


            }
            catch (Exception ex)
            {
                g.WriteLog("General Error: " + ex.Message);
            }

        }

        private static void Run(Object prefix)
        {
            g.WriteLog("Thread Start: " + (String)prefix);

            DirectoryInfo d = new DirectoryInfo(@".\queue");
            d.Refresh();

            // A short prefix is a whole file name and is used as an exact pattern, while a
            // five-character prefix gets a trailing wildcard.
            FileInfo[] files = d.GetFiles(((String)prefix).Length < 5 ? (String)prefix : (String)prefix + "*");

            foreach (FileInfo file in files)
            {
                try
                {
                    file.Refresh();

                    if (file.Exists)
                    {
                        g.WriteLog("processing: " + file.Name);

                        // The text is read before the file leaves the queue, so the command
                        // survives even if the move falls back to deleting it.
                        String command = File.ReadAllText(file.FullName);

                        file.Refresh();
                        if (file.Exists)
                        {
                            try
                            {
                                // Removing the file before running it stops a restarted thread for
                                // this prefix from running it again. If the move throws, the file
                                // is deleted instead.
                                file.MoveTo(@".\queue\archive\" + file.Name);
                            }
                            catch (Exception)
                            {
                                file.Delete();
                            }
                        }

                        g.WriteLog("command to execute: " + command);

                        // A quoted program runs up to and including its closing quote: "\"C:\\a
                        // b\\x.exe\" -v" gives program "\"C:\\a b\\x.exe\"" and arguments " -v".
                        // Otherwise the first space-separated token is the program, so "cmd /c
                        // dir" gives "cmd" and " /c dir".
                        String program = command.StartsWith("\"") ? command.Substring(0, command.IndexOf('"', 1) + 1) : command.Split(' ')[0];
                        ProcessStartInfo startInfo = new ProcessStartInfo(program.Trim('"'));
                        startInfo.Arguments = command.Substring(program.Length);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;

                        // Blocking here runs commands with the same prefix one at a time, while
                        // different prefixes run in parallel on their own threads.
                        using (Process p = Process.Start(startInfo))
                            p.WaitForExit();

                    }
                }
                catch (Exception e)
                {
                    // The file is moved to error only if it is still in the queue, which holds
                    // when the failure came before the archive step. A failure from starting the
                    // process leaves the file already archived.
                    g.WriteLog("file exception: " + e.Message);
                    Thread.Sleep(1 * 1000);
                    file.Refresh();
                    if (file.Exists)
                    {
                        try
                        {
                            file.MoveTo(@".\queue\error\" + file.Name);
                        }
                        catch (Exception)
                        {
                            file.Delete();
                        }
                    }

                    g.WriteLog("file exception: " + e.Message);

                }
            }

            // A thread that handled files pauses 1 s before ending.
            if (files.Length != 0)
                Thread.Sleep(1 * 1000);

        }
    }
}

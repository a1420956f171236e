using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace satin_queue_process
{
    class Program
    {
        private static Dictionary<string, Thread> t = new Dictionary<string, Thread>();

        private static Library.G g;

        private static string[,] parameters = new string[,] {
         {"path","o",@".\","Path"}
         };

        static void Main(string[] args)
        {
            
            Library.G.showConsole(false);

            Dictionary<string, string> parms = Library.G.getParameters(args, parameters);

            g = new Library.G("queue", "queue.txt", parms["path"]);

            int wait = g.priorProcess();

            if (wait > 1)
                Thread.Sleep(wait * 60000);

            g.write_header("", parms);

            try
            {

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
                        FileInfo[] f = d.GetFiles();

                        g.WriteLog(f.Length.ToString() + " files found to process");
                        
                        if (f.Length == 0)
                        {
                            Thread.Sleep(2000);
                            d.Refresh();
                            f = d.GetFiles();
                            if (f.Length == 0)
                            {
                                keepRunning = false;
                                foreach (Thread t0 in t.Values)
                                {
                                    if (t0.IsAlive)
                                        keepRunning = true;
                                }

                                if (!keepRunning)
                                    return;

                                Thread.Sleep(1000);
                            }
                        }

                        String pre = "*****";
                        foreach (FileInfo fi in f)
                        {
                            try
                            {
                                fi.Refresh();
                                if (fi.Exists)
                                    if (fi.Name.Substring(0, Math.Min(5, fi.Name.Length)).ToLower() != pre)
                                    {
                                        pre = fi.Name.Substring(0, Math.Min(5, fi.Name.Length)).ToLower();
                                        if (!t.ContainsKey(pre))
                                        {
                                            g.WriteLog("Creating Thread " + pre);

                                            Thread T = new Thread(new ParameterizedThreadStart(Program.Run));
                                            T.Start(pre);

                                            t.Add(pre, T);
                                        }
                                        else
                                        {
                                            if (!t[pre].IsAlive)
                                            {
                                                try
                                                {
                                                    t[pre].Abort();
                                                }
                                                catch { }

                                                Thread T = new Thread(new ParameterizedThreadStart(Program.Run));
                                                T.Start(pre);

                                                g.WriteLog("Starting Thread " + pre);

                                                t[pre] = T;
                                            }
                                        }
                                    }
                            }
                            catch (Exception e)
                            {
                                g.WriteLog("Error " + e.Message);
                                Thread.Sleep(60 * 1000);
                            }
                        }

                        if (f.Length != 0)
                            Thread.Sleep(1 * 1000);
                    }
                    catch (Exception e2)
                    {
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

        private static void Run(Object o)
        {
            g.WriteLog("Thread Start: " + (String)o);

            DirectoryInfo d = new DirectoryInfo(@".\queue");
            d.Refresh();

            FileInfo[] f = d.GetFiles(((String)o).Length < 5 ? (String)o : (String)o + "*");

            foreach (FileInfo f0 in f)
            {
                try
                {
                    f0.Refresh();

                    if (f0.Exists)
                    {
                        g.WriteLog("processing: " + f0.Name);

                        String command = File.ReadAllText(f0.FullName);

                        f0.Refresh();
                        if (f0.Exists)
                        {
                            try
                            {
                                f0.MoveTo(@".\queue\archive\" + f0.Name);
                            }
                            catch (Exception)
                            {
                                f0.Delete();
                            }
                        }

                        g.WriteLog("command to execute: " + command);

                        String program = command.StartsWith("\"") ? command.Substring(0, command.IndexOf('"', 1) + 1) : command.Split(' ')[0];
                        ProcessStartInfo startInfo = new ProcessStartInfo(program.Trim('"'));
                        startInfo.Arguments = command.Substring(program.Length);
                        startInfo.UseShellExecute = false;
                        startInfo.CreateNoWindow = true;

                        using (Process p = Process.Start(startInfo))
                            p.WaitForExit();

                    }
                }
                catch (Exception e)
                {
                    g.WriteLog("file exception: " + e.Message);
                    Thread.Sleep(1 * 1000);
                    f0.Refresh();
                    if (f0.Exists)
                    {
                        try
                        {
                            f0.MoveTo(@".\queue\error\" + f0.Name);
                        }
                        catch (Exception)
                        {
                            f0.Delete();
                        }
                    }

                    g.WriteLog("file exception: " + e.Message);

                }
            }

            if (f.Length != 0)
                Thread.Sleep(1 * 1000);

        }
    }
}

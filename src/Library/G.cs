/*
 * Provides a logger that appends timestamped lines to a file and echoes them to the console, plus
 * static helpers for parsing command-line options, hiding or showing the console window on
 * Windows, and counting processes with the current process's name. The constructor fixes the name
 * and log file path, creating the folder first. write_header and WriteLog both append to that path
 * under one static lock, so writes from every instance in the process are serialized.
 * getParameters and showConsole are static and need no instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Library
{
    public class G
    {
        /// <summary>
        /// Static, so every instance shares it, and two loggers on the same file cannot interleave
        /// their appends within this process.
        /// </summary>
        private static object logLock = new object();

        private string name;
        private string logPath;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// A relative path is resolved against the current working directory; the folder is created
        /// here so later appends do not fail.
        /// </summary>
        public G(string name, string logFile, string path)
        {
            this.name = name;

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            logPath = Path.Combine(path, logFile);
        }

        public static void showConsole(bool show)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            // 5 and 0 are the Win32 SW_SHOW and SW_HIDE commands.
            ShowWindow(GetConsoleWindow(), show ? 5 : 0);
        }

        /// <summary>
        /// Each parameters row is read as name in column 0, default in column 2 and usage text in
        /// column 3; column 1 is not read. Defaults are seeded first, so every name is always
        /// present. For {"-bogus","-PATH","logs"}, -bogus prints the usage lines, and -PATH matches
        /// "path" case-insensitively and takes "logs". A repeated option keeps its last value.
        /// </summary>
        public static Dictionary<string, string> getParameters(string[] args, string[,] parameters)
        {
            Dictionary<string, string> parms = new Dictionary<string, string>();

            for (int r = 0; r < parameters.GetLength(0); r++)
                parms[parameters[r, 0]] = parameters[r, 2];

            for (int i = 0; i < args.Length; i++)
            {
                bool known = false;
                for (int r = 0; r < parameters.GetLength(0); r++)
                {
                    // A known flag given as the last argument has no value after it, so it is
                    // reported as unknown.
                    if (i + 1 < args.Length && String.Equals(args[i], "-" + parameters[r, 0], StringComparison.OrdinalIgnoreCase))
                    {
                        // Advances past the value so it is not itself parsed as an option.
                        parms[parameters[r, 0]] = args[++i];
                        known = true;
                        break;
                    }
                }

                if (!known)
                {
                    Console.WriteLine("unknown parameter: " + args[i]);
                    for (int r = 0; r < parameters.GetLength(0); r++)
                        Console.WriteLine("usage: -" + parameters[r, 0] + " " + parameters[r, 3] + " (default " + parameters[r, 2] + ")");
                }
            }

            return parms;
        }

        /// <summary>
        /// The count includes this process, so 1 means no other process shares its name.
        /// </summary>
        public int priorProcess()
        {
            return Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
        }

        public void write_header(string title, Dictionary<string, string> parms)
        {
            // Unlike WriteLog, the header goes only to the file and not to the console.
            String header = "----------------------------------------" + Environment.NewLine
                + name + (title != "" ? " " + title : "") + " started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine;

            foreach (KeyValuePair<string, string> p in parms)
                header += p.Key + " = " + p.Value + Environment.NewLine;

            lock (logLock)
                File.AppendAllText(logPath, header);
        }

        public void WriteLog(string text)
        {
            // The timestamp is 19 characters plus a space, so the text always starts at index 20.
            String line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text;

            // Holding the lock across both writes keeps the file and console in the same order.
            lock (logLock)
            {
                File.AppendAllText(logPath, line + Environment.NewLine);
                Console.WriteLine(line);
            }
        }
    }
}

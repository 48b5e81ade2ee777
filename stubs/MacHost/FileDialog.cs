// Stand-in for the macOS file selection dialog: each run takes the next answer from {Root}/FileDialog/queue.txt,
// one line per dialog, the chosen paths separated by '|'; an empty line or an empty queue is a cancelled dialog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MacHost
{
    public static class FileDialog
    {
        private static readonly object QueueLock = new object();

        private static string QueueFile => Path.Combine(StandInFolder.Get("FileDialog"), "queue.txt");

        /// <summary>
        /// Queues the answer of one dialog.
        /// </summary>
        public static void Enqueue(params string[] paths)
        {
            lock (QueueLock)
            {
                File.AppendAllLines(QueueFile, new[] { string.Join("|", paths) });
            }
        }

        /// <summary>
        /// Shows the dialog: returns the chosen paths, none when cancelled.
        /// </summary>
        public static List<string> Run()
        {
            lock (QueueLock)
            {
                var lines = File.Exists(QueueFile) ? File.ReadAllLines(QueueFile).ToList() : new List<string>();
                if (lines.Count == 0)
                {
                    return new List<string>();
                }

                File.WriteAllLines(QueueFile, lines.Skip(1));
                return lines[0].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
        }
    }
}

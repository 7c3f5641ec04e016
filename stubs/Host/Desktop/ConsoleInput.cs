/*
 * Stand-in for the desktop's keyboard and mouse: the lines typed on standard input, read by one
 * background thread into a queue. The player takes its commands from it, and the file dialog takes
 * the next line from it as the path the user chose. The end of standard input ends the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace HostDesktop
{
    /// <summary>The lines typed on standard input, in order.</summary>
    public static class ConsoleInput
    {
        static readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        static int started;

        /// <summary>Starts reading standard input on a background thread (once).</summary>
        public static void Start()
        {
            if (Interlocked.Exchange(ref started, 1) == 1) return;
            var reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is ObjectDisposedException) { }
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "standard input" };
            reader.Start();
        }

        /// <summary>The next line if one has been typed; false when none is waiting.</summary>
        public static bool TryTake(out string line) => lines.TryTake(out line);

        /// <summary>Waits for the next line; null when standard input has ended.</summary>
        public static string Next()
        {
            Start();
            try { return lines.Take(); }
            catch (InvalidOperationException) { return null; }
        }
    }
}

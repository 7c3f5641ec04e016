/*
 * Stand-in for the Windows open and save file dialogs: the dialog prints its title and filter on
 * standard output, and the next line typed on standard input is the path chosen. An empty line, or
 * the end of input, is a cancel.
 */
using System;

namespace HostDesktop
{
    /// <summary>The open and save file dialogs.</summary>
    public static class FileDialog
    {
        /// <summary>Asks for a file to open; null when cancelled.</summary>
        public static string Open(string title, string filterName, string[] extensions)
        {
            return Ask(title, filterName, extensions);
        }

        /// <summary>Asks where to save a file; null when cancelled. There is no name box to fill,
        /// so <paramref name="defaultFileName"/> is not offered.</summary>
        public static string Save(string title, string defaultFileName, string filterName, string extension)
        {
            return Ask(title, filterName, new[] { extension });
        }

        static string Ask(string title, string filterName, string[] extensions)
        {
            var patterns = string.Join(";", Array.ConvertAll(extensions ?? new string[0], e => "*." + (e ?? "").TrimStart('*', '.')));
            Console.WriteLine("[file dialog] " + title + " (" + filterName + ": " + patterns + ")");
            Console.Out.Flush();
            var line = ConsoleInput.Next();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }
    }
}

/*
 * Stand-in for the Windows taskbar: flashing the program's button prints a line on standard output.
 */
using System;

namespace HostDesktop
{
    /// <summary>The program's taskbar button.</summary>
    public static class Taskbar
    {
        /// <summary>Flashes the button to ask for attention.</summary>
        public static void Flash() => Console.WriteLine("[taskbar] flash");
    }
}

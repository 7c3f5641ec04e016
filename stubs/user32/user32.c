/*
 * Stands in for Windows' user32.dll under Mono, which has none: the uninstaller's first line calls
 * SetProcessDPIAware, and Uninstall.exe.config maps user32.dll to this library (libuser32.so),
 * which the uninstaller's build compiles with gcc beside Uninstall.exe. Only that one function is
 * given, since it is the only one the uninstaller calls.
 */

/*
 * Mono's Windows Forms draws on X11 at the screen's own pixels and never scales a window as a
 * bitmap, so every process is already what Windows calls DPI-aware: there is nothing to switch
 * on, and the call succeeds (TRUE), as it does on Windows.
 */
int SetProcessDPIAware(void)
{
    return 1;
}

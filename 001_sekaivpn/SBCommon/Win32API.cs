/*
 * Declares native entry points called through P/Invoke: kernel32's event, wait and handle
 * functions, user32's FindWindow and rasapi32's RasDeleteEntry, plus the tray state enum.
 */
using System.Runtime.InteropServices;

namespace SBCommon
{
    public static class Win32API
    {
        /// <summary>
        /// Given as the timeout of WaitForSingleObject, it waits with no time limit.
        /// </summary>
        public const uint INFINITE = 0xFFFFFFFF;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code afterwards; a zero
        /// handle means failure, and each handle obtained is released with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint CreateEvent(nint lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetEvent(nint hEvent);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(nint hObject);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern nint FindWindow(string lpClassName, string lpWindowName);
    }

    public static class Rasapi32Utils
    {
        /// <summary>
        /// Failure comes back as the nonzero return value, so no last-error is kept.
        /// </summary>
        [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RasDeleteEntry(string lpszPhonebook, string lpszEntry);
    }

    /// <summary>
    /// The tray icon's state: None when not connected, else the chosen server's Status.
    /// </summary>
    public enum RescueStatusCode
    {
        /// <summary>
        /// Values 1 to 3 match the server list's Status numbers, so a Status converts directly;
        /// Status 0 (off) has no value here apart from None.
        /// </summary>
        None = 0,
        Correct = 1,
        Caution = 2,
        Error = 3,
    }
}

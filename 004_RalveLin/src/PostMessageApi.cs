/*
 * Exposes the Win32 PostMessage call from User32 and two application-defined message numbers, for
 * posting refresh notices to a window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace RalveLin
{
    public static class PostMessageApi
    {
        private const int WM_APP = 0x8000;

        /// <summary>
        /// WM_APP + 1 is 0x8001. Windows leaves numbers from WM_APP upward for application-defined
        /// messages.
        /// </summary>
        public const int WM_REFRESH_CONFIGURATION = WM_APP + 1;
        public const int WM_REFRESH_VIEW = WM_APP + 2;

        [DllImport("User32.Dll", EntryPoint = "PostMessage")]
        public static extern IntPtr PostMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    }
}

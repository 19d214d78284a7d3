/*
 * Declares the Win32 SendMessage import with a string lParam, plus the EM_SETCUEBANNER message for
 * setting a text box's cue text.
 */
using System;
using System.Runtime.InteropServices;

namespace ZalraRa
{
    internal static class Native
    {
        // EM_SETCUEBANNER - placeholder em caixas de texto.
        public const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
    }
}

/*
 * Finds the main window handles of processes with a given name and exposes the user32 calls that
 * bring a window to the front or show it, so a caller can locate a running process's window and
 * raise it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MivoVel.Engine.Utilities
{
    public class Win32Helpers
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);  
        
        [DllImport("user32.dll")]  
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        /// <summary>
        /// Value for ShowWindow's nCmdShow that shows the window at its normal size and position.
        /// </summary>
        public const Int32 SW_SHOWNORMAL = 1;

        /// <summary>
        /// Returns the handle of the first matching process in enumeration order, or IntPtr.Zero if
        /// none matches; names are compared exactly, case-sensitive and without the .exe extension.
        /// </summary>
        public static IntPtr FindProcessWindowHandle(string sProcessName)
        {
            IntPtr hWnd = IntPtr.Zero;
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.ProcessName == sProcessName)
                {
                    hWnd = process.MainWindowHandle;
                    break;
                }
            }
            return hWnd;
        }

        /// <summary>
        /// Unlike FindProcessWindowHandle this keeps every match, so the list may hold IntPtr.Zero
        /// for processes that have no main window.
        /// </summary>
        public static List<IntPtr> FindAllProcessMainWindowHandles(string sProcessName)
        {
            List<IntPtr> hWndList = new List<IntPtr>();
            Process[] processes = Process.GetProcesses();
            foreach (Process process in processes)
            {
                if (process.ProcessName == sProcessName)
                {
                    hWndList.Add(process.MainWindowHandle);
                }
            }
            return hWndList;
        }
    }
}

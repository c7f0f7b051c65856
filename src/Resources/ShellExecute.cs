/*
 * Wraps the shell's ShellExecuteEx call to open a file's properties dialog or to launch a file.
 * Both methods fill the same SHELLEXECUTEINFO struct and then close any process handle the call
 * returned. They differ only in the verb and in the exception thrown on failure.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Microsoft.Win32.SafeHandles;


namespace ELVAZO.NetworkClient.Resources
{
    internal static class ShellExecute
    {
        /// <summary>
        /// NOCLOSEPROCESS asks the shell to return a process handle in hProcess, which both methods
        /// must then close.
        /// </summary>
        private const int SEE_MASK_INVOKEIDLIST = 12;
        private const int SEE_MASK_NOCLOSEPROCESS = 0x40;
        private const int SEE_MASK_FLAG_NO_UI = 0x0400;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report the error set by this call and not by
        /// a later one.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        internal static void ShowFilePropertyDlg(string file)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
            // ShellExecuteEx checks cbSize against the struct it receives, so the size must be set
            // before the call.
            info.cbSize = Marshal.SizeOf(info);
            info.hwnd = IntPtr.Zero;
            info.fMask = SEE_MASK_INVOKEIDLIST | SEE_MASK_FLAG_NO_UI | SEE_MASK_NOCLOSEPROCESS;
            info.lpVerb = "properties";
            info.lpFile = file;

            if (!ShellExecuteEx(ref info))
            {
                Int32 lastError = Marshal.GetLastWin32Error();
                throw new Win32Exception(lastError);
            }
            // Takes ownership of the returned handle and disposes it at once, so the caller gets
            // nothing about the started process.
            new SafeProcessHandle(info.hProcess, true).Dispose();
        }

        internal static void StartProcess(string file)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
            info.cbSize = Marshal.SizeOf(info);
            info.hwnd = IntPtr.Zero;
            info.fMask = SEE_MASK_INVOKEIDLIST | SEE_MASK_FLAG_NO_UI | SEE_MASK_NOCLOSEPROCESS;
            info.lpVerb = "";
            info.lpFile = file;

            if (!ShellExecuteEx(ref info))
            {
                Int32 lastError = Marshal.GetLastWin32Error();
                // Unlike ShowFilePropertyDlg, failure here is reported as a plain Exception whose
                // message carries the numeric Win32 error code.
                throw new Exception(String.Format("ShellExecuteEx failed with error code: {0}", lastError));
            }
            new SafeProcessHandle(info.hProcess, true).Dispose();
        }

        /// <summary>
        /// The struct is marshaled by reference, so field order and types follow the native layout;
        /// reordering or retyping fields corrupts the call.
        /// </summary>
        private struct SHELLEXECUTEINFO
        {
            internal int cbSize;
            internal uint fMask;
            internal IntPtr hwnd;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lpVerb;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lpFile;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lpParameters;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lpDirectory;
            internal int nShow;
            internal IntPtr hInstApp;
            internal IntPtr lpIDList;
            [MarshalAs(UnmanagedType.LPWStr)] internal string lpClass;
            internal IntPtr hkeyClass;
            internal uint dwHotKey;
            internal IntPtr hIcon;
            internal IntPtr hProcess;
        } ;
    }
}

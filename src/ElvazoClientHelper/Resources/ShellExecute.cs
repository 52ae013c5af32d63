namespace ELVAZO.NetworkClient.Resources
{
    using System;
    using System.Runtime.InteropServices;
    using System.ComponentModel; //für die Win32Exception

    /// <summary>
    /// Wraps ShellExecuteEx so a file can be opened or its property dialog shown through the shell.
    /// </summary>
    internal static class ShellExecute
    {
        /// <summary>
        /// Defines which type of process would occur
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHELLEXECUTEINFO
        {
            /// <summary>
            /// Members to read to determine which action windows will take
            /// on the specified file or folder.
            /// </summary>
            internal int cbSize;
            /// <summary>
            /// Sequential layout marshals by position, so these fields must keep the native order
            /// and widths of the Unicode structure.
            /// </summary>
            internal uint fMask;
            internal IntPtr hwnd;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string lpVerb;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string lpFile;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string lpParameters;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string lpDirectory;
            internal int nShow;
            internal IntPtr hInstApp;
            internal IntPtr lpIDList;
            [MarshalAs(UnmanagedType.LPWStr)]
            internal string lpClass;
            internal IntPtr hkeyClass;
            internal uint dwHotKey;
            internal IntPtr hIcon;
            internal IntPtr hProcess;
        }

        private const int SEE_MASK_INVOKEIDLIST = 12;
        private const int SEE_MASK_NOCLOSEPROCESS = 0x40;
        private const int SEE_MASK_FLAG_NO_UI = 0x00000400;
        /// <summary>
        /// ShellExecuteEx function call in Shell32.dll
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "ShellExecuteExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ShellExecuteEx(ref SHELLEXECUTEINFO lpExecInfo);

        /// <summary>
        /// Shows. the property dialog for the given file
        /// </summary>
        /// <param name="file">Absolute path of the file for which the
        /// property dialog is to be displayed</param>
        internal static void ShowFilePropertyDlg(string file)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();

            // cbSize must hold the marshalled size before the call; Marshal.SizeOf follows the
            // process pointer width.
            info.cbSize = Marshal.SizeOf(info);
            info.hwnd = IntPtr.Zero;
            // With the no-UI flag the shell shows no error dialogs, so failures surface only
            // through the return value.
            info.fMask = SEE_MASK_INVOKEIDLIST | SEE_MASK_NOCLOSEPROCESS | SEE_MASK_FLAG_NO_UI;
            info.lpVerb = "properties";
            info.lpFile = file;

            bool success = ShellExecuteEx(ref info);
            if (!success)
            {
                // The error code is meaningful only because the import sets SetLastError and it is
                // read directly after the call.
                int error = Marshal.GetLastWin32Error();
                throw new Win32Exception(error);
            }
        }

        internal static void StartProcess(string file)
        {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();

            info.cbSize = Marshal.SizeOf(info);
            info.hwnd = IntPtr.Zero;
            info.fMask = SEE_MASK_INVOKEIDLIST | SEE_MASK_NOCLOSEPROCESS | SEE_MASK_FLAG_NO_UI;
            info.lpVerb = "";
            info.lpFile = file;

            bool success = ShellExecuteEx(ref info);
            if (!success)
            {
                int error = Marshal.GetLastWin32Error();
                // Unlike ShowFilePropertyDlg, failure here surfaces as a plain Exception carrying
                // only the numeric code.
                throw new Exception(string.Format("ShellExecuteEx failed with error code: {0}", error));
            }
        }
    }
}

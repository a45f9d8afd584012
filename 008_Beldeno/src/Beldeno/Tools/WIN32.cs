using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;

namespace Beldeno.Tools
{
    /// <summary>
    /// Вызовы Windows API (user32, kernel32)
    /// </summary>
    public static class WIN32
    {
        /// <summary>
        /// Команды ShowWindow
        /// </summary>
        public enum ShowWindowCommands
        {
            Hide = 0,
            Normal = 1,
            ShowMinimized = 2,
            Maximize = 3,
            ShowNoActivate = 4,
            Show = 5
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PeekNamedPipe(SafeHandle hNamedPipe, IntPtr lpBuffer, uint nBufferSize,
            IntPtr lpBytesRead, out uint lpTotalBytesAvail, IntPtr lpBytesLeftThisMessage);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters,
            string lpDirectory, int nShowCmd);

        /// <summary>
        /// Открывает файл или адрес программой оболочки (ShellExecute) в окне рабочего стола.
        /// Возвращает код экземпляра, или null с текстом ошибки.
        /// </summary>
        public static IntPtr? ShellExecuteAsDesktopUser(out string errorMessage, string operation, string file, string parameters)
        {
            var result = ShellExecute(IntPtr.Zero, operation, file, parameters, null, (int)ShowWindowCommands.Normal);
            // Values up to 32 are error codes.
            if (result.ToInt64() > 32)
            {
                errorMessage = null;
                return result;
            }
            errorMessage = new System.ComponentModel.Win32Exception((int)result.ToInt64()).Message;
            return null;
        }

        /// <summary>
        /// Есть ли в канале данные для чтения (без извлечения)
        /// </summary>
        public static bool SomethingToRead(PipeStream pipe)
        {
            uint available;
            return PeekNamedPipe(pipe.SafePipeHandle, IntPtr.Zero, 0, IntPtr.Zero, out available, IntPtr.Zero) && available > 0;
        }

        /// <summary>
        /// Окна верхнего уровня процесса
        /// </summary>
        public static IntPtr[] FindWindowFromProcessId(int processId)
        {
            var result = new List<IntPtr>();
            EnumWindows((hWnd, lParam) =>
            {
                int windowProcessId;
                GetWindowThreadProcessId(hWnd, out windowProcessId);
                if (windowProcessId == processId)
                    result.Add(hWnd);
                return true;
            }, IntPtr.Zero);
            return result.ToArray();
        }
    }
}

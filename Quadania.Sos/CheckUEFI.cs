/*
 * Reports whether Windows booted through UEFI by making a firmware-variable query and checking
 * only the Win32 error that the query leaves behind.
 */
using System;
using System.Runtime.InteropServices;

namespace Quadania.Sos
{
    public class CheckUEFI
    {
        private const int ERROR_INVALID_FUNCTION = 1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetFirmwareEnvironmentVariableA(string lpName, string lpGuid, IntPtr pBuffer, uint nSize);

        public static bool IsUEFI()
        {
            // The return value and buffer are ignored. SetLastError = true on the import lets
            // Marshal.GetLastWin32Error read the error this call set.
            GetFirmwareEnvironmentVariableA("", "{00000000-0000-0000-0000-000000000000}", IntPtr.Zero, 0);

            // if the function is not implemented, then the OS doesn't use UEFI
            if (Marshal.GetLastWin32Error() == ERROR_INVALID_FUNCTION)
            {
                return false;
            }
            // Any other error code, or success, counts as UEFI.
            return true;
        }
    }
}

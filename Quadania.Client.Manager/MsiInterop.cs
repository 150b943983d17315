using System;
using System.Runtime.InteropServices;

namespace Quadania.Client.Manager
{
    /// <summary>
    /// Windows Installer result codes (winerror.h) returned by MsiInstallProduct.
    /// </summary>
    internal enum MsiError : uint
    {
        Success = 0
    }

    /// <summary>
    /// The Windows Installer functions of msi.dll used to install a package with the service's own
    /// progress handler.
    /// </summary>
    internal static class MsiInterop
    {
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiInstallUILevel MsiSetInternalUI(MsiInstallUILevel dwUILevel, ref IntPtr phWnd);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiInstallUIHandler MsiSetExternalUI([MarshalAs(UnmanagedType.FunctionPtr)] MsiInstallUIHandler puiHandler, MsiInstallLogMode dwMessageFilter, IntPtr pvContext);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern MsiError MsiInstallProduct(string szPackagePath, string szCommandLine);
    }
}

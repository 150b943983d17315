/*
 * Maps and unmaps Windows drive letters to network shares, and reads back a mapped drive's remote
 * path, through P/Invoke calls into mpr.dll. Each public method takes a bare letter such as "Z"
 * and appends the colon itself. The private enums, the NETRESOURCE struct and the constants mirror
 * the Win32 values these calls expect. The class keeps no state, so its static methods can be
 * called in any order.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Quadania.Client.Manager
{
    class NetworkDriver
    {
        enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }

        enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003
        }

        enum ResourceUsage : int
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010
        }

        enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000a,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000b
        }

        /// <summary>
        /// Field order matters: the struct is passed by ref to WNetAddConnection2 and marshalled in
        /// declaration order, so reordering the fields would misplace the values.
        /// </summary>
        private struct NETRESOURCE
        {
            public ResourceScope dwScope;
            public ResourceType dwType;
            public ResourceDisplayType dwDisplayType;
            public ResourceUsage dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// CONNECT_UPDATE_PROFILE on cancel also removes a remembered mapping from the user
        /// profile; CONNECT_TEMPORARY on add keeps the new mapping out of it.
        /// </summary>
        const int CONNECT_UPDATE_PROFILE = 0x00000001;
        const int CONNECT_TEMPORARY = 0x00000004;

        const int NO_ERROR = 0;

        /// <summary>
        /// WNetCancelConnection2 returns this when the letter has no connection, and
        /// DisconnectNetworkDrive counts it as success.
        /// </summary>
        const int NOT_CONNECTED = 2250;

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool bForce);

        /// <summary>
        /// Unlike the two imports above, this one marshals strings as Unicode and records the last
        /// Win32 error.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WNetGetConnection(
            [MarshalAs(UnmanagedType.LPTStr)] string localName,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName,
            ref int length);

        /*
         * Connect the local drive letter to a remote share.
         * Username and password may be null if no username and
         * password are required.
         * 
         * Return values: 0   Success
         *                !0  Win32 error code.
         */

        public static int ConnectNetworkDrive(string DriveLetter, string RemoteShare, string Username, string Password)
        {
            NETRESOURCE MyNetResource = new NETRESOURCE();

            MyNetResource.dwScope = ResourceScope.RESOURCE_GLOBALNET;
            MyNetResource.dwType = ResourceType.RESOURCETYPE_DISK;
            MyNetResource.dwDisplayType = ResourceDisplayType.RESOURCEDISPLAYTYPE_SHARE;
            MyNetResource.dwUsage = ResourceUsage.RESOURCEUSAGE_CONNECTABLE;
            // For DriveLetter "Z" the local name becomes "Z:"; lpComment and lpProvider stay null.
            MyNetResource.lpLocalName = DriveLetter + ":";
            MyNetResource.lpRemoteName = RemoteShare;

            // Connect to the remote drive with the username and password
            int Result = NetworkDriver.WNetAddConnection2(ref MyNetResource, Password, Username, (CONNECT_TEMPORARY));

            // Both branches return the raw Win32 code, so callers get 0 on success and the failure
            // code otherwise.
            if (Result != NO_ERROR)
            {
                return Result;
            }

            return NO_ERROR;
        }

        /*
         * Disconnect the network drive
         * 
         * Return values: true   Connection removed
         *                false  Connection not removed
         */

        public static bool DisconnectNetworkDrive(string DriveLetter)
        {
            // Disconnect the remote drive
            int Result = NetworkDriver.WNetCancelConnection2(Convert.ToString(DriveLetter + ":"), CONNECT_UPDATE_PROFILE, true);

            // The disconnect is deemed to have succeeded if *either* the WNetCancelConnection2() succeeds, or it returns ERROR_NOT_CONNECTED
            return (Result == NO_ERROR) || (Result == NOT_CONNECTED);
        }

        /// <summary>
        /// Gets UNC path from Mapped drive
        /// </summary>
        public static string GetUNCPath(string DriveLetter)
        {
            // 512 characters is the ceiling for the returned remote name; size carries that
            // capacity in and can be updated by the call through ref.
            StringBuilder sb = new StringBuilder(512);
            int size = sb.Capacity;

            // look up the UNC path from the drive name
            NetworkDriver.WNetGetConnection(DriveLetter + ":", sb, ref size);

            // The call's return code is not inspected, so the result is whatever the buffer holds,
            // and an empty string if nothing was written.
            return sb.ToString();
        }
    }
}

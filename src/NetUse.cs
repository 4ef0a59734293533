/*
 * Managed copy of the Win32 NETRESOURCE structure and its enums, used to describe a network
 * resource to native code. The fields and enum values follow the native header, and strings are
 * marshalled as ANSI pointers.
 */
using System.Runtime.InteropServices;

namespace VALRELIO.Services.FileService
{
    /// <summary>
    /// A C# struct uses sequential layout by default, so field order here is the native field order
    /// and must not be changed.
    /// </summary>
    public struct NETRESOURCE
    {
        /// <summary>
        /// The enum fields are int-backed, so each marshals as a 32-bit DWORD, as in the native
        /// struct.
        /// </summary>
        public RESOURCE_SCOPE dwScope;
        public RESOURCE_TYPE dwType;
        public RESOURCE_DISPLAYTYPE dwDisplayType;
        public RESOURCE_USAGE dwUsage;

        /// <summary>
        /// LPStr marshals the string as a null-terminated ANSI string, so this struct matches the
        /// ANSI form of the native API.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string lpLocalName;

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpRemoteName;

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpComment;

        [MarshalAs(UnmanagedType.LPStr)]
        public string lpProvider;
    }

    //NETRESOURCE struct members need constant values,as defined in winnetwk.h
    public enum RESOURCE_SCOPE : int
    {
        RESOURCE_CONNECTED = 1,
        RESOURCE_GLOBALNET = 2,
        RESOURCE_REMEMBERED = 3,
        RESOURCE_RECENT = 4,
        RESOURCE_CONTEXT = 5
    }

    public enum RESOURCE_TYPE : int
    {
        RESOURCETYPE_ANY = 0,
        RESOURCETYPE_DISK = 1,
        RESOURCETYPE_PRINT = 2,
        RESOURCETYPE_RESERVED = 8
    }

    public enum RESOURCE_DISPLAYTYPE : int
    {
        RESOURCEDISPLAYTYPE_GENERIC = 0,
        RESOURCEDISPLAYTYPE_DOMAIN = 1,
        RESOURCEDISPLAYTYPE_SERVER = 2,
        RESOURCEDISPLAYTYPE_SHARE = 3,
        RESOURCEDISPLAYTYPE_FILE = 4,
        RESOURCEDISPLAYTYPE_GROUP = 5,
        RESOURCEDISPLAYTYPE_NETWORK = 6,
        RESOURCEDISPLAYTYPE_ROOT = 7,
        RESOURCEDISPLAYTYPE_SHAREADMIN = 8,
        RESOURCEDISPLAYTYPE_DIRECTORY = 9,
        RESOURCEDISPLAYTYPE_TREE = 10,
        RESOURCEDISPLAYTYPE_NDSCONTAINER = 11
    }

    /// <summary>
    /// The values are single bits and are meant to be combined with '|'.
    /// </summary>
    public enum RESOURCE_USAGE : int
    {
        RESOURCEUSAGE_CONNECTABLE = 0x00000001,
        RESOURCEUSAGE_CONTAINER = 0x00000002,
        RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
        RESOURCEUSAGE_SIBLING = 0x00000008,
        RESOURCEUSAGE_ATTACHED = 0x00000010,
        /// <summary>
        /// 0x01 | 0x02 | 0x10 gives 0x13; SIBLING and NOLOCALDEVICE are not included.
        /// </summary>
        RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
    }
}

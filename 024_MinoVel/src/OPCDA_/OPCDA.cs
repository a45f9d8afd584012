/*
 * Declares the interop types used to exchange OPC Data Access data with COM servers. Two structs
 * mirror native records field by field. Enumerations carry fixed numeric values, such as the data
 * source passed to the synchronous Read call. Three delegate types deliver the results of reads,
 * writes and data changes as arrays.
 */
using MinoVel.Entities;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace MinoVel.OPCDA_
{
    #region Reference other enumerations

    #region OPCITEMSTATE
    /// <summary>
    /// Sequential layout keeps the fields in their declared order, so reordering or retyping any
    /// field changes how the struct is read from native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMSTATE
    {
        public int hClient;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftTimeStamp;
        public ushort wQuality;
        public short wReserved;
        /// <summary>
        /// UnmanagedType.Struct marshals this object as a COM VARIANT, so the item value arrives
        /// already converted to a managed type.
        /// </summary>
        [MarshalAs(UnmanagedType.Struct)]
        public object vDataValue;
    }
    #endregion

    #region OPCITEMDEF
    /// <summary>
    /// Pack = 2 places the fields on two-byte boundaries, which fixes the native size and offsets
    /// together with the string and Bool marshalling below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 2)]
    public struct OPCITEMDEF
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szAccessPath;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szItemID;
        /// <summary>
        /// Marshalled as a four-byte Win32 BOOL rather than a one-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool bActive;
        public int hClient;
        public int dwBlobSize;
        public IntPtr pBlob;
        public short vtRequestedDataType;
        public short wReserved;
    }
    #endregion

    #region OPCNAMESPACETYPE 
    [ComVisible(true)]
    public enum OPCNAMESPACETYPE
    {
        OPC_NS_HIERARCHIAL = 1,
        OPC_NS_FLAT = 2
    }
    #endregion

    #region OPCENUMSCOPE
    [ComVisible(true)]
    public enum OPCENUMSCOPE
    {
        OPC_ENUM_PRIVATE_CONNECTIONS = 1,
        OPC_ENUM_PUBLIC_CONNECTIONS = 2,
        OPC_ENUM_ALL_CONNECTIONS = 3,
        OPC_ENUM_PRIVATE = 4,
        OPC_ENUM_PUBLIC = 5,
        OPC_ENUM_ALL = 6
    }
    #endregion

    #region OPCSERVERSTATE 
    [Serializable]
    [ComVisible(true)]
    public enum OPCSERVERSTATE
    {
        OPC_STATUS_RUNNING = 1,
        OPC_STATUS_FAILED = 2,
        OPC_STATUS_NOCONFIG = 3,
        OPC_STATUS_SUSPENDED = 4,
        OPC_STATUS_TEST = 5
    }

    #endregion

    #region OPCBROWSETYPE 
    [ComVisible(true)]
    public enum OPCBROWSETYPE_
    {
        OPC_BRANCH = 1,
        OPC_LEAF = 2,
        OPC_FLAT = 3
    }
    #endregion

    #region OPCBROWSEDIRECTION 
    [ComVisible(true)]
    public enum OPCBROWSEDIRECTION
    {
        OPC_BROWSE_UP = 1,
        OPC_BROWSE_DOWN = 2,
        OPC_BROWSE_TO = 3
    }
    #endregion

    #region OPCDATASOURCE
    [ComVisible(true)]
    public enum OPCDATASOURCE
    {
        /// <summary>
        /// Passed as dwSource to IOPCSyncIO.Read to choose between cached values and a fresh read
        /// from the device.
        /// </summary>
        OPC_DS_CACHE = 1,
        OPC_DS_DEVICE = 2
    }
    #endregion

    #region OPCACCESSRIGHTS 
    /// <summary>
    /// Flags lets the values combine, so 3 means both readable and writable.
    /// </summary>
    [Flags]
    [ComVisible(true)]
    public enum OPCACCESSRIGHTS
    {
        OPC_READABLE = 1,
        OPC_WRITEABLE = 2
    }
    #endregion

    #endregion

    #region ItemResultCallback
    /// <summary>
    /// Results arrive as arrays, and requestHandle is typed object so that any value can identify
    /// the request.
    /// </summary>
    public delegate void ReadCompleteEventHandler(object requestHandle, ItemValueResult[] results);
    public delegate void WriteCompleteEventHandler(object requestHandle, IdentifiedResult[] results);
    public delegate void DataChangedEventHandler(object subscriptionHandle, object requestHandle, ItemValueResult[] results);
    #endregion

}

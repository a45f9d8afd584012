// Stand-in for the OPC DA COM interface definitions (not served): the server, group, browse,
// item property and callback interfaces and the result codes that MinoVel's OPC DA server (024)
// implements and returns, written from its implementations. COM does not exist here: the
// interfaces carry no COM interface ids, so they cannot be registered for real OPC clients. The
// result codes use the COM values for the general ones and this stand-in's own for the OPC ones.
using System;
using System.Runtime.InteropServices;

namespace MinoVel.OPCDA_
{
    public enum ResultIDs
    {
        S_OK = 0,
        S_FALSE = 1,
        S_UNSUPPORTEDRATE = 0x0004000D,
        S_CLAMP = 0x0004000E,
        S_DATAQUEUEOVERFLOW = 0x00040404,
        E_NOTIMPL = unchecked((int)0x80004001),
        E_NOINTERFACE = unchecked((int)0x80004002),
        E_FAIL = unchecked((int)0x80004005),
        E_OUTOFMEMORY = unchecked((int)0x8007000E),
        E_INVALIDARG = unchecked((int)0x80070057),
        CONNECT_E_NOCONNECTION = unchecked((int)0x80040200),
        E_INVALIDHANDLE = unchecked((int)0xC0040001),
        E_BADTYPE = unchecked((int)0xC0040004),
        E_PUBLIC = unchecked((int)0xC0040005),
        E_BADRIGHTS = unchecked((int)0xC0040006),
        E_UNKNOWNITEMID = unchecked((int)0xC0040007),
        E_INVALIDITEMID = unchecked((int)0xC0040008),
        E_INVALIDFILTER = unchecked((int)0xC0040009),
        E_UNKNOWNPATH = unchecked((int)0xC004000A),
        E_RANGE = unchecked((int)0xC004000B),
        E_DUPLICATENAME = unchecked((int)0xC004000C),
        E_INVALID_PID = unchecked((int)0xC0040203),
        E_NOTFOUND = unchecked((int)0xC0040011),
        E_NOBUFFERING = unchecked((int)0xC0040012),
        E_NOTSUPPORTED = unchecked((int)0xC0040406)
    }

    /// <summary>Item of an OPC group's AddItems and ValidateItems results.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OPCITEMRESULT
    {
        public int hServer;
        public short vtCanonicalDataType;
        public int dwAccessRights;
    }

    /// <summary>The server's status, as GetStatus returns it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SERVERSTATUS
    {
        public long ftStartTime;
        public long ftCurrentTime;
        public long ftLastUpdateTime;
        public OPCSERVERSTATE eServerState;
        public int dwGroupCount;
        public int dwBandWidth;
        public short wMajorVersion;
        public short wMinorVersion;
        public short wBuildNumber;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string szVendorInfo;
    }

    public interface IEnumUnknown
    {
        ResultIDs Next(int celt, object[] rgelt, out int pceltFetched);
        ResultIDs Skip(int celt);
        ResultIDs Reset();
        ResultIDs Clone(out IEnumUnknown ppenum);
    }

    public interface IEnumString
    {
        ResultIDs Next(int celt, string[] rgelt, out int pceltFetched);
        ResultIDs Skip(int celt);
        ResultIDs Reset();
        ResultIDs Clone(out IEnumString ppenum);
    }

    public interface IOPCCommon
    {
        void SetLocaleID(int dwLcid);
        void GetLocaleID(out int pdwLcid);
        void QueryAvailableLocaleIDs(out int pdwCount, out int[] pdwLcid);
        void GetErrorString(int dwError, out string ppString);
        void SetClientName(string szName);
    }

    public interface IOPCServer
    {
        void AddGroup(string szName, bool bActive, int dwRequestedUpdateRate, int hClientGroup, int[] pTimeBias,
            float[] pPercentDeadband, int dwLCID, out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid,
            out object ppUnk);
        void GetErrorString(int dwError, int dwLocale, out string ppString);
        void GetGroupByName(string szName, ref Guid riid, out object ppUnk);
        void GetStatus(out IntPtr ppServerStatus);
        void RemoveGroup(int hServerGroup, bool bForce);
        int CreateGroupEnumerator(int dwScope, ref Guid riid, out object ppUnk);
    }

    public interface IOPCBrowseServerAddressSpace
    {
        void QueryOrganization(out OPCNAMESPACETYPE pNameSpaceType);
        ResultIDs ChangeBrowsePosition(OPCBROWSEDIRECTION dwBrowseDirection, string szString);
        ResultIDs BrowseOPCItemIDs(OPCBROWSETYPE_ dwBrowseFilterType, string szFilterCriteria, short vtDataTypeFilter,
            OPCACCESSRIGHTS dwAccessRightsFilter, out IEnumString ppIEnumString);
        void GetItemID(string szItemDataID, out string szItemID);
        ResultIDs BrowseAccessPaths(string szItemID, out IEnumString ppIEnumString);
    }

    public interface IOPCItemProperties
    {
        void QueryAvailableProperties(string szItemID, out int pdwCount, out IntPtr ppPropertyIDs,
            out IntPtr ppDescriptions, out IntPtr ppvtDataTypes);
        ResultIDs GetItemProperties(string szItemID, int dwCount, int[] pdwPropertyIDs, out IntPtr ppvData,
            out IntPtr ppErrors);
        ResultIDs LookupItemIDs(string szItemID, int dwCount, int[] pdwPropertyIDs, out IntPtr ppszNewItemIDs,
            out IntPtr ppErrors);
    }

    public interface IOPCItemMgt
    {
        void AddItems(int dwCount, OPCITEMDEF[] pItemArray, out IntPtr ppAddResults, out IntPtr ppErrors);
        void ValidateItems(int dwCount, OPCITEMDEF[] pItemArray, bool bBlobUpdate, out IntPtr ppValidationResults,
            out IntPtr ppErrors);
        void RemoveItems(int dwCount, int[] phServer, out IntPtr ppErrors);
        void SetActiveState(int dwCount, int[] phServer, bool bActive, out IntPtr ppErrors);
        void SetClientHandles(int dwCount, int[] phServer, int[] phClient, out IntPtr ppErrors);
        void SetDatatypes(int dwCount, int[] phServer, short[] pRequestedDatatypes, out IntPtr ppErrors);
        void CreateEnumerator(ref Guid riid, out object ppUnk);
    }

    public interface IOPCAsyncIO2
    {
        ResultIDs Read(int dwCount, int[] phServer, int dwTransactionID, out int pdwCancelID, out IntPtr ppErrors);
        void Write(int dwCount, int[] phServer, object[] pItemValues, int dwTransactionID, out int pdwCancelID,
            out IntPtr ppErrors);
        void Refresh2(int dwSource, int dwTransactionID, out int pdwCancelID);
        void Cancel2(int dwCancelID);
        void SetEnable(bool bEnable);
        void GetEnable(out bool pbEnable);
    }

    public interface IOPCGroupStateMgt
    {
        void GetState(out int pUpdateRate, out int pActive, out string ppName, out int pTimeBias,
            out float pPercentDeadband, out int pLCID, out int phClientGroup, out int phServerGroup);
        void SetState(IntPtr pRequestedUpdateRate, out int pRevisedUpdateRate, IntPtr pActive, IntPtr pTimeBias,
            IntPtr pPercentDeadband, IntPtr pLCID, IntPtr phClientGroup);
        void SetName(string szName);
        void CloneGroup(string szName, ref Guid riid, out object ppUnk);
    }

    /// <summary>The client's callback for a group's data changes and completed requests.</summary>
    public interface IOPCDataCallback
    {
        void OnDataChange(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount,
            int[] phClientItems, object[] pvValues, short[] pwQualities, System.Runtime.InteropServices.ComTypes.FILETIME[] pftTimeStamps, int[] pErrors);
        void OnReadComplete(int dwTransid, int hGroup, int hrMasterquality, int hrMastererror, int dwCount,
            int[] phClientItems, object[] pvValues, short[] pwQualities, System.Runtime.InteropServices.ComTypes.FILETIME[] pftTimeStamps, int[] pErrors);
        void OnWriteComplete(int dwTransid, int hGroup, int hrMastererr, int dwCount, int[] pClienthandles,
            int[] pErrors);
    }

    /// <summary>The client's callback for the server's shutdown.</summary>
    public interface IOPCShutdown
    {
        void ShutdownRequest(string szReason);
    }
}

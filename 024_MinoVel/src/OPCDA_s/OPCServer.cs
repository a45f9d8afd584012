/*
 * Implements a COM-visible OPC Data Access server object that covers the common, server,
 * address-space browsing and item-property interfaces. Every instance shares one static Cache and
 * one OPCProxy built over it. Each instance keeps its own groups in a hashtable keyed by name and
 * its own browse position as a stack of item identifiers. The browse methods read the top of that
 * stack as the current branch and resolve names through the Cache. Failures are logged through
 * OpcDebug and usually rethrown as ExternalException with an HRESULT via CreateException. Removing
 * a group or disposing the server releases the affected items' subscriptions through the shared
 * Proxy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Resources;
using MinoVel.OPCDA_;
using System.ComponentModel;

namespace MinoVel.OPCDA_s
{
    /// <summary>
    /// The Guid and ProgId are how COM clients locate and create this class, and AutoDual makes COM
    /// generate a dual class interface from its public members.
    /// </summary>
    [Guid("AED76755-A3ED-47B1-A954-46A8E3C03C38")]
    [ProgId("Beldeno.MinoVel.OPC")]
    [Description("MinoVel OPC-сервер")]
    [OPC.Vendor("Beldeno")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class OPCServer : ConnectionPointContainer, IOPCCommon, IOPCServer, IOPCBrowseServerAddressSpace, IOPCItemProperties, IDisposable

    {
        #region COM Registration
        /// <summary>
        /// Both registration hooks call Registrator.UpdateRegistry for this type and differ only in
        /// the boolean flag: true here, false in Unregister.
        /// </summary>
        static void Register(Type TT)
        {
            MinoVel.OPC.Registrator.UpdateRegistry(true, typeof(OPCServer));

        }
        static void Unregister()
        {
            MinoVel.OPC.Registrator.UpdateRegistry(false, typeof(OPCServer));
        }
        #endregion


        /// <summary>
        /// Static, so one Cache serves every server instance and all of their groups and browse
        /// calls.
        /// </summary>
        public static Cache Cache;
        /// <summary>
        /// Shares the static Cache, so subscriptions made through it are shared across all server
        /// instances.
        /// </summary>
        public static OPC.OPCProxy Proxy;


        /// <summary>
        /// Runs once per process before the first instance is used, and creates the Cache before
        /// the Proxy because the Proxy is built around it.
        /// </summary>
        static OPCServer()
        {
            Cache = new Cache();
            Proxy = new OPC.OPCProxy(Cache);
        }

        /// <summary>
        /// Tracks live instances. The constructor increments it only after setup succeeds, and the
        /// finalizer decrements it. Interlocked is needed because finalizers run on their own
        /// thread.
        /// </summary>
        private static int _counter = 0;



        /// <summary>
        /// Destructs an instance of the <code>OPCServer</code>.
        /// </summary>
        ~OPCServer()

        {
            // Only logs and adjusts the instance count. Releasing item subscriptions is done by
            // Dispose or RemoveGroup, not here.
            OPC.Infrastructure.OpcDebug.debug(this, "destroing OPCServer");

            
            Interlocked.Decrement(ref _counter);   

        }



        #region Private Members

        /// <summary>
        /// Taken only by CreateGroupEnumerator, so that enumerator snapshots of the group table are
        /// built one at a time.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// Starts at 0x800, which GetLocale treats like 0x400 and 0 and maps to the invariant
        /// culture. SetLocaleID overwrites it with the client's value as given.
        /// </summary>
        private int _lcid = 0x800;
        /// <summary>
        /// Both fields are written only by SetLocaleID and remain null until a client calls it.
        /// </summary>
        private string _locale = null;
        private System.Globalization.CultureInfo _culture = null;
        /// <summary>
        /// The only locale offered. FindBestLocale falls back to the first entry, so every
        /// SetLocaleID call ends with _locale set to "ru".
        /// </summary>
        private readonly string[] _supportedLocales = new string[] { "ru" };
        /// <summary>
        /// Maps group name to Group. AddGroup, SetGroupName and RemoveGroup change it, and the
        /// enumerators, GetStatus and Dispose read it.
        /// </summary>
        private readonly Hashtable _groups = new Hashtable();
        /// <summary>
        /// Pre-incremented in AddGroup, so the first group gets handle 2, the next 3, and so on. A
        /// failed group creation still uses up a number.
        /// </summary>
        private int _nextHandle = 1;
        private string clientName;
        /// <summary>
        /// Set once in the constructor to running, so GetStatus always reports that state.
        /// </summary>
        private readonly OPCSERVERSTATE _currentState;
        private readonly DateTime _srvStarted;
        
        // Version Information
        private readonly int _wMajorVersion;
        /// <summary>
        /// The version fields are filled from the executing assembly's file version resource and
        /// reported by GetStatus.
        /// </summary>
        private readonly int _wMinorVersion;
        private readonly int _wBuildNumber;
        private readonly string _szVendorInfo;

        // Choosen when browsing
        private readonly Stack<ItemIdentifier> _browseStack = new Stack<ItemIdentifier>();
        #endregion
        #region Constructor
        /// <summary>
        /// Registers the IOPCShutdown interface id with the connection-point base, records the
        /// start time and reads version data. Any exception is logged and rethrown, which leaves
        /// _counter unchanged.
        /// </summary>
        public OPCServer()
        {
            try
            {
                RegisterInterface(typeof(IOPCShutdown).GUID);
                _srvStarted = DateTime.Now;
                _currentState = OPCSERVERSTATE.OPC_STATUS_RUNNING;

                // Uses the product version parts and company name of the DLL file that contains
                // this code, not those of the host process.
                System.Diagnostics.FileVersionInfo vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (vi != null)
                {
                    _wBuildNumber = vi.ProductBuildPart;
                    _wMajorVersion = vi.ProductMajorPart;
                    _wMinorVersion = vi.ProductMinorPart;
                    _szVendorInfo = vi.CompanyName;
                }
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "Exception in OPCServer.Create: " + e.Message);
                throw;
            }
            Interlocked.Increment(ref _counter);
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Stays at DateTime.MinValue until ClientUpdated is first called. GetStatus leaves the
        /// last-update time unset while it has that value.
        /// </summary>
        public DateTime LastClientUpdate { get; private set; }

        /// <summary>
        /// Добавляет в сервер новую группу.
        /// </summary>
        /// <param name="name">Имя группы.</param>
        /// <param name="dwLCID">Код локали.</param>
        /// <param name="timebias">Смещение по времени.</param>
        /// <param name="state">Состояние группы (обменивается с клиеном).</param>
        /// <returns>Созданная группа.</returns>
        public Group AddGroup(string name, int dwLCID, int timebias, GroupState state)
        {
            // Дай группе имя сама
            if (String.IsNullOrEmpty(name))
                name = "Unnamed_group_" + DateTime.UtcNow.Ticks.ToString();
            // провейряем корректность имени группы
            if (_groups.Contains(name))
            { 
                // Before this throw, an empty name has already been replaced by "Unnamed_group_"
                // plus the current UTC tick count, so only explicit names can clash here.
                OPC.Infrastructure.OpcDebug.debug(this, "AddGroup Exception");
                
                
                // Thrown as an ExternalException carrying the code, which CreateException passes
                // through unchanged when callers wrap it again.
                throw CreateException(MinoVel.OPCDA_.ResultIDs.E_DUPLICATENAME); }
            // If the Group constructor or the table insert throws, the error is only logged and
            // null is returned to the caller.
            Group group = null;

            // Создай группу
            try
            {
                // The handle is advanced before the constructor runs. For example, if _nextHandle
                // is 4, this group gets 5 even if its construction then fails.
                group = new Group(this, name, ++_nextHandle, dwLCID, timebias, state);
                _groups.Add(group.Name, group);
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, string.Format("Ошибка при создании группы {0}", e));
            }
          
            return group;
        }

        /// <summary>
        /// Изменяет имя группы.
        /// </summary>
        /// <param name="oldName">Старое имя группы.</param>
        /// <param name="newName">Новое имя группы.</param>
        /// <returns>Результат выполнения.</returns>
        public ResultIDs SetGroupName(string oldName, string newName)
        { Group grp = (Group)_groups[oldName];
              
            
            
            // Checks run in order. A missing old group or an empty new name gives E_INVALIDARG.
            // Renaming to the same name gives S_OK with no change. A name already in use gives
            // E_DUPLICATENAME.
            if (String.IsNullOrEmpty(newName) || grp == null)
                return ResultIDs.E_INVALIDARG;
            if (oldName == newName)
                return ResultIDs.S_OK;
            if (_groups.Contains(newName))
                return ResultIDs.E_DUPLICATENAME;
            

            // Only the table key moves from the old name to the new one. This method does not
            // change the Group object itself.
            _groups.Remove(oldName);
            _groups[newName] = grp;
                return ResultIDs.S_OK;
        }

        /// <summary>
        /// Фильтр для отладки
        /// </summary>
        /// <param name="input">ResultIDs</param>
        /// <returns>Возвращает строку с описанием ошибки</returns>
        internal static string GetErrorMessage(int input)
        {
            // Converts an HRESULT into English text. Values outside the ResultIDs enum become
            // E_FAIL first, and any code without its own case, defined or not, also falls to
            // "Unspecified error".
            ResultIDs resultID = ResultIDs.E_FAIL;
            if (Enum.IsDefined(typeof(ResultIDs), input)) resultID = (ResultIDs)input;
            switch (resultID)  // фильтр
            {
                case ResultIDs.E_FAIL:
                    return "Unspecified error";
                case ResultIDs.E_INVALIDARG:
                    return "The value of one or more parameters was not valid";
                case ResultIDs.E_OUTOFMEMORY:
                    return "Ran out of memory";
                case ResultIDs.E_NOINTERFACE:
                    return "No such interface supported";
                case ResultIDs.E_NOTIMPL:
                    return "Not implemented";
                case ResultIDs.E_INVALIDHANDLE:
                    return "The value of the handle is invalid";
                case ResultIDs.E_DUPLICATENAME:
                    return "Duplicate name not allowed";
                case ResultIDs.E_BADTYPE:
                    return "The server cannot convert the data between the requested data type and the canonical data type";
                case ResultIDs.E_PUBLIC:
                    return "The requested operation cannot be done on a public group";
                case ResultIDs.E_BADRIGHTS:
                    return "The Items AccessRights do not allow the operation";
                case ResultIDs.E_UNKNOWNITEMID:
                    return "The item ID is not defined in the server address space";
                case ResultIDs.E_INVALIDITEMID:
                    return "The item ID doesn't conform to the server's syntax.";
                case ResultIDs.E_UNKNOWNPATH:
                    return "The item's access path is not known to the server.";
                case ResultIDs.E_INVALIDFILTER:
                    return "The filter string is not valid";
                case ResultIDs.E_RANGE:
                    return "The value was out of range";
                case ResultIDs.E_INVALID_PID:
                    return "The property id is not valid for the item";
                case ResultIDs.E_NOTFOUND:
                    return "The server could not locate the requested object";
                case ResultIDs.S_UNSUPPORTEDRATE:
                    return "The server does not support the requested rate but will use the closest available rate";
                case ResultIDs.S_CLAMP:
                    return "The value written was accepted but the output was clamped";
                case ResultIDs.S_DATAQUEUEOVERFLOW:
                    return "Not every detected change has been returned since the server's buffer reached its limit and had to purge out the oldest data";
                case ResultIDs.E_NOBUFFERING:
                    return "";
                case ResultIDs.E_NOTSUPPORTED:
                    return "The server does not support writing to the quality and/or timestamp";
                default:
                    return "Unspecified error";
            }
        }

        /// <summary>
        /// Внутренняя обработка ошибок
        /// </summary>
        /// <param name="e">Исключение</param>
        /// <returns>Возвращает исключение внешнего вызова или обновленное</returns>
        public static Exception CreateException(Exception e)
        {
            // ExternalExceptions pass through unchanged, so HRESULTs thrown directly in this class
            // reach the COM caller intact. A ResultIDException keeps its Result code. Anything
            // else becomes E_FAIL.
            if (typeof(ExternalException).IsInstanceOfType(e)) return e;
            if (typeof(ResultIDException).IsInstanceOfType(e))
            {
                return new ExternalException(e.Message, (int)((ResultIDException)e).Result);
            }
            else return new ExternalException(e.Message, (int)ResultIDs.E_FAIL);
        }

        /// <summary>
        /// The message is the code as eight hex digits, with negative HRESULTs shown in two's
        /// complement, and the HResult is the code itself.
        /// </summary>
        public static Exception CreateException(ResultIDs code)
        {
            return new ExternalException((string.Format("0x{0:X8}",(int) code)), (int)code);
        }
        #endregion
        #region Private Methods
        // Lcid <-> Locale
        internal static string GetLocale(int input)
        {
            try
            {
                // The system and user default LCIDs and 0 all map to the invariant culture. Any
                // other LCID must name a real culture, or the catch turns the failure into an
                // invalid-argument ExternalException.
                if ((input == 0x800) || (input == 0x400) || (input == 0))
                {
                    return System.Globalization.CultureInfo.InvariantCulture.Name;
                }
                return new System.Globalization.CultureInfo(input).Name;
            }
            catch (Exception)
            {
                throw new ExternalException("Invalid LCID", -2147024809);
            }
        }
        /// <summary>
        /// Выбор лучшей локали
        /// </summary>
        public static string FindBestLocale(string requestedLocale, string[] supportedLocales)
        {
            try
            {
                // Returns an exact match if there is one. Otherwise it accepts a supported locale
                // that is the requested culture's parent, so "ru-RU" resolves to "ru". Failing
                // that, it falls back to the first supported entry.
                foreach (string locale in supportedLocales)
                {
                    if (locale == requestedLocale)
                        return requestedLocale;
                }
                // An unknown requested name makes this constructor throw, and the outer catch then
                // returns the same first-entry fallback. A null list throws in the first loop and
                // takes the same catch, which gives an empty string.
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(requestedLocale);
                foreach (string locale in supportedLocales)
                {
                    try
                    {
                        // A supported entry that is not a valid culture name is skipped by the
                        // empty catch instead of ending the search.
                        System.Globalization.CultureInfo culture2 = new System.Globalization.CultureInfo(locale);
                        if (culture.Parent.Name == culture2.Name)
                        {
                            return culture2.Name;
                        }
                    }
                    catch (Exception) { }
                }
                return (supportedLocales != null && supportedLocales.Length > 0) ? supportedLocales[0] : "";
            }
            catch (Exception) { return (supportedLocales != null && supportedLocales.Length > 0) ? supportedLocales[0] : ""; }
        }

        internal static int GetLCIDByName(string input)
        {
            // Null or empty names give 0. An unrecognised name falls back to the current culture's
            // LCID instead of failing.
            if (input == null || input == "") return 0;

            System.Globalization.CultureInfo cultureInfo = null;
            try
            {
                cultureInfo = new System.Globalization.CultureInfo(input);
            }
            catch (Exception)
            {

                cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            }
            return cultureInfo.LCID;
        }
        #endregion

        #region IOPCCommon Members
        public void SetLocaleID(int dwLcid)
        {
            try {
                // Invariant, neutral and unrelated cultures all resolve to "ru" through the
                // fallback. For example, 0x800 gives the invariant culture, which matches no
                // entry, so "ru" is chosen.
                _locale = FindBestLocale(GetLocale(dwLcid), _supportedLocales);
                _culture = new System.Globalization.CultureInfo(_locale != null ? _locale: "en-US");
                // A neutral culture such as "ru" is replaced by the first specific culture, in
                // GetCultures order, whose parent it is. The loop keeps the neutral culture if
                // none is found.
                if (_culture.IsNeutralCulture) { 
                foreach (System.Globalization.CultureInfo ci in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures))
                {
                    if (ci.Parent != null && ci.Parent.Name == _culture.Name)
                    {
                        _culture = ci;
                        break;
                    }
                }
                }
                // Stored only after the culture was resolved, so an invalid LCID leaves the
                // previous value in place. The raw client value is kept, not the resolved
                // culture's LCID.
                _lcid = dwLcid;
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCCommon.SetLocaleID(" + dwLcid + ") error:" + e.Message);
                throw CreateException(e);
            }
        }

        public void GetLocaleID(out int pdwLcid)
        { 
            try {
                // Returns the value last accepted by SetLocaleID, or 0x800 if SetLocaleID has not
                // been called.
                pdwLcid = _lcid;
            }
            catch (Exception e)
            { OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCCommon.GetLocaleID(out) error:" + e.Message);
                throw CreateException(e); }
        }

        public void QueryAvailableLocaleIDs(out int pdwCount, out int[] pdwLcid)
        {
            pdwCount = 0;
            pdwLcid = null;
            try
            {
                // Produces one LCID per supported locale, converted by GetLCIDByName, so the
                // client receives a count of one here.
                string[] supportedLocales = _supportedLocales;
                if (supportedLocales != null && supportedLocales.Length > 0)
                {
                    pdwLcid = new int[supportedLocales.Length];
                    pdwCount = supportedLocales.Length;
                    for (int i = 0; i < supportedLocales.Length; i++)
                        pdwLcid[i] = GetLCIDByName(supportedLocales[i]);
                }
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCCommon.QueryAvailableLocaleIDs(out, out) error:" + e.Message);
                throw CreateException(e);
            }
        }

        /// <summary>
        /// This is the IOPCCommon version. It shares GetErrorMessage with the IOPCServer overload
        /// below, so both give the same English text.
        /// </summary>
        void IOPCCommon.GetErrorString(int dwError, out string ppString)
        {
            try
            { ppString = GetErrorMessage(dwError); }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCCommon.GetErrorString(" + dwError.ToString() + ", out) error:" + e.Message);
                throw CreateException(e);
            }
        }
        #endregion
        #region API IOPCServer Members
        public void SetClientName(string szName)
        {
           // Stored only. Nothing else in this class reads the name.
           clientName = szName;
        }
        
        public void GetGroupByName(string szName, ref Guid riid, out object ppUnk)
        {
            try
            {
                // Scans the groups comparing each Group's Name rather than the table key, and
                // returns the Group object itself for any riid.
                foreach (Group grp in _groups.Values)
                {
                    if (grp.Name == szName)
                    {
                        ppUnk = grp;
                        return;
                    }
                }
                // Not finding the group throws an invalid-argument ExternalException, which the
                // catch logs and CreateException passes through unchanged.
                throw new ExternalException("E_INVALIDARG", -2147024809);

            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCServer.GetGroupByName(" + szName + ", ref " + riid.ToString() + ", out) error:" + e.Message);
                throw CreateException(e);
            }
        }
        /// <param name="dwError">Номер ошибки</param>
        /// <param name="dwLocale">Не используется</param>
        /// <param name="ppString">Возвращает строку с описанием ошибки</param>
        public void GetErrorString(int dwError, int dwLocale, out string ppString)
        {
            try
            { ppString = GetErrorMessage(dwError); }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCServer.GetErrorString(" + dwError.ToString() + ", " + dwLocale.ToString() + ", out) error:" + e.Message);
                throw CreateException(e);
            }
        }

        public void RemoveGroup(int hServerGroup, bool bForce)
        {
            try
            {
                foreach (Group grp in _groups.Values)
                {
                    if (grp.ServerHandle == hServerGroup)
                    {
                        // The group is marked removed, and its items' subscriptions released,
                        // before it leaves the table. The method returns right after removing
                        // it, so the enumeration over _groups.Values is never resumed after the
                        // table changes.
                        grp.SetRemoved();
                        Proxy.Unsubscribe(grp.PropertyIds());
                        _groups.Remove(grp.Name);
                        return;
                    }
                }
                // Reached only when no group has the given server handle. bForce does not change
                // the lookup.
                throw new ExternalException("E_FAIL", -2147467259);
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCServer.RemoveGroup(" + hServerGroup.ToString() + ", " + bForce.ToString() + ") error:" + e.Message);
                throw CreateException(e);
            }
        }


        /// <summary>
        /// Public scopes get enumerators built from null. All other scopes get either an
        /// IEnumUnknown over the whole group table or an IEnumString of the group names in table
        /// order. Any other riid is rejected with an E_NOINTERFACE-labelled ExternalException, and
        /// success returns 0.
        /// </summary>
        public int CreateGroupEnumerator(int dwScope, ref Guid riid, out object ppUnk)
        {
            ppUnk = null;
            lock (locker)
            {
                try
                {
                    switch (dwScope)
                    {
                        case (int)OPCENUMSCOPE.OPC_ENUM_PUBLIC_CONNECTIONS:
                        case (int)OPCENUMSCOPE.OPC_ENUM_PUBLIC:
                            if (riid == typeof(IEnumString).GUID)
                            {
                                ppUnk = new EnumString(null);
                                return 0;
                            }
                            else if (riid == typeof(IEnumUnknown).GUID)
                            {
                                ppUnk = new EnumUnknown(null);
                                return 0;
                            }
                            throw new ExternalException("E_NOINTERFACE", -2147467262);
                        default:
                            if (riid == typeof(IEnumUnknown).GUID)
                            {
                                ppUnk = new EnumUnknown(_groups);
                                return 0;
                            }
                            else if (riid == typeof(IEnumString).GUID)
                            {
                                // Copies the names while the lock is held, so the returned
                                // enumerator does not depend on later changes to the table.
                                List<string> items = new List<string>(_groups.Count);
                                foreach (Group grp in _groups.Values)
                                {
                                    items.Add(grp.Name);
                                }
                                ppUnk = new EnumString(items);
                                return 0;
                            }
                            throw new ExternalException("E_NOINTERFACE", -2147467262);
                    }

                }
                catch (Exception e)
                {
                    OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCServer.CreateGroupEnumerator(" + dwScope.ToString() + ", ref " + riid.ToString() + ", out) error: " + e.Message);
                    throw CreateException(e);
                }
            }
        }

        /// <summary>
        /// Builds a SERVERSTATUS and copies it into memory from CoTaskMemAlloc. The COM caller owns
        /// that buffer and must free it. Errors are logged and not rethrown.
        /// </summary>
        public void GetStatus(out IntPtr ppServerStatus)
        {
            ppServerStatus = IntPtr.Zero;
            try
            {   
                
                
                SERVERSTATUS status = new SERVERSTATUS();
                status.szVendorInfo = _szVendorInfo;
                // The version parts are narrowed to short because the status structure holds
                // 16-bit version fields.
                status.wBuildNumber = (short)_wBuildNumber;
                status.wMajorVersion = (short)_wMajorVersion;
                status.wMinorVersion = (short)_wMinorVersion;
                status.eServerState = _currentState;
                // Bandwidth is reported as the fixed value 100.
                status.dwBandWidth = 100;
                status.ftStartTime = OPCConverter.ToFT(_srvStarted);
                // Counts this instance's groups only, not groups of other server instances that
                // share the Cache.
                status.dwGroupCount = _groups.Count;
                if (LastClientUpdate != DateTime.MinValue)
                { // read must be last!
                    status.ftLastUpdateTime = OPCConverter.ToFT(LastClientUpdate);
                }

                status.ftCurrentTime = OPCConverter.ToFT(DateTime.Now);


                // The buffer size is the marshalled size of the structure. StructureToPtr is
                // called with false because the new block holds no earlier data to release.
                ppServerStatus = Marshal.AllocCoTaskMem(Marshal.SizeOf(status.GetType()));
                if (ppServerStatus == IntPtr.Zero) throw new OutOfMemoryException();
                Marshal.StructureToPtr(status, ppServerStatus, false);
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCServer.GetStatus(out) finished.");
                
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, string.Format("Какая-то ошибка {0}", e));
            }
        }



        /// <summary>
        /// Implements IOPCServer.AddGroup by building a GroupState from the COM arguments and
        /// delegating to the name-based AddGroup. It returns the server handle, the revised rate
        /// and the Group itself.
        /// </summary>
        public void AddGroup(string szName, bool bActive, int dwRequestedUpdateRate, int hClientGroup, int[] pTimeBias, float[] pPercentDeadband, int dwLCID,
          out int phServerGroup, out int pRevisedUpdateRate, ref Guid riid, out object ppUnk)
        {
            phServerGroup = 0;
            pRevisedUpdateRate = 0;
            ppUnk = 0;
            try
            {
                // An empty name skips this check because the inner AddGroup generates a unique
                // name for it.
                if (!String.IsNullOrEmpty(szName) && _groups.Contains(szName))
                    throw new ExternalException("E_DUPLICATENAME", -1073479668);
                GroupState state = new GroupState();
                state.ClientHandle = hClientGroup;
                state.Active = bActive;
                state.Deadband = 0.0f;
                state.KeepAlive = 0;
                // As in Group.SetState, the requested rate is raised to at least
                // Group.MinUpdateRate, so 0 becomes 100 and 1000 stays 1000; the caller receives
                // this value in pRevisedUpdateRate.
                state.UpdateRate = Math.Max(Group.MinUpdateRate, dwRequestedUpdateRate);
                if (pPercentDeadband != null)
                {
                    // Only the first element of the optional deadband array is used.
                    state.Deadband = pPercentDeadband[0];
                }

                // Set Timezone in minutes defaults
                DateTime now = DateTime.Now;
                // The default bias is the local UTC offset in minutes, plus the year's
                // daylight-saving delta when now falls in daylight time. For example, a UTC+3 zone
                // outside daylight time gives 180.
                int timeZone = (int)TimeZone.CurrentTimeZone.GetUtcOffset(now).TotalMinutes;
                if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(now))
                {
                    timeZone += (int)TimeZone.CurrentTimeZone.GetDaylightChanges(now.Year).Delta.TotalMinutes;
                }
                // A client-supplied bias, first element only, replaces the computed default
                // completely.
                if (pTimeBias != null)
                {
                    timeZone = pTimeBias[0];
                }

                // dwLCID is passed to the group unchanged, and the server's own locale is not
                // consulted.
                Group group = AddGroup(szName, dwLCID, timeZone, state);
                phServerGroup = group.ServerHandle;
                pRevisedUpdateRate = state.UpdateRate;
                ppUnk = group;
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCServer.AddGroup(" + szName + ", " + bActive.ToString() + ", " + dwRequestedUpdateRate.ToString() + ", " +
               hClientGroup.ToString() + ", " + (pTimeBias != null ? pTimeBias.ToString() : null) + ", " + (pPercentDeadband != null ? pPercentDeadband.ToString() : null) + ", " + dwLCID.ToString() + ", out, out, ref " + riid.ToString() + ", out) error:" + e.Message);
                throw CreateException(e);
            }
        }

        #endregion

        #region IOPCBrowseServerAddressSpace

        /// <summary>
        /// Resolves a leaf name relative to the current browse position. With an empty szItemDataID
        /// it returns the current branch's name, or an empty string at the root.
        /// </summary>
        public void GetItemID(string szItemDataID, out string szItemID)
        {
            szItemID = String.Empty;
            try
            {
                string root = null;
                if (_browseStack.Count != 0)
                {
                    ItemIdentifier ident = _browseStack.Peek();
                    root = ident.ItemPath;
                    if (  String.IsNullOrEmpty(szItemDataID) )
                        szItemID = ident.ItemName;
                }
                if (String.IsNullOrEmpty(szItemDataID)) return;
                // At the root, root stays null, so the Cache resolves the name from the top of the
                // address space.
                BrowseElement elem = Cache.GetItemID(root, szItemDataID);
                // A name the Cache cannot resolve throws E_INVALIDARG, which reaches the client
                // unchanged.
                if (elem != null)
                    szItemID = elem.BrowsePath;
                else
                    throw CreateException(MinoVel.OPCDA_.ResultIDs.E_INVALIDARG);
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCBrowseServerAddressSpace.GetItemID(" + szItemDataID + ", out) error:" + e.Message);
                throw CreateException(e);
            }
        }

        /// <summary>
        /// Always logs and throws an ExternalException with the HRESULT given here.
        /// </summary>
        public ResultIDs BrowseAccessPaths(string szItemID, out IEnumString ppIEnumString)
        {
            OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCBrowseServerAddressSpace.BrowseAccessPaths(" + szItemID + ", out) started & error ResultIDs.E_NOTIMPL.");
            throw new ExternalException("BrowseAccessPaths", -2147467263);

        }

        /// <summary>
        /// Always reports a hierarchical namespace, which matches the stack-based browse position
        /// used by the other browse methods.
        /// </summary>
        public void QueryOrganization(out OPCNAMESPACETYPE pNameSpaceType)
        {
            pNameSpaceType = OPCNAMESPACETYPE.OPC_NS_HIERARCHIAL;
        }


        /// <summary>
        /// Moves the browse position kept in _browseStack. Failures are returned as result codes,
        /// not thrown.
        /// </summary>
        public ResultIDs ChangeBrowsePosition(OPCBROWSEDIRECTION dwBrowseDirection, string szString)
        {
            try
            {
                switch (dwBrowseDirection)
                {
                    case OPCBROWSEDIRECTION.OPC_BROWSE_TO:
                        // BROWSE_TO with an empty string resets to the root.
                        if (string.IsNullOrEmpty(szString))
                        {
                            _browseStack.Clear();
                        }
                        else
                        {
                            BrowseElement elem;
                            try
                            {
                                // BROWSE_TO searches from the top of the address space, ignoring
                                // the current position. A lookup that throws maps to E_INVALIDARG,
                                // and a missing element maps to E_FAIL.
                                Cache.FindChild(null, szString, out elem);
                            }
                            catch (Exception)
                            {
                                return ResultIDs.E_INVALIDARG;
                            }
                            if (elem == null)
                            {
                                return ResultIDs.E_FAIL;
                            }
                            // A successful BROWSE_TO replaces the whole stack with the one target
                            // branch, so BROWSE_UP afterwards returns to the root and not to the
                            // previous path.
                            _browseStack.Clear();
                            _browseStack.Push(new ItemIdentifier( elem.BrowsePath ,elem.Name));
                        }
                        break;
                    // BROWSE_DOWN searches only among children of the current branch, or of the
                    // root when the stack is empty. For example, TO "A" then DOWN "B" leaves a
                    // stack of depth 2.
                    case OPCBROWSEDIRECTION.OPC_BROWSE_DOWN:
                        if (String.IsNullOrEmpty( szString))
                        {
                            return ResultIDs.E_INVALIDARG;
                        }
                        ItemIdentifier ident = null;
                        if (_browseStack.Count > 0)
                        {
                            ident = _browseStack.Peek();
                        }
                        BrowseElement browse;
                        string  root = ident == null ? string.Empty : ident.ItemPath;
                        Cache.FindChild(root, szString, out browse);
                        if (browse == null)
                        {
                            return ResultIDs.E_INVALIDARG;
                        }

                        _browseStack.Push(new ItemIdentifier(browse.BrowsePath,browse.Name));
                        break;
                    // BROWSE_UP pops one level and returns E_FAIL when already at the root.
                    // Directions not listed here fall through and return S_OK with no change.
                    case OPCBROWSEDIRECTION.OPC_BROWSE_UP:

                        if (_browseStack.Count == 0)
                            return ResultIDs.E_FAIL;
                        _browseStack.Pop();
                        break;
                }
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCBrowseServerAddressSpace.ChangeBrowsePosition(" + dwBrowseDirection.ToString() + ", " + szString + ") error:" + e.Message);
                // Unexpected errors are logged and reported as E_FAIL rather than thrown.
                return ResultIDs.E_FAIL;
            }
            return ResultIDs.S_OK;

        }

        /// <summary>
        /// Lists the names under the current browse position through Cache.Browse, applying the
        /// client's type, name, data-type and access filters there.
        /// </summary>
        public ResultIDs BrowseOPCItemIDs(OPCBROWSETYPE_ dwBrowseFilterType, string szFilterCriteria, short vtDataTypeFilter, OPCACCESSRIGHTS dwAccessRightsFilter, out IEnumString ppIEnumString)
        {
            try
            {
                ItemIdentifier ident = null;
                if (_browseStack.Count > 0)
                {
                    ident = _browseStack.Peek();
                }
                List<string> names;
                var root = ident == null ? string.Empty : ident.ItemPath;
                Cache.Browse(root, dwBrowseFilterType, szFilterCriteria, vtDataTypeFilter, dwAccessRightsFilter, out names);
                // Sorted with the default string comparer before being handed to the enumerator.
                names.Sort();
                ppIEnumString = new EnumString(names);
                // An empty result still returns an enumerator, but with S_FALSE instead of S_OK.
                return names.Count > 0 ? ResultIDs.S_OK : ResultIDs.S_FALSE;
            }
            catch (Exception e)
            {
                OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCBrowseServerAddressSpace.BrowseOPCItemIDs(" + dwBrowseFilterType.ToString() + ", " + szFilterCriteria + ", " +
                  vtDataTypeFilter.ToString() + ", " + dwAccessRightsFilter.ToString() + ", out) error:" + e.Message);
                // On error the client gets a null enumerator and E_FAIL.
                ppIEnumString = null;
                return ResultIDs.E_FAIL;
            }
        }

        #endregion
        #region IOPCItemProperties Members

        /// <summary>
        /// The three IOPCItemProperties methods all log their arguments and throw an
        /// ExternalException with the HRESULT given here.
        /// </summary>
        public ResultIDs LookupItemIDs(string szItemID, int dwCount, int[] pdwPropertyIDs, out IntPtr ppszNewItemIDs, out IntPtr ppErrors)
        {
            OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCItemProperties.LookupItemIDs(" + szItemID + ", " + dwCount.ToString() + ", " + pdwPropertyIDs + ", out, out) started & error NotImplemented.");
            throw new ExternalException("LookupItemIDs", -2147467263);
        }

        public void QueryAvailableProperties(string szItemID, out int pdwCount, out IntPtr ppPropertyIDs, out IntPtr ppDescriptions, out IntPtr ppvtDataTypes)
        {
            OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCItemProperties.QueryAvailableProperties(" + szItemID + ", out, out, out, out) started & error NotImplemented.");
            throw new ExternalException("QueryAvailableProperties", -2147467263);
        }

        public ResultIDs GetItemProperties(string szItemID, int dwCount, int[] pdwPropertyIDs, out IntPtr ppvData, out IntPtr ppErrors)
        {
            OPC.Infrastructure.OpcDebug.debug(this, "OPC Server: IOPCItemProperties.GetItemProperties(" + szItemID + ", " + dwCount.ToString() + ", " + pdwPropertyIDs + ", out, out) started & error NotImplemented.");
            throw new ExternalException("GetItemProperties", -2147467263);
        }

        #endregion

        public OPC.Instancing Instancing { get { return OPC.Instancing.ciInternal; } }

        /// <summary>
        /// Stamps the time that GetStatus reports as the last update.
        /// </summary>
        internal void ClientUpdated()
        {
            LastClientUpdate = DateTime.Now;
        }

        /// <summary>
        /// Groups are neither removed from the table nor marked removed here. Only their items'
        /// subscriptions are released through the shared Proxy.
        /// </summary>
        public void Dispose()
        {
            OPC.Infrastructure.OpcDebug.debug(this, "OPCServer disposing.");
            // Unsubscribes only the items of this instance's groups. The proxy counts subscribers
            // per item, so items other server instances still use stay subscribed.
            Proxy.Unsubscribe(_groups.Values.Cast<Group>().SelectMany(g => g.PropertyIds()).ToList());
        }
    }

}

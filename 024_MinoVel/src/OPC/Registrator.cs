namespace MinoVel.OPC
{
    using log4net;

    using Microsoft.Win32;

    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;

    public static partial class Registrator
    {
        public static readonly Guid CATID_OPCDAServer10 = new Guid("{63D5F430-CFE4-11d1-B2C8-0060083BA1FB}");

        public static readonly Guid CATID_OPCDAServer20 = new Guid("{63D5F432-CFE4-11d1-B2C8-0060083BA1FB}");

        public static readonly Guid CATID_OPCDAServer30 = new Guid("{CC603642-66D7-48f1-B69A-B625E73652D7}");

        public static readonly Guid CATID_XMLDAServer10 = new Guid("{3098EDA4-A006-48b2-A27F-247453959408}");

        private static ILog _logger = LogManager.GetLogger("Registrator");

        public const UInt32 CLSCTX_INPROC_SERVER = 0x00000001;

        public const UInt32 CLSCTX_INPROC_HANDLER = 0x00000002;

        public const UInt32 CLSCTX_LOCAL_SERVER = 0x00000004;

        public const UInt32 CLSCTX_INPROC_SERVER16 = 0x00000008;

        public const UInt32 CLSCTX_REMOTE_SERVER = 0x00000010;

        public const UInt32 CLSCTX_INPROC_HANDLER16 = 0x00000020;

        public const UInt32 CLSCTX_INPROC_SERVERX86 = 0x00000040;

        public const UInt32 CLSCTX_INPROC_HANDLERX86 = 0x00000080;

        public static readonly Guid CLSID_StdComponentCategoryMgr = new Guid("{0002E005-0000-0000-C000-000000000046}");

        public const UInt32 REG_OPTION_NON_VOLATILE = 0x00000000;

        public const UInt32 REG_OPTION_VOLATILE = 0x00000001;

        public const UInt32 HKEY_CLASSES_ROOT = (0x80000000);

        public const UInt32 HKEY_CURRENT_USER = (0x80000001);

        public const UInt32 HKEY_LOCAL_MACHINE = (0x80000002);

        public const UInt32 HKEY_USERS = (0x80000003);

        public const UInt32 HKEY_PERFORMANCE_DATA = (0x80000004);

        public const UInt32 HKEY_CURRENT_CONFIG = (0x80000005);

        public const UInt32 HKEY_DYN_DATA = (0x80000006);

        //
        // Constants for generic access rights.
        //

        //
        // The SYNCHRONIZE access right is not
        // exactly a standard access right, but
        // it is used with a standard access right (like mutex handles)
        //

        public const UInt32 SYNCHRONIZE = 0x00100000;

        public const UInt32 _DELETE = 0x00010000;

        public const UInt32 READ_CONTROL = 0x00020000;

        public const UInt32 WRITE_DAC = 0x00040000;

        public const UInt32 WRITE_OWNER = 0x00080000;

        public const UInt32 STANDARD_RIGHTS_READ = READ_CONTROL;

        public const UInt32 STANDARD_RIGHTS_WRITE = READ_CONTROL;

        public const UInt32 STANDARD_RIGHTS_EXECUTE = READ_CONTROL;

        public const UInt32 STANDARD_RIGHTS_ALL = 0x001F0000;

        public const UInt32 SPECIFIC_RIGHTS_ALL = 0x0000FFFF;

        //
        // AccessSystemAcl access type
        //

        public const UInt32 ACCESS_SYSTEM_SECURITY = 0x01000000;

        //
        // MaximumAllowed access type
        //

        public const UInt32 MAXIMUM_ALLOWED = 0x02000000;

        //
        //  These are the generic rights.
        //

        public const UInt32 GENERIC_READ = 0x80000000;

        public const UInt32 GENERIC_WRITE = 0x40000000;

        public const UInt32 GENERIC_EXECUTE = 0x20000000;

        public const UInt32 GENERIC_ALL = 0x10000000;

        /*
         * Note _QUERY_VALUE is required to enumerate all the values.
         * Without _CREATE_SUB_KEY things don't work properly.
         * When a RegEnum is performed, the data returned is the
         * same as the data that would be returned if everything
         * in the Key_Read access specification were used.
         */
        public const UInt32 KEY_QUERY_VALUE = 0x0001;

        public const UInt32 KEY_SET_VALUE = 0x000002;

        public const UInt32 KEY_CREATE_SUB_KEY = 0x000004;

        public const UInt32 KEY_ENUMERATE_SUB_KEYS = 0x000008;

        public const UInt32 KEY_NOTIFY = 0x000010;

        public const UInt32 KEY_CREATE_LINK = 0x000020;

        public const UInt32 KEY_READ = (STANDARD_RIGHTS_READ |
                                  KEY_QUERY_VALUE |
                                  KEY_ENUMERATE_SUB_KEYS |
                                  KEY_NOTIFY)
                                  &
                                  (~SYNCHRONIZE);

        public const UInt32 KEY_WRITE = (STANDARD_RIGHTS_WRITE |
                                   KEY_SET_VALUE |
                                   KEY_CREATE_SUB_KEY)
                                   &
                                   (~SYNCHRONIZE);

        [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Auto)]
        public static extern UInt32 GetShortPathName(
           [MarshalAs(UnmanagedType.LPTStr)]
         string lpszLongPath,
           [MarshalAs(UnmanagedType.LPTStr)]
         StringBuilder lpszShortPath,
          uint cchBuffer);

        private static string GetShortPath(string longPath)
        {
            StringBuilder shortNameF = new StringBuilder(255);
            GetShortPathName(longPath, shortNameF, 255);
            return shortNameF.ToString();
        }

#if Unix
#else
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern UInt32 RegCreateKeyEx(
           UInt32 hKey,
           String lpSubKey,
           UInt32 Reserved,
           String lpClass,
           UInt32 dwOptions,
           UInt32 samDesired,
           IntPtr lpSecurityAttributes,
           out UInt32 phkResult,
           ref UInt32 lpdwDisposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern UInt32 RegDeleteKey(
           UInt32 hKey,
           String lpSubKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern UInt32 RegCloseKey(
           UInt32 hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 RegCreateKeyEx(
           IntPtr hKey,
           String lpSubKey,
           UInt32 Reserved,
           String lpClass,
           UInt32 dwOptions,
           UInt32 samDesired,
           IntPtr lpSecurityAttributes,
           out IntPtr phkResult,
           ref UInt32 lpdwDisposition);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 RegCloseKey(
           IntPtr hKey);

        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, BestFitMapping = false, SetLastError = true,
            CallingConvention = CallingConvention.Winapi)]
        private static extern uint RegSetValueEx(IntPtr hKey,
             [MarshalAs(UnmanagedType.LPStr)] string lpValueName, Int32 Reserved,
                                         RegistryValueKind dwType, [MarshalAs(UnmanagedType.LPStr)] string lpData,
                                         Int32 cbData);

        [DllImport("ole32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern uint CoCreateInstance(
                [In, MarshalAs(UnmanagedType.LPStruct)] Guid rclsid,
                IntPtr pUnkOuter,
                uint dwClsContext,
                [In, MarshalAs(UnmanagedType.LPStruct)] Guid riid,
                [MarshalAs(UnmanagedType.IUnknown)] out object rReturnedComObject);
#endif

        public static void UpdateRegistry(bool register, Type T)
        {
            try
            {
                _logger.InfoFormat($"Старт {(register ? "регистрации" : "удаления")} библиотеки");

                // Take the info from the OPC Server Class attributes
                // Vendor on server class will be used as vendor on OPC register
                string progid = T.GetAttrib<ProgIdAttribute>().Value;

                string vendor = T.GetAttrib<VendorAttribute>().Vendor;
                Guid g = new Guid(T.GetAttrib<GuidAttribute>().Value);
                string clsid = g.ToString("B");
                string desc = T.GetAttrib<System.ComponentModel.DescriptionAttribute>().Description;
                _logger.InfoFormat("UpdateRegistry ({0}), ProgID={1}, vendor={2}, clsid={3}, desc={4}", register, progid, vendor, clsid, desc);
                if (!register)
                {
                    DeleteRegKey(progid + "\\OPC\\Vendor");
                    DeleteRegKey(progid + "\\OPC");
                    DeleteRegKey("CLSID\\" + clsid);
                    DeleteRegKey("AppID\\" + clsid);
                    DeleteRegKey("AppID\\" + Path.GetFileName(Assembly.GetExecutingAssembly().Location));

                    UnRegisterCLSIDInCategory(g, CATID_OPCDAServer10);
                    UnRegisterCLSIDInCategory(g, CATID_OPCDAServer20);
                }

                if (register)
                {
                    CreateRegKey(progid + "\\OPC\\Vendor", "", vendor);

                    // AppID
                    CreateRegKey("CLSID\\" + clsid, "AppID", clsid);

                    CreateRegKey("AppID\\" + clsid, "", progid + "  " + desc);
                    CreateRegKey("AppID\\" + clsid, "RunAs", @"Interactive User");
                    CreateRegKey("AppID\\" + Path.GetFileName(Assembly.GetExecutingAssembly().Location), "AppID", clsid);

                    CreateComponentCategory(CATID_OPCDAServer20, "OPC Data Access Servers Version 2.0");
                    RegisterCLSIDInCategory(g, CATID_OPCDAServer20);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка при регистрации/удалении библиотеки", e);
            }
        }

        private static UInt32 UnRegisterCLSIDInCategory(Guid clsid, Guid catid)
        {
            UInt32 hr;
            ICatRegister crt;
            Guid[] g = new Guid[2];

            object pCR;

            hr = CoCreateInstance(
                    CLSID_StdComponentCategoryMgr,
                    IntPtr.Zero,
                    CLSCTX_INPROC_SERVER,
                    new Guid(typeof(ICatRegister).GetAttrib<GuidAttribute>().Value),
                    out pCR);

            try
            {
                OleCheck(hr);
                crt = pCR as ICatRegister;

                g[0] = catid;
                crt.UnRegisterClassImplCategories(ref clsid, 1, g);
            }
            catch
            {
            }
            return hr;



        }

        private static void DeleteRegKey(String Key)
        {
            UInt32 x;

            x = RegDeleteKey(HKEY_CLASSES_ROOT, Key);
        }

        private static void CreateRegKey(String key, String valueName, String value)
        {
            IntPtr hkey;
            UInt32 disposition = 0;
            UInt32 status;

            _logger.Info("CreaterRegKey: " + key + "\\" + valueName + "=" + value);
            status = RegCreateKeyEx(new IntPtr(unchecked((int)HKEY_CLASSES_ROOT)), key, 0, "", REG_OPTION_NON_VOLATILE,
                  KEY_READ | KEY_WRITE, IntPtr.Zero, out hkey, ref disposition);
            _logger.InfoFormat("Status={0}", status);
            if (status == 0)
            {
                _logger.InfoFormat("Setting value {0} to {1}", valueName, value);
                status = RegSetValueEx(hkey, valueName, 0, RegistryValueKind.String, value, value.Length + 1);
                _logger.InfoFormat("Status={0}", status);
                RegCloseKey(hkey);
            }
            if (status != 0)
            {
                throw new EOleRegistrationError("Error creating system registry entry");
            }
        }

        public class OleError : Exception
        {
            public readonly UInt32 Result;

            public OleError(UInt32 Result)
            {
                this.Result = Result;
            }

            public OleError(string p)
                : base(p)
            {

            }
        }

        public class EOleRegistrationError : OleError
        {
            public EOleRegistrationError(string p) : base(p) { }
        }

        private static void OleCheck(UInt32 result)
        {
            if (!Succeeded(result))
            {
                throw new OleError(result);
            }
        }

        private static bool Succeeded(UInt32 result)
        {
            return (result & 0x80000000) == 0;
        }

        private static UInt32 RegisterCLSIDInCategory(Guid clsid, Guid catid)
        {
            ICatRegister crt;
            Guid[] g = new Guid[2];
            UInt32 hr;

            object pCR;
            hr = CoCreateInstance(
                 CLSID_StdComponentCategoryMgr,
                 IntPtr.Zero,
                 CLSCTX_INPROC_SERVER,
                 new Guid(typeof(ICatRegister).GetAttrib<GuidAttribute>().Value),
                 out pCR);
            try
            {
                crt = pCR as ICatRegister;

                g[0] = catid;
                crt.RegisterClassImplCategories(ref clsid, 1, g);
            }
            catch (Exception)
            {
            }

            return hr;



        }
    }
}

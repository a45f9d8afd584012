namespace MinoVel.OPC
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Диспетчер категорий компонентов COM (comcat): регистрация категорий и классов в них.
    /// Порядок методов - порядок таблицы интерфейса.
    /// </summary>
    [ComImport]
    [Guid("0002E012-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICatRegister
    {
        void RegisterCategories(int cCategories, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] CATEGORYINFO[] rgCategoryInfo);

        void UnRegisterCategories(int cCategories, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] Guid[] rgcatid);

        void RegisterClassImplCategories(ref Guid rclsid, int cCategories, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Guid[] rgcatid);

        void UnRegisterClassImplCategories(ref Guid rclsid, int cCategories, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Guid[] rgcatid);
    }

    public static partial class Registrator
    {
        /// <summary>
        /// Регистрирует категорию компонентов с описанием (английский язык).
        /// </summary>
        private static unsafe UInt32 CreateComponentCategory(Guid catid, string description)
        {
            object pCR;
            var hr = CoCreateInstance(
                CLSID_StdComponentCategoryMgr,
                IntPtr.Zero,
                CLSCTX_INPROC_SERVER,
                new Guid(typeof(ICatRegister).GetAttrib<GuidAttribute>().Value),
                out pCR);
            OleCheck(hr);

            var info = new CATEGORYINFO { catid = catid, lcid = 0x0409 };
            var length = Math.Min(description.Length, 127);
            for (var i = 0; i < length; i++)
                info.szDescription[i] = description[i];
            ((ICatRegister)pCR).RegisterCategories(1, new[] { info });
            return hr;
        }
    }
}

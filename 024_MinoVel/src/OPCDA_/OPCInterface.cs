using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace MinoVel.OPCDA_
{
    #region IOPCSyncIO
    /// <summary>
    /// The GUID must match the server's interface identifier exactly, or the cast to this interface
    /// fails.
    /// </summary>
    [ComImport]
    [Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IOPCSyncIO
    {
        /// <summary>
        ///     Reads the value, quality, and timestamp information for the specified items in either cache or device
        /// </summary>
        /// <param name="dwSource">[in] Source (OPC_DS_CACHE / OPC_DS_DEVICE) of the data</param>
        /// <param name="dwCount">[in] Number of items to be read (number of elements in phServer)</param>
        /// <param name="phServer">[in] Array of OPC item server handles (must use array object for the Marshalling Attribute)</param>
        /// <param name="ppItemValues">[out] Pointer to array of OPCITEMSTATE structures, where the function returns the requested item values</param>
        /// <param name="ppErrors">[out] Pointer to array of error identifier</param>
        /// <returns>Error code</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.U4)]
        ResultIDs Read(
            [In] OPCDATASOURCE dwSource,
            [In] int dwCount,
            [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] int[] phServer,
            out IntPtr ppItemValues,
            out IntPtr ppErrors);
        /// <summary>
        ///     Requests that a Data Access server write new values to one or more items.
        /// </summary>
        /// <param name="dwCount">[in] Number of items to be written (number of elements in phServer and pItemValues arrays)</param>
        /// <param name="phServer">[in] Array of OPC item server handles (must use array object for the Marshalling Attribute)</param>
        /// <param name="pItemValues">[in] Array of structures to define the value to be written to each item  (must use array object for the Marshalling Attribute)</param>
        /// <param name="ppErrors">[out] Pointer to array of error identifier</param>
        /// <returns>Error code</returns>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.U4)]
        ResultIDs Write(
            [In] int dwCount,
            [In,  MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] int[] phServer,
            [In,  MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] object[] pItemValues,
            out IntPtr ppErrors);

    }
    #endregion

    #region IResult
    /// <summary>
    /// Common contract so any result can carry a status code of the same type the server calls
    /// return.
    /// </summary>
    public interface IResult
    {
        ResultIDs ResultID { get; set; }
    }

    #endregion

}

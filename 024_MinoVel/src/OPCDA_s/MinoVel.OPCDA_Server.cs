/*
 * COM registration hooks that register and unregister OPCServer.
 */
namespace MinoVel.OPCDA_s
{
    using System;

    using MinoVel.OPC;

    using Microsoft.Win32;

    [System.Runtime.InteropServices.ComVisible(true)]
    public class ServerRegistrator
    {
        /// <summary>
        /// The Type argument is ignored. The method writes OPCServer's registry keys and categories
        /// through Registrator, then registers OPCServer with COM clients under its GUID.
        /// </summary>
        [System.Runtime.InteropServices.ComRegisterFunction()]
        static void Register(Type TT)
        {
            Registrator.UpdateRegistry(true, typeof(OPCServer));

            System.Runtime.InteropServices.RegistrationServices regsrv = new System.Runtime.InteropServices.RegistrationServices();
            // get the type that you need to register
            Guid typeGuid = typeof(OPCServer).GUID;
            // register type
            regsrv.RegisterTypeForComClients(typeof(OPCServer), ref typeGuid);
        }


        /// <summary>
        /// Removes the registry entries and category membership that Register wrote for OPCServer.
        /// </summary>
        [System.Runtime.InteropServices.ComUnregisterFunction()]
        private static void Unregister(Type TT)
        {
            Registrator.UpdateRegistry(false, typeof(OPCServer));
        }
    }
}

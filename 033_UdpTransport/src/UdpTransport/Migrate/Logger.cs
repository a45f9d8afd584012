using log4net;

namespace UdpTransport.Migrate
{
    /// <summary>
    /// Журнал транспортного уровня поверх log4net (логгер "UdpTransport"); регистр указывает,
    /// куда писал прежний журнал, здесь всё идёт в log4net.
    /// </summary>
    internal static class Logger
    {
        private static readonly ILog Log = LogManager.GetLogger("UdpTransport");

        public static bool LogOn(EMessageType type)
        {
            return Log.IsErrorEnabled;
        }

        public static void WriteException(ERegister register, object sender, string msg)
        {
            Log.ErrorFormat("{0}: {1}", sender, msg);
        }

        public static void WriteDebug(ERegister register, object sender, string msg)
        {
            Log.DebugFormat("{0}: {1}", sender, msg);
        }
    }
}

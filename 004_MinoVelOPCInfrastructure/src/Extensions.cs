/*
 * Offers a debug extension callable on any object and an internal writer that appends timestamped
 * lines to a per-process text file. Writes go through one shared lock.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace MinoVel.OPC.Infrastructure
{
    public static class OpcDebug
    {
        private static object locker = new object(); 
        public static void debug(this object sender, string s, params object[] param)
        {
        }
        private static void Write(object sender, string s)
        {
        }
        internal static void WriteLogFile(object sender, string s)
        {
            // The lock keeps threads in this process from interleaving their lines.
            lock (locker)
            {
                // The file name joins the executable name without extension and the process id, so
                // each process gets its own file. FileMode.Append creates the file if it is
                // absent.
                var fs = new FileStream(@"c:\temp\log_" + Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().MainModule.FileName) + Process.GetCurrentProcess().Id.ToString() + ".txt", FileMode.Append);
                // A sender of type Foo with hash 42 gives the prefix "Foo[42]."; a null sender
                // gives no prefix.
                s = DateTime.Now.ToString() + ": " + (sender == null ? "" : sender.GetType().Name + "[" + sender.GetHashCode() + "].") + s + "\r\n";
                byte[] data = Encoding.UTF8.GetBytes(s);
                fs.Write(data, 0, data.Length);
                fs.Close();
            }
        }
    }
}

/*
 * Contract for a terminal that returns its database record and its screen files as byte contents
 * keyed by FileInfo.
 */
using System.Collections.Generic;
using System.IO;

namespace UdpTransport.Migrate
{
    public interface ITerminal
    {
        TerminalDb GetTerminalData();
        Dictionary<FileInfo, byte[]> GetScreens(string targetDirName, byte[] targetDirInfo);
    }
}

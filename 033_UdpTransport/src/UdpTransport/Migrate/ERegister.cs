/*
 * Four numbered registration targets; File is zero and so the default value.
 */
namespace UdpTransport.Migrate
{
    [System.Flags]
    internal enum ERegister
    {
        File = 0,
        FileConsole = 1,
        All = 2,
        Console = 3
    }
}

namespace UdpTransport.Migrate
{
    /// <summary>
    /// Данные терминала, которые возвращает ITerminal.GetTerminalData; ни один член не вызывается.
    /// </summary>
    public class TerminalDb
    {
    }
}

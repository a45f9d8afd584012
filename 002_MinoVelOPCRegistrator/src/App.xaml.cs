using System.Windows;

namespace MinoVel.OPC.Registrator
{
    public partial class App : Application
    {
    }
}

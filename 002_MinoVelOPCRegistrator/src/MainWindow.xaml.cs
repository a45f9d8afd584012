/*
 * WPF window whose two buttons register or unregister the MinoVel.OPC.Proxy assembly for COM
 * through RegistrationServices. Each handler loads the assembly by name, logs every step with
 * log4net and reports success or the caught exception in a message box.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using log4net;
using log4net.Config;

namespace MinoVel.OPC.Registrator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ILog _logger = LogManager.GetLogger("RegistryWindow");

        public MainWindow()
        {
            InitializeComponent();
            // Reads the log4net settings from the application configuration file, so the greeting
            // below and later entries go to the configured appenders.
            XmlConfigurator.Configure();
            _logger.InfoFormat("Hello");
        }
        private void Button_Install_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.InfoFormat("Install");
                var regService = new RegistrationServices();
                _logger.InfoFormat("RegService created");
                // Loading by display name uses the normal probing rules, so a missing proxy
                // assembly throws here and is reported by the catch block.
                var assembly = Assembly.Load("MinoVel.OPC.Proxy");
                _logger.InfoFormat($"Assembly loaded: {assembly.FullName}");
                // SetCodeBase writes the assembly's file location into the registration, so COM
                // clients can find it outside the global assembly cache.
                regService.RegisterAssembly(assembly, AssemblyRegistrationFlags.SetCodeBase);
                _logger.InfoFormat("Install completed");
                MessageBox.Show("Install completed");
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception on install", ex);
                MessageBox.Show($"Exception on install: {ex.Message} at {ex.StackTrace}");

            }
        }

        private void Button_Uninstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _logger.InfoFormat("Uninstall");
                var regService = new RegistrationServices();
                _logger.InfoFormat("RegService created");
                var assembly = Assembly.Load("MinoVel.OPC.Proxy");
                _logger.InfoFormat($"Asssembly loaded: {assembly.FullName}");
                regService.UnregisterAssembly(assembly);
                _logger.InfoFormat("Uninstall completed");
                MessageBox.Show("Uninstall completed");
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception on uninstall", ex);
                MessageBox.Show($"Exception on uninstall: {ex.Message} at {ex.StackTrace}");
            }
        }
    }

}

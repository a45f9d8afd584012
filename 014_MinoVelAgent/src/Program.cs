/*
 * Starts the WPF application, in client mode when the first argument is "client-mode" (in any
 * letter case) and at least three arguments are given. In client mode the second and third
 * arguments become the manager id and name passed to the main window. A tray icon is also created
 * whose show and hide items toggle the single window held in _wnd. After Run returns, the pipe
 * server singleton is disposed.
 */
using System;
using System.Threading;
using System.Windows;
using MinoVel.Agent.Windows;

namespace MinoVel.Agent {
    static class Program {
        private static MainWindow _wnd;
        [STAThread]
        public static void Main(string[] args) {
            var app = new Application();
            // Example: {"CLIENT-MODE", "id", "name"} gives true, while {"client-mode", "id"} gives
            // false because the length must exceed 2.
            var startAsClient = 
                args.Length > 2 &&
                args[0].Equals("client-mode", StringComparison.InvariantCultureIgnoreCase);
            if (startAsClient) {
                TrayIconHelper.CreateTrayIcon(
                    ShowWindow, 
                    HideWindow, 
                    startAsClient, 
                    (a, b) => app.Shutdown());
                // InitializeComponents receives null here, which hides the suppliers submenu; the
                // work runs on a background thread after startup.
                app.Startup += (s, e) =>  new Thread(() => TrayIconHelper.InitializeComponents(null))
                                     {IsBackground = true, Name = "InitializeThread"}.Start();
            }
            // _wnd is assigned before Run starts, so the tray show and hide handlers can reach the
            // window.
            app.Run(_wnd = new MainWindow(startAsClient, startAsClient ? args[1] : null, startAsClient ? args[2] : null));
            Pipes.PipeServer.Instance.Dispose();
        }

        static void ShowWindow(object sender, EventArgs e)
        {
            _wnd.ShowInTaskbar = true;
            _wnd.Visibility = Visibility.Visible;
        }

        static void HideWindow(object sender, EventArgs e)
        {
            _wnd.ShowInTaskbar = false;
            _wnd.Visibility = Visibility.Hidden;
        }
    }
}

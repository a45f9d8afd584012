/*
 * Builds and drives the agent's tray icon. CreateTrayIcon builds a context menu with show, hide, a
 * suppliers submenu, a separator and a close item. InitializeComponents then either hides that
 * submenu when given no manager, or subscribes to the manager's events and fills the submenu.
 * While filling, loading and empty placeholders hold the submenu, and AddItem removes a
 * placeholder when the first real entry arrives. Each supplier item carries its ComponentInfo in
 * Tag: clicking it toggles that component's window, and state changes enable the item only while
 * the component is started.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System;
using Beldeno.Tools;
using MessageBox = System.Windows.MessageBox;
using Process = System.Diagnostics.Process;
using MinoVel.Agent.Properties;
using MenuItem = System.Windows.Forms.MenuItem;
using MinoVel.Agent.Suppliers;
using System.ComponentModel;
using System.Linq;

namespace MinoVel.Agent.Windows
{
    public class TrayIconHelper
    {
        /// <summary>
        /// Shared placeholder instances; AddItem recognises them by reference.
        /// </summary>
        private static MenuItem _loadingItem = new MenuItem("Загрузка...") {Enabled = false};
        private static MenuItem _emptyItem = new MenuItem("Список поставщиков пуст") { Enabled = false };

        /// <summary>
        /// Starts with the loading placeholder, so the submenu is never empty before
        /// InitializeComponents runs.
        /// </summary>
        private static MenuItem _suppliersItem = new MenuItem("Поставщики", new[] { _loadingItem });

        private static NotifyIcon _icon;
        private static bool _startAsService;

        private static IComponentManager _cManager;

        public static void CreateTrayIcon(EventHandler showWindowAction, EventHandler hideWindowAction, bool startAsService,EventHandler closeWindowAction)
        {
            _startAsService = startAsService;
            _icon = new NotifyIcon();
            _icon.Icon = Resources.CD_Player;
            _icon.ContextMenu = new ContextMenu(new[]
                                                    {
                                                        new MenuItem("Показать окно", showWindowAction),
                                                        new MenuItem("Скрыть окно", hideWindowAction),
                                                        _suppliersItem,
                                                        new MenuItem(string.Empty) {BarBreak = true},
                                                        new MenuItem("Закрыть", closeWindowAction)
                                                    });
            _icon.Visible = true;
           
        }

        static void ItemClick(object sender, EventArgs args) 
        {
            var cpt = (sender as MenuItem).Tag as ComponentInfo;
            // Items for components without a process id do nothing when clicked.
            if (!cpt.ProcessId.HasValue)
                return;

            // Returns the window handles found for the process; if none are found, the click is
            // ignored.
            var wndH = WIN32.FindWindowFromProcessId(cpt.ProcessId.Value);
            if (wndH.Length == 0)
                return;

            var bw = new BackgroundWorker();
            bw.DoWork += (c, d) => 
            {
                // The buffer capacity is the display name length plus two, enough to read back a
                // title equal to the name; longer titles come back cut short and do not match.
                StringBuilder str = new StringBuilder(cpt.Node.DisplayName.Length + 2);
                // Picks the first handle whose window title equals the component's display name.
                var isWindow = wndH.FirstOrDefault(h => 
                    {
                        return WIN32.GetWindowText(h, str, str.Capacity) > 0 &&
                               str.ToString() == cpt.Node.DisplayName;
                    });

                // A visible window is hidden and a hidden one is shown, so repeated clicks toggle
                // it.
                WIN32.ShowWindowCommands nextCommand = WIN32.IsWindowVisible(isWindow) 
                                                           ? WIN32.ShowWindowCommands.Hide 
                                                           : WIN32.ShowWindowCommands.Show;

                WIN32.ShowWindowAsync(isWindow, 
                    (int)nextCommand);
                // The worker disposes itself at the end of its own work.
                bw.Dispose();
            };
            bw.RunWorkerAsync();
        }

        public static MenuItem GetItem(object key) 
        {
            // Tag and key are both typed object, so == compares references, and the key must be
            // the same instance that was passed to AddItem.
            return _suppliersItem.MenuItems.OfType<MenuItem>().FirstOrDefault(i => i.Tag == key);
        }

        public static void AddItem(string name, object key, bool enabled) 
        {
            // The submenu always holds at least one item here: it starts with the loading
            // placeholder, and every path that clears it adds an item right after.
            var first = _suppliersItem.MenuItems.OfType<MenuItem>().First();
            // Example: with the submenu holding only "Loading...", the first AddItem clears it, so
            // after two suppliers it holds just those two entries.
            if (first == _emptyItem || first == _loadingItem)
                _suppliersItem.MenuItems.Clear();

            _suppliersItem.MenuItems.Add(
                new MenuItem(name, ItemClick)
                {
                    Tag = key,
                    Enabled = enabled
                });
        }

        /// <summary>
        /// Program calls this with null from a background thread, which leaves the suppliers
        /// submenu hidden.
        /// </summary>
        public static void InitializeComponents(IComponentManager cManager) 
        {
            if (cManager == null)
            {
                _suppliersItem.Visible = false;
                return;
            }

            _suppliersItem.Visible = true;

            _cManager = cManager;
            cManager.ComponentAdded += SupplierAdded;
            cManager.ComponentStateChanged += ComponentManager_ComponentStateChanged;
            // Clears the loading placeholder. Existing components are added here; later entries
            // appear through ComponentAdded.
            _suppliersItem.MenuItems.Clear();

            // With no components, the empty placeholder is shown; otherwise the loading
            // placeholder is put back so the first SupplierAdded removes it through AddItem.
            if (!cManager.Components.Any())
                _suppliersItem.MenuItems.Add(_emptyItem);
            else
            {
                _suppliersItem.MenuItems.Add(_loadingItem);
                foreach (var existing in cManager.Components.OfType<ComponentInfo>())
                    SupplierAdded(existing);
            }
        }

        static void ComponentManager_ComponentStateChanged(ComponentInfo cpt, ComponentState state)
        {
            // The lookup goes by the ComponentInfo reference used as Tag; an item is enabled only
            // in the Started state.
            var item = GetItem(cpt);
            if (item != null)
                item.Enabled = state == ComponentState.Started;
        }

        static void SupplierAdded(ComponentInfo cpt) 
        {
            // An item is enabled only when a process id is known, matching ItemClick, which
            // ignores items without one.
            AddItem(cpt.Node.DisplayName, cpt, cpt.ProcessId.HasValue);
        }

        public static void Dispose()
        {
            // Hides the icon first, so it leaves the tray before the icon is disposed.
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}

using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using RiftbreakerTwitchChaos.Tray.Diagnostics;
using RiftbreakerTwitchChaos.Tray.Game;
using RiftbreakerTwitchChaos.Tray.Protocol;
using RiftbreakerTwitchChaos.Tray.Queue;

namespace RiftbreakerTwitchChaos.Tray
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new TrayContext());
        }
    }

    /// <summary>
    /// The tray icon and no main window. Creates the log, the game bridge, the queue and the
    /// request listener, and joins them.
    /// </summary>
    internal sealed class TrayContext : ApplicationContext
    {
        private readonly GameBridge _bridge;
        private readonly DisasterDeliveryQueue _queue;
        private readonly RequestListener _listener;
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _statusItem = new ToolStripMenuItem { Enabled = false };
        private readonly ToolStripMenuItem _modStatusItem = new ToolStripMenuItem { Enabled = false };
        private readonly ToolStripMenuItem _queueDepthItem = new ToolStripMenuItem { Enabled = false };
        private readonly SynchronizationContext _ui;

        public TrayContext()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiftbreakerTwitchChaos");
            Directory.CreateDirectory(folder);
            RollingLog log = new RollingLog(Path.Combine(folder, "tray.log"));
            // false: the program holds no step that changes the game's config.
            _bridge = new GameBridge(log, false);
            _queue = new DisasterDeliveryQueue(_bridge, log);
            _listener = new RequestListener(_queue, log);

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.AddRange(new ToolStripItem[] { _statusItem, _modStatusItem, _queueDepthItem, new ToolStripSeparator(), new ToolStripMenuItem("Exit", null, (sender, e) => Exit()) });
            menu.Opening += (sender, e) =>
            {
                _statusItem.Text = "Status: " + _bridge.Status;
                _modStatusItem.Text = "Mod: " + (_bridge.ModStatus ?? "none");
                _queueDepthItem.Text = "Queue: " + _queue.QueueDepth;
            };
            // Creating the menu installs the Windows Forms context, so status changes raised on
            // background threads are posted back to this thread.
            _ui = SynchronizationContext.Current;
            _icon = new NotifyIcon { Icon = SystemIcons.Application, Text = _bridge.Status, ContextMenuStrip = menu, Visible = true };
            _bridge.StatusChanged += status => _ui.Post(state => _icon.Text = (string)state, status);

            _listener.Start();
            _bridge.Start();
        }

        /// <summary>
        /// The queue goes first, so waiting requests are answered bridge_shutdown while the
        /// listener can still send the answer.
        /// </summary>
        private void Exit()
        {
            _queue.Dispose();
            _bridge.Dispose();
            _listener.Dispose();
            _icon.Visible = false;
            ExitThread();
        }
    }
}

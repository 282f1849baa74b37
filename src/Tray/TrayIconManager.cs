using System;
using System.Drawing;
using System.Windows;
using SolriTor.Models;
using SolriTor.Settings;
using Application = System.Windows.Application;

namespace SolriTor.Tray
{
    /// <summary>
    /// The tray icon: opens the main window on a double-click or from "Open", and quits from
    /// "Quit" unless quitting is disabled in the settings.
    /// </summary>
    public class TrayIconManager
    {
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        private Window _window;

        public void Initialize(Window window)
        {
            _window = window;
            _notifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath) ?? SystemIcons.Application,
                Text = "SolriTor",
                Visible = true,
                ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip()
            };
            _notifyIcon.ContextMenuStrip.Items.Add("Open", null, (sender, e) => ShowWindow());
            _notifyIcon.ContextMenuStrip.Items.Add("Quit", null, (sender, e) => Quit());
            _notifyIcon.DoubleClick += (sender, e) => ShowWindow();

            // The icon would otherwise stay in the tray until the mouse passes over it.
            Application.Current.Exit += (sender, e) => _notifyIcon.Dispose();
        }

        private void ShowWindow()
        {
            AppLogger.LogInfo("TrayIconManager ShowWindow()");
            _window.Show();
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }
            _window.Activate();
        }

        private void Quit()
        {
            if (GlobalSettingsViewModel.Instance.bDisableQuit)
            {
                AppLogger.LogInfo("TrayIconManager Quit() refused: Disable Quit is on");
                return;
            }

            AppLogger.LogInfo("TrayIconManager Quit()");
            if (_window is MainWindow mainWindow)
            {
                mainWindow.bAppQuitting = true;
            }
            Application.Current.Shutdown();
        }
    }
}

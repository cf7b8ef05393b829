/*
 * Passes view-model changes on to a WinForms NotifyIcon, and menu clicks back to the view model's
 * items. The icon refresh and the menu rebuild both read the view model at that moment, and
 * changes that arrive after disposal are ignored.
 */
using EATray.Logging;
using EATray.ViewModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace EATray.NotificationIcon
{
    /// <summary>
    /// The notification-area icon, kept in step with NotificationIconViewModel (icon, tooltip,
    /// visibility). A click opens the context menu, built anew each time; with Shift or Ctrl held
    /// it opens the special menu. A double click brings up a running scan's progress.
    /// </summary>
    public class IconWrapper : IDisposable
    {
        /// <summary>
        /// Created through AppLog's forwarding factory, so it works even before logging is
        /// configured.
        /// </summary>
        private static readonly ILogger log = AppLog.LoggerFactory.CreateLogger<IconWrapper>();
        /// <summary>
        /// Tooltips are cut to 63 characters, so a 70-character text shows only its first 63.
        /// </summary>
        private const int MaxToolTipLength = 63;
        private readonly NotificationIconViewModel _viewModel;
        private readonly NotifyIcon _notifyIcon;
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();
        private bool _disposed;

        public IconWrapper(NotificationIconViewModel viewModel)
        {
            _viewModel = viewModel;
            _notifyIcon = new NotifyIcon { ContextMenuStrip = _menu };
            _menu.Opening += OnMenuOpening;
            _notifyIcon.MouseUp += OnMouseUp;
            _notifyIcon.MouseDoubleClick += (s, e) => _viewModel.FocusProgressDialog();
            _viewModel.PropertyChanged += OnViewModelChanged;
            // Shows the view model's current state at once instead of waiting for the first
            // change.
            Refresh();
        }

        public void Dispose()
        {
            // App disposes it both from ExitApplication and from MainWindow_Closing.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _viewModel.PropertyChanged -= OnViewModelChanged;
            // Hiding the icon before disposing it takes it out of the notification area at once.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _menu.Dispose();
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_disposed)
            {
                return;
            }

            // PropertyChanged can come from any thread; BeginInvoke runs Refresh on the menu's
            // thread without blocking the sender.
            if (_menu.InvokeRequired)
            {
                _menu.BeginInvoke((Action)Refresh);
            }
            else
            {
                Refresh();
            }
        }

        private void Refresh()
        {
            // Trailing spaces are trimmed before the cut, so they do not use up the limit.
            var tip = (_viewModel.ToolTip ?? string.Empty).TrimEnd();
            _notifyIcon.Text = tip.Length > MaxToolTipLength ? tip.Substring(0, MaxToolTipLength) : tip;
            _notifyIcon.Icon = _viewModel.Icon;
            _notifyIcon.Visible = _viewModel.IsVisible;
        }

        private void OnMouseUp(object sender, MouseEventArgs e)
        {
            // Other buttons are left to NotifyIcon's own handling.
            if (e.Button == MouseButtons.Left)
            {
                // NotifyIcon opens its menu only on a right click; a left click opens it the same way.
                typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(_notifyIcon, null);
            }
        }

        private void OnMenuOpening(object sender, CancelEventArgs e)
        {
            // Holding Shift, Control or both as the menu opens chooses the special menu.
            var special = (Control.ModifierKeys & (Keys.Shift | Keys.Control)) != 0;
            IEnumerable<MenuItemViewModel> items = special ? _viewModel.SpecialContextMenu : _viewModel.ContextMenu;
            // Items are rebuilt at each opening, so labels and enabled state follow the view
            // model.
            _menu.Items.Clear();
            foreach (var item in items)
            {
                var menuItem = new ToolStripMenuItem(item.Label) { Enabled = item.IsEnabled, Tag = item };
                menuItem.Click += OnItemClick;
                _menu.Items.Add(menuItem);
            }

            // An empty list cancels the opening, so no empty menu appears.
            e.Cancel = _menu.Items.Count == 0;
        }

        private void OnItemClick(object sender, EventArgs e)
        {
            var item = (MenuItemViewModel)((ToolStripMenuItem)sender).Tag;
            try
            {
                // If both actions are set, both run, the plain one first; a throw from either is
                // logged rather than raised into the WinForms event, and a throw from the first
                // skips the second.
                item.ClickAction?.Invoke();
                item.ClickActionWithContext?.Invoke(item);
            }
            catch (Exception ex)
            {
                AppLog.Error(log, $"Menu item '{item.Label}' failed", ex);
            }
        }
    }
}

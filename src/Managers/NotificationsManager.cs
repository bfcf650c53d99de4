using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using H.NotifyIcon.Core;
using Hardcodet.Wpf.TaskbarNotification;
using DalvaTor.Globals;

namespace DalvaTor.Managers
{
    /// <summary>
    /// Shows the app's notifications as balloons on the tray icon. Callers may be on any thread, so
    /// each call runs on the tray icon's dispatcher.
    /// </summary>
    public class NotificationsManager
    {
        /// <summary>
        /// Handed in by App once the tray icon exists; until then notifications are dropped.
        /// </summary>
        public TaskbarIcon TaskbarIcon { get; set; }

        public void ShowNotification(string message, NotificationType type)
        {
            OnTrayIcon(icon => icon.ShowNotification(Constants.APP_NAME, message,
                type == NotificationType.Error ? NotificationIcon.Error : NotificationIcon.Info));
        }

        /// <summary>
        /// Shows a balloon that stays until CloseSticky closes it.
        /// </summary>
        public void ShowSticky(string title, string message)
        {
            OnTrayIcon(icon => icon.ShowCustomBalloon(new Border
            {
                Background = SystemColors.InfoBrush,
                BorderBrush = SystemColors.ActiveBorderBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10),
                MaxWidth = 320,
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = title, FontWeight = FontWeights.Bold },
                        new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    }
                }
            }, PopupAnimation.Fade, null));
        }

        public void CloseSticky()
        {
            OnTrayIcon(icon => icon.CloseBalloon());
        }

        private void OnTrayIcon(Action<TaskbarIcon> action)
        {
            TaskbarIcon icon = TaskbarIcon;
            if (icon != null)
                icon.Dispatcher.BeginInvoke(action, icon);
        }
    }
}

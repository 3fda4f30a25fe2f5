// Stand-in for Notifications.Wpf, whose package no registry serves: a small toast window at the
// bottom right of the work area that closes after a few seconds and runs onClick when clicked.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Notifications.Wpf
{
    public class NotificationContent
    {
        public string Title { get; set; }

        public string Message { get; set; }
    }

    public class NotificationManager
    {
        private static readonly TimeSpan ShowTime = TimeSpan.FromSeconds(5);
        private const double Gap = 8;

        /// <summary>
        /// The Show of Notifications.Wpf takes any object as content and also takes an area name,
        /// an expiration time and an onClose action. This one needs a NotificationContent, and
        /// every toast lasts ShowTime.
        /// </summary>
        public void Show(NotificationContent content, Action onClick = null)
        {
            var panel = new StackPanel { Margin = new Thickness(12), MaxWidth = 360 };
            panel.Children.Add(new TextBlock { Text = content.Title, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            panel.Children.Add(new TextBlock { Text = content.Message, TextWrapping = TextWrapping.Wrap });
            var toast = new Window
            {
                Content = panel,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                ShowActivated = false,
                Topmost = true
            };
            var timer = new DispatcherTimer { Interval = ShowTime };
            timer.Tick += (sender, e) => toast.Close();
            toast.Closed += (sender, e) => timer.Stop();
            toast.Loaded += (sender, e) =>
            {
                toast.Left = SystemParameters.WorkArea.Right - toast.ActualWidth - Gap;
                toast.Top = SystemParameters.WorkArea.Bottom - toast.ActualHeight - Gap;
            };
            toast.MouseLeftButtonUp += (sender, e) =>
            {
                toast.Close();
                onClick?.Invoke();
            };
            toast.Show();
            timer.Start();
        }
    }
}

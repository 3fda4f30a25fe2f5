/*
 * Static helpers that show a modal error or success box, blocking until it is closed, and hand a
 * link string to Process.Start.
 */
using System.Diagnostics;
using System.Windows;
using WeTube.Core;

namespace WeTube
{
    class Utils
    {
        public static void showErrorBox(string title, string message)
        {
            MessageDialog dialog = new MessageDialog();
            dialog.setTitle(title);
            dialog.setErrorMessage(message);
            dialog.ShowDialog();
        }

        public static void showSuccessBox(string title, string message)
        {
            MessageDialog dialog = new MessageDialog();
            dialog.setTitle(title);
            dialog.setSuccessMessage(message);
            dialog.ShowDialog();
        }

        public static void openHtmlLink(string link)
        {
            // The string is passed through unchanged, so web addresses and file URIs reach the
            // same call.
            Process.Start(link);
        }
    }
}

/*
 * Shows a "Download completed" toast with the item's title, and runs ShowInFolderAction when the
 * toast is clicked.
 */
using Notifications.Wpf;

namespace WeTube.Core.Download
{
    public partial class DownloadItem
    {
        private void NotifyDownloadedFile()
        {
            new NotificationManager().Show(new NotificationContent { Title = "Download completed", Message = title },
                onClick: ShowInFolderAction);
        }
    }
}

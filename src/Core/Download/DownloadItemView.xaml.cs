/*
 * Code-behind that only loads the XAML layout of one download item.
 */
using System.Windows.Controls;

namespace WeTube.Core.Download
{

    public partial class DownloadItemView : UserControl
    {
        public DownloadItemView()
        {
            InitializeComponent();
        }
    }
}

using System;
using System.Windows;

namespace WeTube
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            buttonOK.Click += ButtonOK_Click;
            buttonAcknowledgment.Click += ButtonAcknowledgment_Click;
            buttonWebsite.Click += ButtonWebsite_Click;

            // The version comes from the running assembly's metadata, so it changes only when the
            // build's assembly version does.
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            textVersion.Text = "Version " + version.ToString();
            textCopyright.Text = "Copyright © " + DateTime.Now.Year.ToString() + " Talrelia. All Rights Reserved.";
        }

        private void ButtonWebsite_Click(object sender, RoutedEventArgs e)
        {
            Utils.openHtmlLink("https://talrelia.com");
        }

        private void ButtonAcknowledgment_Click(object sender, RoutedEventArgs e)
        {
            // The path is built from the process working directory, not the executable's folder,
            // so it points at the install folder only when the working directory is that folder,
            // which the installer's commit step sets before launching.
            string currentDirectory = System.IO.Directory.GetCurrentDirectory();
            var uri = new Uri(string.Format("file:///{0}/acknowledgments.html", currentDirectory));
            Utils.openHtmlLink(uri.AbsoluteUri);
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

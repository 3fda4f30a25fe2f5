/*
 * Shows a window that takes a license key, sends the trimmed key to
 * LicenseManager.Current.activateAsync and then closes. The caller reads the outcome from the
 * public canceled and success fields after the window closes. OK is enabled only while the trimmed
 * text is non-empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WeTube.Core.License
{
    /// <summary>
    /// Interaction logic for ActivationDialog.xaml
    /// </summary>
    public partial class ActivationDialog : Window
    {
        public bool canceled = false;
        public bool success = false;

        public ActivationDialog()
        {

            InitializeComponent();
            this.Owner = MainWindow.Current;
            buttonCancel.Click += ButtonCancel_Click;
            textLicense.TextChanged += TextLicense_TextChanged;
            buttonOK.Click += ButtonOK_Click;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            progressLoading.Visibility = Visibility.Visible;
            activate(textLicense.Text.Trim());
        }

        private async void activate(String licenseKey)
        {
            buttonOK.IsEnabled = false;
            var result = await LicenseManager.Current.activateAsync(licenseKey);
            // Cancel does not stop the request. The await still finishes later, and this check
            // keeps that late result out of success.
            if (!canceled)
            {
                this.success = result;
            }
            Close();
        }

        private void TextLicense_TextChanged(object sender, TextChangedEventArgs e)
        {
            buttonOK.IsEnabled = textLicense.Text.Trim().Length > 0;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            canceled = true;
            Close();
        }
    }
}

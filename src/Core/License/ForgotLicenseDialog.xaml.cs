/*
 * Shows a window that asks for an email address, sends it trimmed to
 * LicenseManager.Current.forgotLicenseKey and then closes, leaving success and message for the
 * caller. OK stays disabled until the text passes IsValidEmail, and it is disabled again while the
 * request runs so it cannot be sent twice. A null or empty reply counts as success and carries a
 * fixed instruction. Any other reply text is passed on unchanged as the message.
 */
using System;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace WeTube.Core.License
{
    /// <summary>
    /// Interaction logic for ForgotLicenseDialog.xaml
    /// </summary>
    public partial class ForgotLicenseDialog : Window
    {
        public bool canceled = false;
        public bool success = false;
        public string message;

        public ForgotLicenseDialog()
        {

            InitializeComponent();
            buttonOK.IsEnabled = false;
            this.Owner = MainWindow.Current;
            textEmail.TextChanged += TextEmail_TextChanged;
            buttonCancel.Click += ButtonCancel_Click;
            buttonOK.Click += ButtonOK_Click;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            buttonOK.IsEnabled = false;
            progressLoading.Visibility = Visibility.Visible;
            forgotKey();
        }

        private async void forgotKey()
        {
            var result = await LicenseManager.Current.forgotLicenseKey(textEmail.Text.Trim());
            if (!canceled)
            {
                // postAsync returns either the response body or the text "Internal Error". So only
                // an empty body from the server reaches the success branch, and everything else is
                // shown as the message.
                if (result == null || result.Length == 0)
                {
                    success = true;
                    message = "Please check your email to get the license key";
                } else
                {
                    message = result;
                }
                
            }
            Close();
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            canceled = true;
            Close();
        }

        private void TextEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            buttonOK.IsEnabled = IsValidEmail(textEmail.Text);
        }

        private bool IsValidEmail(string email)
        {
            // Blank input is rejected before MailAddress is built, so an empty field never gets to
            // the try block.
            if (email == null || email.Trim().Length == 0)
            {
                return false;
            }
            try
            {
                var addr = new MailAddress(email);
                // MailAddress accepts some inputs only by reshaping them, such as a display name
                // followed by an address in angle brackets. Comparing Address with the raw text
                // rejects any input that did not parse to exactly itself.
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }
    }
}

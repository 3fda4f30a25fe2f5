/*
 * A small modal window for error, success and yes/no messages. Callers build it, set a title and
 * call one of the message methods, then call ShowDialog and read isOK once it returns.
 */
using System.Windows;

namespace WeTube
{
    public partial class MessageDialog : Window
    {
        private enum MessageDialogType
        {
            Info,
            YesNo
        }

        /// <summary>
        /// True only when OK or Yes was clicked; clicking Cancel/No, or closing the window any
        /// other way, leaves it false.
        /// </summary>
        public bool isOK = false;
        private MessageDialogType messageDialogType;

        public MessageDialog()
        {
            InitializeComponent();

            // The owner comes from the static main window reference, so a dialog built before the
            // main window exists has no owner.
            Owner = MainWindow.Current;
            buttonOK.Click += ButtonOK_Click;
            buttonCancel.Click += ButtonCancel_Click;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            isOK = false;
            Close();
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            isOK = true;
            Close();
        }
        public void setErrorMessage(string msg)
        {
            iconFailure.Visibility = Visibility.Visible;
            textMessage.Text = msg;
        }

        public void setSuccessMessage(string msg)
        {
            iconSuccess.Visibility = Visibility.Visible;
            textMessage.Text = msg;
        }

        public void setQuestion(string question)
        {
            // Only questions switch to YesNo, relabel the buttons and reveal the second one; the
            // other message methods keep the single-button layout.
            messageDialogType = MessageDialogType.YesNo;

            iconQuestion.Visibility = Visibility.Visible;
            textMessage.Text = question;

            buttonOK.Content = "Yes";
            buttonCancel.Content = "No";
            buttonCancel.Visibility = Visibility.Visible;
        }

        public void setTitle(string title)
        {
            textTitle.Text = title;
        }
    }
}

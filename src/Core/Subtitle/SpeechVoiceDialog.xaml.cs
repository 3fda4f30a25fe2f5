/*
 * Lists the installed speech voices and reports the user's pick through two public fields. The
 * constructor creates a SpeechSynthesizer that lives as long as the window, fills the combo box
 * with display names and preselects the synthesizer's current voice. OK or Enter maps the chosen
 * display name back to a voice name and sets isOKPressed; Cancel, Escape and Manage voices just
 * close. On load it asks VoiceManager to check for voices not yet imported.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using System.Speech.Synthesis;
using System.Speech.Synthesis.TtsEngine;
using System.Diagnostics;

namespace WeTube.Core.Subtitle
{
    public partial class SpeechVoiceDialog : Window
    {
        public bool isOKPressed;

        public string selectedVoice;

        SpeechSynthesizer speechSynthesizer;

        public SpeechVoiceDialog()
        {
            InitializeComponent();
            this.Owner = MainWindow.Current;
            isOKPressed = false;

            Owner = MainWindow.Current;
            speechSynthesizer = new SpeechSynthesizer();
            // processOKButton uses the synthesizer again, so it is disposed only when the window
            // closes.
            this.Closed += (sender, e) => speechSynthesizer.Dispose();

            this.Loaded += SpeechVoiceDialog_Loaded;

            init();
            buttonManageVoices.Click += ButtonManageVoices_Click;
            buttonOK.Click += ButtonOK_Click;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            processOKButton();
        }

        private void ButtonManageVoices_Click(object sender, RoutedEventArgs e)
        {
            // Closes without setting isOKPressed, so the caller sees this as a cancel.
            Process.Start("ms-settings:speech");
            this.Close();
        }

        /// <summary>
        /// The display name joins the voice name and its culture's native name. processOKButton
        /// rebuilds the same format to match a combo box entry back to a voice.
        /// </summary>
        private string getVoiceName(VoiceInfo voiceInfo)
        {
            return voiceInfo.Name + " - " + voiceInfo.Culture.NativeName;
        }
        private void init()
        {

            string selectedVoiceName = getVoiceName(speechSynthesizer.Voice);


            //then get voices
            foreach (InstalledVoice installedVoice in speechSynthesizer.GetInstalledVoices())
            {
                string voiceName = getVoiceName(installedVoice.VoiceInfo);
                this.comboboxVoice.Items.Add(voiceName);

                // If the current voice is not among the installed ones, nothing is preselected and
                // selectedVoice stays null.
                if (voiceName.Equals(selectedVoiceName))
                {
                    comboboxVoice.SelectedItem = voiceName;
                    selectedVoice = installedVoice.VoiceInfo.Name;
                }
            }

            buttonCancel.Click += ButtonCancel_Click;

            // must handle it since messagedialog will handle it
            this.KeyUp += SpeechVoiceDialog_KeyUp;
        }

        private void processOKButton()
        {
            object selectedItem = comboboxVoice.SelectedItem;

            foreach (InstalledVoice installedVoice in speechSynthesizer.GetInstalledVoices())
            {
                // selectedItem is the display string. With nothing selected no voice matches, and
                // selectedVoice keeps the value set in init.
                if (getVoiceName(installedVoice.VoiceInfo).Equals(selectedItem))
                {
                    selectedVoice = installedVoice.VoiceInfo.Name;
                }
            }
            isOKPressed = true;
            Close();
        }
        private void SpeechVoiceDialog_KeyUp(object sender, KeyEventArgs e)
        {
            // WPF creates dialog modal to reduce WinForm porting issue
            // so any window keydown events are not going to fire
            if (Keyboard.Modifiers.Equals(ModifierKeys.None))
            {
                // Enter and Escape act only when no modifier key is held.
                if (e.Key.Equals(Key.Enter))
                {
                    processOKButton();
                }
                else if (e.Key.Equals(Key.Escape))
                {
                    this.Close();
                }
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void SpeechVoiceDialog_Loaded(object sender, RoutedEventArgs e)
        {
            VoiceManager.Current.detectNewVoices();
        }
    }
}

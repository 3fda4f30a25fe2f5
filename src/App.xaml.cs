using System.Linq;
using System.Windows;
using WeTube.Core;
using WeTube.Core.Download;
using WeTube.Core.Subtitle;

namespace WeTube
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public bool importingVoice = false;

        public App()
        {
            Startup += App_Startup;
            Exit += App_Exit;
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            Log.d("-------------- Starting WeTube...");
            // Passing VoiceManager.IMPORT_VOICE on the command line makes the main window import
            // voices once it has loaded.
            if (e.Args != null && e.Args.Contains(VoiceManager.IMPORT_VOICE))
            {
                importingVoice = true;
            }
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // Runs on every normal exit, including the shutdown that follows closing the main
            // window.
            DownloadManager.instance.Save();
        }
    }
}

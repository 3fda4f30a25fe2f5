/*
 * An installer hook that, once an install is committed, starts the app from the folder holding
 * this assembly.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WeTube
{
    [RunInstaller(true)]
    public partial class WeTubeInstaller : Installer
    {
        public WeTubeInstaller()
        {
            InitializeComponent();

            this.Committed += WeTubeInstaller_Committed;
        }

        private void WeTubeInstaller_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            // Any error while launching is swallowed, so it does not affect the committed install.
            try
            {
                // The working directory is set first because the about dialog builds its
                // acknowledgments path from it.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\WeTube.exe");
            }
            catch
            { }
        }
    }
}

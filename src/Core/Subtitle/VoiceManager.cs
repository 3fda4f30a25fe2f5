/*
 * Copies speech voice token keys in HKLM from the OneCore tokens path to the classic Speech tokens
 * path. detectNewVoices looks for any OneCore token with no matching classic key and offers to
 * relaunch the program elevated with the importvoices argument. importVoices does nothing unless
 * the process is an administrator. Otherwise it copies the values of every token and of its direct
 * subkeys, then offers a normal relaunch if any destination key was created. The addedNewVoice
 * flag carries that result from copyRegValues back to importVoices.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.Windows;

namespace WeTube.Core.Subtitle
{
    class VoiceManager
    {
        /// <summary>
        /// The one shared instance, reached through Current, since the constructor is private.
        /// </summary>
        public static VoiceManager Current = new VoiceManager();

        private readonly string REG_SRC_PATH= @"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens";
        private readonly string REG_DST_PATH = @"SOFTWARE\Microsoft\Speech\Voices\Tokens";
        /// <summary>
        /// The command-line argument that restartToAdministratorMode passes to the elevated
        /// relaunch.
        /// </summary>
        public const string IMPORT_VOICE = "importvoices";

        /// <summary>
        /// Set only by copyRegValues when it creates a destination key, and reset at the start of
        /// each importVoices call.
        /// </summary>
        bool addedNewVoice = false;
        private VoiceManager()
        {

        }

        public void importVoices()
        {
            // Returns silently without administrator rights, since creating keys under HKLM needs
            // them.
            if (!IsRunningAsAdministrator())
            {
                return;
            }
            addedNewVoice = false;

            copyVoicesFromOneCoreToWin32();

            if (addedNewVoice)
            {
                MessageDialog dialog = new MessageDialog();
                dialog.setTitle("New Voice Added");
                dialog.setQuestion("New voice has been added. Do you want to restart WeTube as normal to take effect?");
                dialog.ShowDialog();

                if (dialog.isOK)
                {
                    restartToNormalMode();
                }
            }
        }
        public void detectNewVoices()
        {
            bool found = false;

            using RegistryKey oneCoreKey = Registry.LocalMachine.OpenSubKey(REG_SRC_PATH);
            // Stops at the first OneCore token whose same-named key is missing under the classic
            // path; keys that exist are not compared value by value.
            if (oneCoreKey != null && oneCoreKey.GetSubKeyNames() != null)
            {
                foreach (string keyPath in oneCoreKey.GetSubKeyNames())
                {
                    string dstVoicePath = REG_DST_PATH + "\\" + keyPath;
                    using RegistryKey dstKey = Registry.LocalMachine.OpenSubKey(dstVoicePath);
                    if (dstKey == null)
                    {
                        found = true;
                        break;
                    }
                }
            }

            if (found)
            {
                // ask for administrator mode to import voice
                MessageDialog dialog = new MessageDialog();
                dialog.setTitle("New Voice Detected");
                dialog.setQuestion("New voice has been detected. Do you want to restart WeTube as administrator to add it?");
                dialog.ShowDialog();

                if (dialog.isOK)
                {
                    restartToAdministratorMode();
                }
            }
        }

        private void restartToAdministratorMode()
        {
            // The new instance is started through the shell with the runas verb, which brings up
            // the elevation prompt; UseShellExecute must be true for a verb to apply.
            ProcessStartInfo startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().CodeBase);
            startInfo.UseShellExecute = true;
            startInfo.Arguments = IMPORT_VOICE ;

            startInfo.Verb = "runas";

            try
            {
                Process.Start(startInfo);
            }
            catch (Win32Exception e)
            {
                // The consent prompt was declined, so no new instance runs and this one stays.
                Log.e("Could not restart as administrator: " + e.Message);
                return;
            }
            // The current instance exits as soon as the new one is started.
            Application.Current.Shutdown();
        }

        private void restartToNormalMode()
        {
            // Relaunches with no arguments and no runas verb, then shuts this instance down once
            // Process.Start returns.
            ProcessStartInfo startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().CodeBase);
            startInfo.UseShellExecute = true;

            Process.Start(startInfo);
            Application.Current.Shutdown();
        }

        private bool IsRunningAsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            // True only when the current Windows identity is in the built-in Administrators role.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        private void copyVoicesFromOneCoreToWin32()
        {
            using RegistryKey oneCoreKey = Registry.LocalMachine.OpenSubKey(REG_SRC_PATH);
            // Each OneCore token's subkey name is reused as is under the classic path, so a token
            // keeps the same name in both places.
            if (oneCoreKey != null && oneCoreKey.GetSubKeyNames() != null)
            {
                foreach (string keyPath in oneCoreKey.GetSubKeyNames())
                {
                    // full reg path for each voice
                    string srcVoicePath = REG_SRC_PATH + "\\" + keyPath;
                    string dstVoicePath = REG_DST_PATH + "\\" + keyPath;

                    // now copy each voice key
                    copyVoice(srcVoicePath, dstVoicePath);
                }
            }
        }

        // bug: for some reason, copying registry does not fully copy the 
        // values' contents. I am still manually copying again.
        private void copyVoice(string srcPath, string dstPath)
        {
            // copy root values
            copyRegValues(srcPath, dstPath);

            // copy subkey values

            // first obtain all subkeys in the given key
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(srcPath);
            if (key == null)
            {
                Log.e("Could not open: " + srcPath);
                return;
            }

            // then query all subkeys 
            string[] subFolders = key.GetSubKeyNames();

            // A token without subkeys has only its root values copied. With subkeys, only one
            // level is copied, since copyRegValues does not recurse.
            if (subFolders == null || subFolders.Length == 0)
            {
                // do nothing
                return;
            }

            // for each subkeys, copy values
            foreach (string subKeyName in subFolders)
            {
                if (subKeyName == null || subKeyName.Length == 0)
                {
                    continue;
                }
                // create full path for each subkey
                string srcSubKeyPath = srcPath + "\\" + subKeyName;
                string dstSubKeyPath = dstPath + "\\" + subKeyName;

                // copy values
                copyRegValues(srcSubKeyPath, dstSubKeyPath);
            }
        }

        private void copyRegValues(string srcPath, string dstPath)
        {
            // source key
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(srcPath);
            if(key == null)
            {
                Log.e("Could not open: " + srcPath);
                return;
            }

            // destination key
            RegistryKey newKey = Registry.LocalMachine.OpenSubKey(dstPath, true);
            Log.d("Creating " + dstPath);

            // An existing destination is opened writable and reused. Only a key created here sets
            // addedNewVoice, so rerunning the import on voices already copied reports nothing new.
            if (newKey == null)
            {
                // CreateSubKey also creates any missing parent keys along the path, so a token's
                // subkey can be created even when its root does not exist yet.
                newKey = Registry.LocalMachine.CreateSubKey(dstPath);
                if(newKey != null)
                {
                    addedNewVoice = true;
                }
            }

            if(newKey == null)
            { 
                Log.e("Could not create: " + dstPath);
                return;
            }
            // The destination key, opened or created above, is closed when this method returns.
            using RegistryKey openedKey = newKey;

            string[] valueNames = key.GetValueNames();
            // A source key with no values still leaves the destination key created.
            if (valueNames == null || valueNames.Length == 0)
            {
                // do nothing
                return;
            }

            foreach (string valueName in valueNames)
            {
                // An empty name is the key's default value, which GetValueNames lists as an empty
                // string; it is skipped, so the default value is not copied.
                if (valueName == null || valueName.Length == 0)
                {
                    continue;
                }

                // copy value
                // value type doesn't need to parse
                object valueContent = key.GetValue(valueName);

                Log.d("Create value: " + valueName + ": " + valueContent);
                // SetValue overwrites any value of the same name already in the destination.
                newKey.SetValue(valueName, valueContent);
            }
        }
    }
}

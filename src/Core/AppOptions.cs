/*
 * Exposes user-scoped application settings as properties on one shared instance. Each setter
 * writes through to Properties.Settings.Default and saves at once, so every change survives a
 * restart. The speech-voice members add logic on top of that. The stored voice name falls back to
 * the synthesizer's default when it is empty, and GetVoiceInformation resolves a name to an
 * installed voice's details, again falling back to the default voice.
 */
using System.Speech.Synthesis;

namespace WeTube.Core
{
    public class AppOptions
    {
        /// <summary>
        /// Created when the type is first used, and callers share this one object; all state lives
        /// in the settings store, so any other instance would see the same values.
        /// </summary>
        public static AppOptions instance = new AppOptions();

        public bool isBlockBannerAds
        {
            get
            {
                return Properties.Settings.Default.BlockBannerAds;
            }
            set
            {
                // Saving after each assignment persists the whole settings store at once, and the
                // same write-then-save pattern repeats in every setter below.
                Properties.Settings.Default.BlockBannerAds = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool isBlockVideoAds
        {
            get
            {
                return Properties.Settings.Default.BlockVideoAds;
            }
            set
            {
                Properties.Settings.Default.BlockVideoAds = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool isBlockAnnotation
        {
            get
            {
                return Properties.Settings.Default.BlockAnnotations;
            }
            set
            {
                Properties.Settings.Default.BlockAnnotations = value;
                Properties.Settings.Default.Save();
            }
        }

        public string preferredVideoQuality
        {
            get
            {
                return Properties.Settings.Default.PreferredVideoQuality;
            }
            set
            {
                Properties.Settings.Default.PreferredVideoQuality = value;
                Properties.Settings.Default.Save();
            }
        }

        public string speechVoice
        {
            get
            {
                // The stored default is an empty string, so on a fresh install this branch runs
                // and the system synthesizer's default voice name is returned without being
                // stored.
                string pref = Properties.Settings.Default.SpeechVoice;
                if (pref == null || pref.Length == 0)
                {
                    // A new synthesizer is created on each call just to read its default voice,
                    // and disposed at the end of this block.
                    using var speech = new SpeechSynthesizer();
                    pref = speech.Voice.Name;
                }
                return pref;
            }
            set
            {
                Properties.Settings.Default.SpeechVoice = value;
                Properties.Settings.Default.Save();
            }
        }

        public VoiceInfo GetCurrentVoice()
        {
            // Reads through the shared instance rather than this object; both read the same
            // settings store, so the result is the same.
            return GetVoiceInformation(instance.speechVoice);
        }

        public VoiceInfo GetVoiceInformation(string voiceName)
        {
            // default to the current voice
            VoiceInfo info = null;
            using var speech = new SpeechSynthesizer();
            // Matching is an exact, case-sensitive comparison against each installed voice name,
            // and the first match wins.
            foreach (InstalledVoice v in speech.GetInstalledVoices())
            {
                if (v.VoiceInfo.Name.Equals(voiceName))
                {
                    info = v.VoiceInfo;
                    break;
                }
            }

            // if no info
            if (info == null)
                info = speech.Voice;

            // If the name was empty, misspelled or not installed, the caller gets the
            // synthesizer's default voice rather than null.
            return info;
        }

        public bool isSubToSpeechEnabled
        {
            get
            {
                return Properties.Settings.Default.SubToSpeechEnabled;
            }
            set
            {
                Properties.Settings.Default.SubToSpeechEnabled = value;
                Properties.Settings.Default.Save();
            }
        }

        #region Download Items

        /// <summary>
        /// The download list is kept as one string, empty by default, and this class does not parse
        /// it.
        /// </summary>
        public string downloadItems
        {
            get
            {
                return Properties.Settings.Default.downloadItems;
            }
            set
            {
                Properties.Settings.Default.downloadItems = value;
                Properties.Settings.Default.Save();
            }
        }

        public bool isWhiteTheme
        {
            get
            {
                return Properties.Settings.Default.isWhiteTheme;
            }
            set
            {
                Properties.Settings.Default.isWhiteTheme = value;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #region Video Muxed or Video Only

        public bool isMuxedTracksOnly
        {
            get
            {
                return Properties.Settings.Default.IsMuxedTracksOnly;
            }
            set
            {
                Properties.Settings.Default.IsMuxedTracksOnly = value;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        #region Last Uri

        public string lastUri_NoLongerUsed
        {
            get
            {
                return Properties.Settings.Default.LastUri;
            }
            set
            {
                Properties.Settings.Default.LastUri = value;
                Properties.Settings.Default.Save();
            }
        }

        #endregion

        /// <summary>
        /// Empty until set, and kept in the same user settings store as the options above.
        /// </summary>
        public string licenseKey
        {
            get
            {
                return Properties.Settings.Default.LicenseKey;
            }
            set
            {
                Properties.Settings.Default.LicenseKey = value;
                Properties.Settings.Default.Save();
            }
        }
    }
}

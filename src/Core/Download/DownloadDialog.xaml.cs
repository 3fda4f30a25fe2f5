/*
 * A window that lets the user pick a video track and an audio track for one URL, then hands the
 * choice to the download manager. `youtubeUri` must be set before the window loads, because the
 * Loaded handler fetches stream metadata for it. Once the metadata arrives, the video list is
 * filled with either muxed streams or video-only streams, depending on the shared
 * `isMuxedTracksOnly` option. The audio list is then rebuilt from the chosen video track. The
 * selection handlers keep `videoTrack` and `audioTrack` current, and `UpdateUI` uses them to
 * enable OK and to show the estimated size and extension.
 */
using System.Windows;
using System.Collections.ObjectModel;
using YoutubeExplode.Models.MediaStreams;
using System.Net.Http;
using YoutubeExplode.Models;
using System.Management;
using System;
using System.Windows.Controls;

namespace WeTube.Core.Download
{
    public partial class DownloadDialog : Window
    {
        /// <summary>
        /// Both collections are bound as ItemsSource and are cleared and refilled in place, so the
        /// combo boxes follow every rebuild without being rebound.
        /// </summary>
        ObservableCollection<StreamInfoObject> videoTracks = new ObservableCollection<StreamInfoObject>();
        ObservableCollection<StreamInfoObject> audioTracks = new ObservableCollection<StreamInfoObject>();
        public string youtubeUri;

        /// <summary>
        /// Null means "no video". The placeholder entry built from `StreamInfoObject(null)` is
        /// mapped to null by the selection handler, so it never reaches this field.
        /// </summary>
        public StreamInfoObject videoTrack = null;
        public StreamInfoObject audioTrack = null;

        /// <summary>
        /// Stays null until `DownloadMetaData` succeeds. `InitDownloadOptions` and
        /// `setAudioTrackBasedOnVideo` dereference it, so they may only run after a successful
        /// fetch.
        /// </summary>
        MediaStreamsInfo mediaStreamInfo;
        public DownloadDialog()
        {
            InitializeComponent();

            comboVideoTrack.ItemsSource = videoTracks;
            comboAudioTrack.ItemsSource = audioTracks;

            Loaded += DownloadDialog_Loaded;

            checkboxMuxedTrackOnly.Click += CheckboxMuxedTrackOnly_Click;

            // Setting IsChecked from code does not raise Click, so the track lists are not rebuilt
            // here while the metadata is still missing.
            checkboxMuxedTrackOnly.IsChecked = AppOptions.instance.isMuxedTracksOnly;
            comboAudioTrack.SelectionChanged += ComboAudioTrack_SelectionChanged;
            comboVideoTrack.SelectionChanged += ComboVideoTrack_SelectionChanged;
            // Both tracks are still null here, so this call disables OK and the muxed checkbox
            // until metadata has loaded and a track is selected.
            UpdateUI();

            okButton.Click += OkButton_Click;
        }

        /// <summary>
        /// The dialog closes first and then starts the download. `startDownload` only reads fields
        /// of this object, and those stay set after closing.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            startDownload();
        }

        private void CheckboxMuxedTrackOnly_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it with true turns the indeterminate
            // state into false. The choice is written to the shared options, so later dialogs
            // start with it.
            AppOptions.instance.isMuxedTracksOnly = checkboxMuxedTrackOnly.IsChecked == true;
            InitDownloadOptions();
        }


        private void DownloadDialog_Loaded(object sender, RoutedEventArgs e)
        {
            DownloadMetaData();
        }

        /// <summary>
        /// The progress bar spins while the metadata request runs. On a null result only the error
        /// text is shown, the lists stay empty, and OK stays disabled.
        /// </summary>
        private async void DownloadMetaData()
        {
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            mediaStreamInfo = await MediaStreamsInfo.downloadMediaStreamsInfo(youtubeUri);
            progressBar.Visibility = Visibility.Hidden;
            if (mediaStreamInfo == null)
                textError.Visibility = Visibility.Visible;
            else
            {
                InitDownloadOptions();
            }
        }

        /// <summary>
        /// In muxed mode the video list holds only muxed streams and the audio combo is disabled.
        /// Otherwise it holds video-only streams plus a trailing "none" entry, which lets the user
        /// download audio alone.
        /// </summary>
        private void InitDownloadOptions()
        {
            checkboxMuxedTrackOnly.IsEnabled = true;
            videoTracks.Clear();
            bool isMuxedTrack = AppOptions.instance.isMuxedTracksOnly;
            var trackSet = isMuxedTrack ? mediaStreamInfo.muxedStreams : mediaStreamInfo.videoStreams;
            foreach (var track in trackSet)
            {
                videoTracks.Add(track);
            }

            if (!isMuxedTrack) videoTracks.Add(new StreamInfoObject(null));

            // Clearing the list and setting SelectedIndex both raise SelectionChanged. The handler
            // stores `videoTrack` and rebuilds the audio list, so the explicit call below repeats
            // that rebuild with the same state.
            if (comboVideoTrack.Items.Count > 0)
                comboVideoTrack.SelectedIndex = 0;

            comboAudioTrack.IsEnabled = !isMuxedTrack;
            setAudioTrackBasedOnVideo();
        }

        /// <summary>
        /// In muxed mode the audio list holds the selected muxed stream itself. Its rawInfo then
        /// equals the video track's, so `updateFileSize` counts the stream once.
        /// </summary>
        private void setAudioTrackBasedOnVideo()
        {
            audioTracks.Clear();
            if (AppOptions.instance.isMuxedTracksOnly)
            {
                var item = comboVideoTrack.SelectedItem as StreamInfoObject;
                audioTracks.Add(item);
                comboAudioTrack.SelectedIndex = 0;
                return;
            }

            // This reads the `videoTrack` field, which the video selection handler assigns before
            // calling here. The filter therefore always sees the current choice.
            bool bHasVideo = (videoTrack != null);

            // With no video, every audio stream is offered. With an mp4 video, only AAC streams
            // are offered. With any other container, only non-AAC streams are offered. For
            // example, a webm video track hides every AAC stream.
            bool bHasMp4 = bHasVideo && videoTrack.VideoFileExtension.Equals("mp4");
            audioTracks.Clear();
            foreach (var item in mediaStreamInfo.audioStreams)
            {
                if (!bHasVideo)
                {
                    audioTracks.Add(item);
                }
                else if (bHasMp4)
                {
                    if (item.ACodec == AudioEncoding.Aac)
                        audioTracks.Add(item);
                }
                else if (!bHasMp4)
                {
                    if (item.ACodec != AudioEncoding.Aac)
                        audioTracks.Add(item);
                }

            }
            // The trailing "none" entry lets the user drop audio. It is always added, so the count
            // check below is always true and the first entry gets selected.
            audioTracks.Add(new StreamInfoObject(null));
            if (audioTracks.Count > 0)
                comboAudioTrack.SelectedIndex = 0;
        }

        private void ComboAudioTrack_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var track = comboAudioTrack.SelectedItem as StreamInfoObject;
            // The placeholder entry means "no audio track" and is stored as null so the size and
            // download code only test for null.
            if (track != null && track.IsNull)
                track = null;
            this.audioTrack = track;
            UpdateUI();
        }

        private void ComboVideoTrack_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var track = comboVideoTrack.SelectedItem as StreamInfoObject;
            if (track != null && track.IsNull)
                track = null;
            // The field must be set before `setAudioTrackBasedOnVideo` runs, because the audio
            // filter reads it. Rebuilding the audio list raises the audio handler, which calls
            // `UpdateUI` again.
            this.videoTrack = track;
            UpdateUI();
            setAudioTrackBasedOnVideo();
        }

        private void UpdateUI()
        {
            // OK and the muxed checkbox are enabled only while at least one real track is chosen.
            // Choosing "none" in both combos disables them.
            bool bContinue = (videoTrack != null || audioTrack != null);
            okButton.IsEnabled = bContinue;
            checkboxMuxedTrackOnly.IsEnabled = bContinue;
            updateFileSize();
        }

        /// <summary>
        /// Binary units: 1 KB is 1024 bytes, 1 MB is 1024² bytes and 1 GB is 1024³ bytes.
        /// </summary>
        private static readonly double KB = Math.Pow(2.0, 10.0);
        private static readonly double MB = Math.Pow(2.0, 20.0);
        private static readonly double GB = Math.Pow(2.0, 30.0);

        /// <summary>
        /// The size is unknown (0) if any chosen track reports size 0. It is a single size when
        /// both selections share one raw muxed stream, and otherwise the sum of both. Example: a
        /// 52,428,800-byte video plus a 3,145,728-byte audio gives 55,574,528 bytes, shown as "Size
        /// 53.00 MB (.mp4)".
        /// </summary>
        private void updateFileSize()
        {
            bool bContinue = (videoTrack != null || audioTrack != null);

            double len = 0;
            string sizeText = "";

            if ((videoTrack != null && videoTrack.Size == 0) ||
                (audioTrack != null && audioTrack.Size == 0))
                len = 0;
            // if video track and audio track are path of same muxed track
            else if (videoTrack != null && audioTrack != null &&
                    videoTrack.rawInfo == audioTrack.rawInfo)
                len = videoTrack.Size;
            else
            {
                if (videoTrack != null)
                    len += videoTrack.Size;
                if (audioTrack != null)
                    len += audioTrack.Size;
            }
            
            // The comparisons are strict, so exactly 1024 bytes falls through to the byte case and
            // shows as "1024 B".
            if (len > GB)
                sizeText = (len / GB).ToString("N2") + " GB";
            else if (len > MB)
                sizeText = (len / MB).ToString("N2") + " MB";
            else if (len > KB)
                sizeText = (len / KB).ToString("N2") + " KB";
            else if (len > 0)
                sizeText = len.ToString() + " B";

            // "Unknown" appears only when a track is selected but no size could be computed. With
            // nothing selected, the text stays empty.
            if (sizeText.Length == 0 && bContinue) sizeText = "Unknown";

            if (sizeText.Length > 0)
                sizeText = "Size " + sizeText;

            if (bContinue)
            {
                // The extension comes from the video track when there is one, because the combined
                // output keeps the video container. Otherwise it comes from the audio track.
                string fileExt = null;
                if (videoTrack != null)
                    fileExt = videoTrack.VideoFileExtension;
                else if (audioTrack != null)
                    fileExt = audioTrack.AudioFileExtension;
                if (fileExt != null)
                    sizeText = sizeText + " (." + fileExt + ")";
            }

            textSize.Text = sizeText;
            textSize.Visibility = Visibility.Visible;
        }

        public void startDownload()
        {
            var title = mediaStreamInfo.title;
            // The app-wide progress object is passed along so each download can add its own
            // segments to the overall progress.
            var mainProgress = MainWindow.Current.weTubeController.allDownloadProgressInfo;
            DownloadManager.instance.startDownload(mediaStreamInfo, youtubeUri, title, videoTrack, audioTrack, mainProgress);
        }
    }
}

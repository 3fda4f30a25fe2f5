/*
 * Represents one download job: the fields it persists, its status, and the work of fetching,
 * combining and cleaning up its files. `Start` runs `TryToDownload`, which refreshes stream links
 * if needed and downloads the audio and then the video. When they are separate files it combines
 * them with ffmpeg into the downloads folder. It then deletes temporary files and sets the final
 * status. Each stage has a `DownloadProgressHandler` that owns one segment in this item's progress
 * and one in the app-wide progress, and these segments are removed at the end. Status changes are
 * raised on the main window's dispatcher so bindings for the button, text and icon color can
 * update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using YoutubeExplode.Models.MediaStreams;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace WeTube.Core.Download
{
    [DataContract]
    public partial class DownloadItem : IComparable<DownloadItem>, INotifyPropertyChanged
    {
        public const string ACTION_SHOW_IN_FOLDER = "downloadShowInFolder";
        public const string ACTION_VIEW_IMAGE = "downloadViewDownloaded";
        private const string ARG_DOWNLOAD_FILE_TOKEN = "downloadFileToken";

        /// <summary>
        /// Only [DataMember] members are stored: Newtonsoft.Json, which the manager saves the list
        /// with, follows the DataContract attributes too, so the stream objects are not stored.
        /// </summary>
        [DataMember]
        public string videoUrl;

        [DataMember]
        public string outputFile;

        /// <summary>
        /// The width, height and codec are stored so that a reloaded item can find the matching
        /// stream again. Audio-only items keep 0 here, which `IsAudioOnly` relies on.
        /// </summary>
        [DataMember]
        public int width;
        [DataMember]
        public int height;

        [DataMember]
        public VideoEncoding vcodec;

        /// <summary>
        /// Stays 0 when no audio track was chosen, which makes the refresh skip the audio search.
        /// </summary>
        [DataMember]
        public long bitrate;
        [DataMember]
        public AudioEncoding acodec;

        /// <summary>
        /// `CompareTo` sorts items by this value.
        /// </summary>
        [DataMember]
        public DateTime startTime;

        [DataMember]
        public string title;

        /// <summary>
        /// The setter does not raise a change for Status itself. It raises changes for the four
        /// properties derived from it, so those bindings refresh together.
        /// </summary>
        [DataMember]
        public DownloadStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(ButtonText));
                OnPropertyChanged(nameof(ButtonVisible));
                OnPropertyChanged(nameof(ImageColor));
            }
        }

        /// <summary>
        /// This field has no DataMember attribute, so it is not stored. A reloaded item gets a
        /// fresh instance from this initializer.
        /// </summary>
        public ProgressInfo progressInfo = new ProgressInfo();

        /// <summary>
        /// Assigned from the main window's controller at the start of every attempt.
        /// </summary>
        public ProgressInfo allProgressInfo;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised at the end of every attempt that gets past the stream check, whatever its
        /// outcome. An attempt that stops early because no stream exists does not raise it.
        /// </summary>
        public event EventHandler OnFinished;

        public StreamInfoObject videoStream;
        public StreamInfoObject audioStream;

        /// <summary>
        /// A new source is created for every `Start`, so a restarted download is not affected by an
        /// earlier cancel. `Cancel` does nothing before the first `Start`.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        // non serializable
        DownloadStatus _status;
        /// <summary>
        /// Set by the manager for new downloads. It is not stored, so a reloaded item starts with
        /// null and the refresh fetches fresh info.
        /// </summary>
        internal MediaStreamsInfo mediaStreamInfo;

        ButtonActionCommand _actionCommand;
        DeleteActionCommand _deleteCommand;

        public DownloadItem()
        {
            _actionCommand = new ButtonActionCommand(this);
            _deleteCommand = new DeleteActionCommand(this);
        }

        public int CompareTo(DownloadItem other)
        {
            return startTime.CompareTo(other.startTime);
        }

        /// <summary>
        /// Normal path: Init, then Downloading, then Processing (only when combining), then
        /// Completed. Canceled and Error are end states, and from them the item button restarts the
        /// download.
        /// </summary>
        public enum DownloadStatus
        {
            Init,
            Downloading,
            Processing,
            Completed,
            Canceled,
            Error
        };


        /// <summary>
        /// Bound to the item's main button. It always allows execution and never raises
        /// CanExecuteChanged, so what it does depends only on the current status.
        /// </summary>
        public class ButtonActionCommand : ICommand
        {
            DownloadItem downloadItem;

            public event EventHandler CanExecuteChanged;

            public ButtonActionCommand(DownloadItem item)
            {
                downloadItem = item;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                downloadItem.DoButtonAction();
            }
        }

        public class DeleteActionCommand : ICommand
        {
            DownloadItem downloadItem;

            public event EventHandler CanExecuteChanged;

            public DeleteActionCommand(DownloadItem item)
            {
                downloadItem = item;
            }

            public bool CanExecute(object parameter)
            {
                return true;
            }

            public void Execute(object parameter)
            {
                downloadItem.Delete();
            }
        }



        /// <summary>
        /// Gets fresh stream info when the cached info is missing or expired, then picks the video
        /// stream with the same resolution and codec and the audio stream with the same bitrate and
        /// codec. Any failure is swallowed, which leaves the streams as they were; with neither,
        /// the caller then reports Error.
        /// </summary>
        private async Task refreshStreamsInfoAsync()
        {
            // Nothing is fetched while cached info exists and has not expired, so the streams
            // chosen in the dialog are kept.
            if (mediaStreamInfo != null && !mediaStreamInfo.IsExpired()) return;
            if (videoUrl == null) return;
            try
            {
                mediaStreamInfo = await MediaStreamsInfo.downloadMediaStreamsInfo(videoUrl);
                // Both dimensions must be known before a video stream is searched for. The first
                // stream that matches all three values wins.
                if (width > 0 && height > 0)
                {
                    foreach (var item in mediaStreamInfo.videoStreams)
                    {
                        // The set holds muxed streams too, so the stream's own properties are read.
                        if (item.Width == width && item.Height == height && item.VCodec == vcodec)
                        {
                            // found
                            this.videoStream = item;
                            break;
                        }
                    }
                }

                // The first audio stream with the same bitrate and codec wins. If none matches,
                // the previous `audioStream` is kept.
                if (bitrate > 0)
                {
                    foreach (var item in mediaStreamInfo.audioStreams)
                    {
                        if (item.Bitrate == bitrate && item.ACodec == acodec)
                        {
                            // found
                            this.audioStream = item;
                            break;
                        }
                    }
                }
            }
            catch
            {

            }
        }

        private void SetOutputFilePath(string filepath)
        {
            outputFile = filepath;
        }

        /// <summary>
        /// Once any stage sets Error or Canceled, this returns false, and every later stage is
        /// skipped.
        /// </summary>
        bool canContinue()
        {
            return !(_status == DownloadStatus.Error || _status == DownloadStatus.Canceled);
        }

        /// <summary>
        /// When a cancel was requested during the attempt, nothing follows. Otherwise
        /// `NotifyDownloadedFile` runs whenever the attempt returned true.
        /// </summary>
        public async void Start()
        {
            this.cancellationTokenSource = new CancellationTokenSource();
            int tried = 0;
            bool ret = await TryToDownload();
            if (cancellationTokenSource.IsCancellationRequested) return;
            if (ret)
            {
                NotifyDownloadedFile();
            }
            else
            {
                tried++;
            }
        }
        public async Task<bool> TryToDownload()
        {
            // Stream selection decides the plan. Video with separate audio means both are
            // downloaded to temporary files and combined. Video only, or a muxed stream, means a
            // direct download to the downloads folder. Audio only means a direct audio download.
            this.allProgressInfo = MainWindow.Current.weTubeController.allDownloadProgressInfo;
            // retrieve mediaStreamInfo again for updated link; the refresh returns at once while
            // the cached info is still valid, and after reloading from storage there is none.
            await refreshStreamsInfoAsync();

            // This path returns before any handler is created or `OnFinished` is raised, so only
            // the status change reaches the UI.
            if (videoStream == null && audioStream == null)
            {
                Status = DownloadStatus.Error;
                return false;
            }

            Status = DownloadStatus.Init;

            bool hasAudioAndVideo = (videoStream != null && audioStream != null);

            // The field can be null after deserialization if the stored data had no progress info.
            if (progressInfo == null) progressInfo = new ProgressInfo();

            bool withAudio = false;
            bool withVideo = false;
            bool withCombining = false;
            bool muxedVideoAudio = false;

            DownloadProgressHandler audioProgressHandler = null;
            DownloadProgressHandler videoProgressHandler = null;
            DownloadProgressHandler combineFilesProgressHandler = null;
            List<DownloadProgressHandler> progressHandlers = new List<DownloadProgressHandler>();

            if (videoStream != null)
            {
                videoProgressHandler = new DownloadProgressHandler(allProgressInfo, progressInfo);
                progressHandlers.Add(videoProgressHandler);
                withVideo = true;
            }
            if (audioStream != null)
            {
                if (videoStream != null && videoStream.IsMuxed && videoStream.Equals(audioStream))
                {
                    // audioStream and videoStream are the same media based on dowloaded rawInfo
                    // despite videoStream is muxed, we need to continue to post-process
                    // extraction of audio because the audioStream that user selected has
                    // different format to the one that has been retrieved in muxedStream.
                    // We set audioStream to null so when downloading, it will be assumed
                    // that user has selected a muxed format.
                    // Later, when extracting audio, user selection from audioStream will be used.
                    audioStream = null;
                    muxedVideoAudio = true;
                }
                withAudio = true;
            }
            else if (videoStream.IsMuxed)
            {
                // muxed video and audio, we process it as separate video and audio
                muxedVideoAudio = true;
                withAudio = true;
            }

            // An audio progress segment exists only when audio is downloaded as its own file.
            if (withAudio && !muxedVideoAudio)
            {
                audioProgressHandler = new DownloadProgressHandler(allProgressInfo, progressInfo);
                progressHandlers.Add(audioProgressHandler);
            }

            // Combining is needed only when there is a video file and a separate audio file. A
            // muxed stream already carries its audio.
            if (withVideo)
            {
                // if we don't have mp4 audio, we need to combine it.
                if (withAudio && !muxedVideoAudio)
                {
                    withCombining = true;
                }
            }

            if (withCombining)
            {
                combineFilesProgressHandler = new DownloadProgressHandler(allProgressInfo, progressInfo);
                progressHandlers.Add(combineFilesProgressHandler);
            }

            bool audioOnly = !withVideo;

            // Holds only temporary files whose download finished. They are removed in the
            // background after all stages have run.
            List<string> deleteFiles = new List<string>();

            Status = DownloadStatus.Downloading;

            // do the download
            string downloadFolder = FileUtils.getDownloadsFolder();
            string dataFolder = FileUtils.getLocalApplicationDataFolder();
            // The title is made safe for a file name before it becomes the visible output name.
            // Temporary files use a new GUID name in the app data folder instead.
            string titleFilenameSafe = FileUtils.toSafeFileName(title);
            string audioFile = null;
            string storageFile;
            if (canContinue() && withAudio && !muxedVideoAudio)
            {
                try
                {
                    if (audioOnly)
                    {
                        // if only audio track is the destination. No video
                        storageFile = System.IO.Path.Combine(downloadFolder, titleFilenameSafe + "." + audioStream.AudioFileExtension);
                    }
                    else
                    {
                        // still neeed video, so audio is just temporary
                        storageFile = System.IO.Path.Combine(dataFolder, System.Guid.NewGuid().ToString() + "." + audioStream.AudioFileExtension);
                    }
                    storageFile = FileUtils.toUniqueFilePath(storageFile);
                    Log.d("Downloading audio to " + storageFile);
                    // The cancellation token reaches the download call, and a cancel ends in the
                    // OperationCanceledException handler below, which sets Canceled.
                    await DownloadManager.youtubeClient.DownloadMediaStreamAsync(audioStream.rawInfo, storageFile, audioProgressHandler, cancellationTokenSource.Token);
                    audioFile = storageFile;
                    // An audio-only download is the final output and is recorded as such. In a
                    // combined download the audio file is only an input to ffmpeg and is deleted
                    // later.
                    if (!audioOnly)
                    {
                        // audio stored in temp folder, 
                        deleteFiles.Add(audioFile);
                    }
                    else
                    {
                        SetOutputFilePath(storageFile);
                    }
                    storageFile = null;
                }
                catch (OperationCanceledException)
                {
                    Status = DownloadStatus.Canceled;
                }
                catch (Exception e)
                {
                    Log.d("*** Audio Download Error: " + e.StackTrace);
                    Status = DownloadStatus.Error;
                }
            }

            string videoFile = null;

            // This runs after the audio stage and is skipped if that stage failed or was canceled.
            if (canContinue() && withVideo)
            {
                try
                {
                    // If the files will be combined, the video goes to a temporary GUID file.
                    // Otherwise it is saved straight to the downloads folder under the title.
                    if (withCombining)
                    {
                        // if need combining, store in temp folder, so video is just temporary
                        storageFile = System.IO.Path.Combine(dataFolder, System.Guid.NewGuid().ToString() + "." + videoStream.VideoFileExtension);
                    }
                    else
                    {
                        storageFile = System.IO.Path.Combine(downloadFolder, titleFilenameSafe + "." + videoStream.VideoFileExtension);
                    }
                    videoFile = FileUtils.toUniqueFilePath(storageFile);
                    Log.d("Downloading video to " + videoFile);
                    await DownloadManager.youtubeClient.DownloadMediaStreamAsync(videoStream.rawInfo, videoFile, videoProgressHandler, cancellationTokenSource.Token);
                    if (withCombining)
                    {
                        deleteFiles.Add(videoFile);
                    }
                    else
                    {
                        SetOutputFilePath(videoFile);
                    }
                }
                catch (OperationCanceledException)
                {
                    Status = DownloadStatus.Canceled;
                }
                catch (Exception e)
                {
                    Log.d("Video Download Error: " + e.StackTrace);
                    Status = DownloadStatus.Error;
                }
            }

            // Skipped after a failed or canceled download stage; otherwise Status is switched to
            // Processing here.
            if (canContinue() && withCombining)
            {
                Status = DownloadStatus.Processing;

                // The combined result takes the title name and the video extension, in the
                // downloads folder.
                storageFile = titleFilenameSafe + "." + videoStream.VideoFileExtension;
                storageFile = System.IO.Path.Combine(downloadFolder, storageFile);
                storageFile = FileUtils.toUniqueFilePath(storageFile);

                string audio_file = "";
                // prefer to combine from audioFie, if not combine from videoStream if it has muxed
                if (audioFile != null)
                    audio_file = audioFile;
                else if (videoStream.IsMuxed)
                    audio_file = videoFile;
                try
                {
                    // `combineFiles` returns true when ffmpeg succeeds, and then this becomes the
                    // output path. Returning false counts as an error.
                    if (await combineFiles(videoFile, audio_file, storageFile, combineFilesProgressHandler, cancellationTokenSource.Token))
                    {
                        SetOutputFilePath(storageFile);
                    }
                    else
                    {
                        Status = DownloadStatus.Error;
                    }

                }
                catch (OperationCanceledException)
                {
                    Status = DownloadStatus.Canceled;
                }
                catch (Exception e)
                {
                    Log.d("Combination Error: " + e.StackTrace);
                    Status = DownloadStatus.Error;
                }
                ((IProgress<double>)combineFilesProgressHandler).Report(1);
            }


            // delete temp files
            Task tempDeleteTask = new Task(files =>
            {
                var filesToDelete = files as List<string>;
                Log.d("Deleting files...");
                foreach (var file in filesToDelete)
                {
                    Log.d("Deleting " + file);
                    try
                    {
                        FileUtils.deleteFile(file);
                    }
                    catch
                    {

                    }
                }
            }, deleteFiles);
            tempDeleteTask.Start();


            //Completed
            foreach (var progressHandler in progressHandlers)
            {
                allProgressInfo.RemoveSegment(progressHandler.allProgressSegmentId);
                this.progressInfo.RemoveSegment(progressHandler.progressSegmentId);
            }

            // Completed is set only when no stage reported Error or Canceled.
            if (canContinue())
                Status = DownloadStatus.Completed;

            OnFinished?.Invoke(this, null);

            // Returns false only for Error. A canceled attempt returns true, and `Start` tests the
            // cancellation before it uses the result.
            if (_status == DownloadStatus.Error) return false;
            return true;
        }

        /// <summary>
        /// Runs ffmpeg on a thread-pool thread and copies the streams without re-encoding. `-y`
        /// overwrites the output. For separate files the arguments look like `-i "v.mp4" -i "a.m4a"
        /// -c copy -y -map 0:v:0 -map 1:a:0 "out.mp4"`, which takes the first video stream of the
        /// first input and the first audio stream of the second input. For a muxed video only one
        /// input is given, and its audio is mapped as 0:a.
        /// </summary>
        Task<bool> combineFiles(string videoFile, string audioFile, string vOutputFile, IProgress<double> reporter, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                // combining and get the output
                string ffmpeg = FileUtils.getExeDir("ffmpeg.exe");
                // The executable path is quoted so that it still works when it contains spaces.
                ffmpeg = "\"" + ffmpeg + "\"";

                string audio;

                if (videoStream.IsMuxed)
                    audio = "0:a";
                else
                    audio = "1:a:0";

                string args = "-i \"" + videoFile + "\"";
                if (!videoStream.IsMuxed)
                    args += " -i \"" + audioFile + "\"";
                args += " -c copy -y -map 0:v:0 -map " + audio + " \"" + vOutputFile + "\" ";

                Log.i("Calling ffmpeg with args " + args);

                // The output path, the progress reporter, the title and the token are passed on.
                // The boolean result becomes the task result.
                bool ret = FileUtils.execPluginBackground(ffmpeg, args, out _, vOutputFile, reporter, title,
                    ct);

                Log.i("Returned from ffmpeg with value " + ret);
                return ret;
            });
        }

        public void Cancel()
        {
            // Cancel(true) asks for the first callback exception to be thrown. The running stages
            // turn a cancel into the Canceled status through their OperationCanceledException
            // handlers.
            if (cancellationTokenSource != null)
            {
                Log.d("Canceling the task...");
                cancellationTokenSource.Cancel(true);
            }
        }

        /// <summary>
        /// An item counts as audio-only when neither dimension was stored. That happens when no
        /// video stream was chosen.
        /// </summary>
        bool IsAudioOnly()
        {
            return width <= 0 && height <= 0;
        }

        public string IconKind
        {
            get
            {
                string iconKind = "FileVideoOutline";
                if (IsAudioOnly())
                    iconKind = "FileMusicOutline";
                return iconKind;
            }
        }
        public Visibility ButtonVisible
        {
            get
            {
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The labels match what `DoButtonAction` does for each status: open a finished file,
        /// restart after a cancel or error, and cancel otherwise.
        /// </summary>
        public string ButtonText
        {
            get
            {
                switch (_status)
                {
                    case DownloadStatus.Completed:
                        return "Open";
                    case DownloadStatus.Canceled:
                    case DownloadStatus.Error:
                        return "Restart";
                }
                return "Cancel";
            }
        }

        public string StatusText
        {
            get
            {
                switch (_status)
                {
                    case DownloadStatus.Init:
                        return "";
                    case DownloadStatus.Downloading:
                        return "Downloading";
                    case DownloadStatus.Processing:
                        return "Processing";
                    case DownloadStatus.Completed:
                        return "Completed";
                    case DownloadStatus.Canceled:
                        return "Canceled";
                    case DownloadStatus.Error:
                        return "Error";
                    default:
                        return "";
                }
            }
        }


        /// <summary>
        /// Pressing the button in Canceled or Error status calls `Start` again, which fetches
        /// stream info again and creates a new cancellation source.
        /// </summary>
        void DoButtonAction()
        {
            Log.d("Doing the action: " + _status.ToString());
            switch (_status)
            {
                case DownloadStatus.Completed:
                    OpenDownloadedFile();
                    break;
                case DownloadStatus.Canceled:
                case DownloadStatus.Error:
                    Start();
                    break;
                default:
                    Cancel();
                    break;
            }
        }

        public ButtonActionCommand ButtonCommand
        {
            get
            {
                return _actionCommand;
            }
        }

        /// <summary>
        /// Running work is canceled before the item leaves the manager's list, and the list is
        /// saved right away so that the removal is persisted.
        /// </summary>
        void Delete()
        {
            if (_status == DownloadStatus.Init || _status == DownloadStatus.Downloading || _status == DownloadStatus.Processing)
            {
                Cancel();
            }
            DownloadManager.instance.downloadItems.Remove(this);
            DownloadManager.instance.Save();
        }
        public DeleteActionCommand DeleteCommand
        {
            get
            {
                return _deleteCommand;
            }
        }

        /// <summary>
        /// The handler is captured first and then invoked through BeginInvoke on the main window's
        /// dispatcher, because status changes come from the download code. Exceptions thrown by the
        /// handler are swallowed.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            Log.d("Calling property change: " + name);
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                MainWindow.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        handler(this, new PropertyChangedEventArgs(name));
                    }catch(Exception)
                    {

                    }
                }));
            }
            
        }

        /// <summary>
        /// Finished items are drawn in blue. Other items use gray on the white theme and white
        /// otherwise. A new brush is created on every get.
        /// </summary>
        public SolidColorBrush ImageColor
        {
            get
            {
                Color clLight = Color.FromArgb(255, 96, 96, 96);
                Color clDark = Colors.White;
                Color clDownloaded = Color.FromArgb(255, 6, 95, 212);
                Color cl;
                if (_status == DownloadStatus.Completed)
                    cl = clDownloaded;
                else
                    cl = (AppOptions.instance.isWhiteTheme) ? clLight : clDark;
                return new SolidColorBrush(cl);
            }
        }

        public string Title
        {
            get
            {
                return title;
            }
        }

        public ProgressInfo Progress
        {
            get
            {
                return progressInfo;
            }
        }

        public void ShowDownloadedFiles()
        {
            Log.d("Showing download file: " + outputFile);
            // Only finished items with a recorded output path are shown. Errors are logged and not
            // thrown.
            if (_status == DownloadStatus.Completed && outputFile != null)
            {
                try
                {
                    FileUtils.showFileInFolder(outputFile);
                }
                catch (Exception e)
                {
                    Log.d("Error while opening file: " + e.Message);
                }
            }
        }
        public void OpenDownloadedFile()
        {
            // Does nothing unless the item is finished and has an output path. Failures to open
            // the file are ignored.
            if (_status == DownloadStatus.Completed && outputFile != null)
            {
                try
                {
                    FileUtils.openFileWithSystem(outputFile);
                }
                catch
                {

                }
            }
        }

        private void ShowInFolderAction()
        {
            ShowDownloadedFiles();
        }

        /// <summary>
        /// Each instance adds one segment to the app-wide progress and one to the item's progress
        /// when it is constructed. It then mirrors every reported value into both, and
        /// `TryToDownload` removes the segments by their stored ids when it finishes.
        /// </summary>
        class DownloadProgressHandler : Progress<double>
        {
            ProgressInfo allProgressInfo;
            ProgressInfo progressInfo;
            public int progressSegmentId;
            public int allProgressSegmentId;

            public DownloadProgressHandler(ProgressInfo allProgressInfo, ProgressInfo progressInfo)
            {
                this.allProgressInfo = allProgressInfo;
                this.progressInfo = progressInfo;

                allProgressSegmentId = allProgressInfo.AddSegment();
                progressSegmentId = progressInfo.AddSegment();
            }

            protected override void OnReport(Double value)
            {
                // The base call keeps the ProgressChanged event of Progress working alongside the
                // segment updates.
                base.OnReport(value);
                allProgressInfo.UpdateProgress(allProgressSegmentId, value);
                progressInfo.UpdateProgress(progressSegmentId, value);
            }
        }
    }
}

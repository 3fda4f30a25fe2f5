/*
 * Callback contract for receiving a Subtitles object once subtitles become available.
 */
namespace WeTube.Core.Subtitle
{
    interface OnSubtitlesAvailableListener
    {
        void OnSubtitlesAvailable(Subtitles subtitles);
    }
}

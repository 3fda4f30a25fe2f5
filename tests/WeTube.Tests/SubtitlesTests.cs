/*
 * Runs an HttpListener on a free loopback port that answers paths ending in timedtext with a fixed
 * XML transcript and every other path with a page embedding a JSON-escaped captions list, then
 * drives SubProcessor against it. Results come back through OnSubtitlesAvailable into a
 * TaskCompletionSource that FetchSubtitles waits on. The tests check which track and translation
 * are requested, recorded from the timed-text query string. They also check that cue text is
 * expected without markup, entities or bracketed notes, that lookup by milliseconds finds cues,
 * and that dot-decimal times parse under a comma culture.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WeTube.Core.Subtitle;
using Xunit;

namespace WeTube.Tests
{
    /// <summary>
    /// Serves a video page and its timed text on 127.0.0.1, as the video site would.
    /// </summary>
    public class SubtitlesTests : IDisposable, OnSubtitlesAvailableListener
    {
        /// <summary>
        /// The cue text is escaped twice: XML decoding yields &lt;i&gt;Hello&lt;/i&gt; it&amp;#39;s
        /// me[Music], so tags, the HTML entity and [Music] still have to be handled to reach Hello
        /// it's me.
        /// </summary>
        private const string TimedText = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><transcript>"
            + "<text start=\"0\" dur=\"1\">Intro</text>"
            + "<text start=\"1.5\" dur=\"2\">&lt;i&gt;Hello&lt;/i&gt; it&amp;#39;s me[Music]</text>"
            + "<text start=\"4\" dur=\"2\">Second line</text>"
            + "</transcript>";

        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        /// <summary>
        /// TrySetResult keeps the first delivered subtitles and ignores any later callback.
        /// </summary>
        private readonly TaskCompletionSource<Subtitles> received = new TaskCompletionSource<Subtitles>();
        /// <summary>
        /// Holds the query of the latest timed-text request, for example ?v=abc&amp;lang=en.
        /// </summary>
        private string timedTextQuery;

        public SubtitlesTests()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so that
            // HttpListener can claim the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            root = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(root);
            listener.Start();
            // Serve runs in the background for the whole test and is not awaited.
            Task.Run(Serve);
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends the Serve
            // loop.
            listener.Close();
        }

        public void OnSubtitlesAvailable(Subtitles subtitles)
        {
            received.TrySetResult(subtitles);
        }

        private string Track(string lang, string name, string kind)
        {
            return "{\\\"baseUrl\\\":\\\"" + root + "api/timedtext?v=abc\\u0026lang=" + lang + "\\\","
                + "\\\"name\\\":{\\\"simpleText\\\":\\\"" + name + "\\\"},"
                + (kind == null ? "" : "\\\"kind\\\":\\\"" + kind + "\\\",")
                + "\\\"languageCode\\\":\\\"" + lang + "\\\"}";
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                if (context.Request.Url.AbsolutePath.EndsWith("timedtext"))
                {
                    timedTextQuery = context.Request.Url.Query;
                    body = TimedText;
                }
                else
                {
                    body = "<html><script>var player = \"{\\\"captions\\\":{\\\"captionTracks\\\":["
                        + Track("fr", "French - Default", null) + ","
                        + Track("en", "English (auto-generated)", "asr") + ","
                        + Track("en", "English - Default", null)
                        + "],\\\"audioTracks\\\":[]}}\";</script></html>";
                }
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the response sends the body and ends the request.
                context.Response.Close();
            }
        }

        private Subtitles FetchSubtitles(string languageCode)
        {
            var processor = new SubProcessor();
            processor.languageCode = languageCode;
            // The call is not awaited; the result arrives on another thread through
            // OnSubtitlesAvailable.
            processor.GetSubtitlesAsync(root + "watch?v=abc", this);
            // The 20-second bound makes the test fail instead of hanging if no subtitles ever
            // arrive.
            Assert.True(received.Task.Wait(TimeSpan.FromSeconds(20)), "no subtitles arrived");
            return received.Task.Result;
        }

        [Fact]
        public void ReadsTheDefaultTrackInTheWantedLanguageAndFindsTheCueAtATime()
        {
            var subtitles = FetchSubtitles("en-US");

            // Asking for en-US selects an English track with no tlang added.
            Assert.Equal("?v=abc&lang=en", timedTextQuery);
            // 2000 ms falls in the cue from 1.5 s to 3.5 s, and 4000 ms falls in the cue from 4 s
            // to 6 s.
            Assert.Equal("Hello it's me", subtitles.getSubItem(2000).text);
            Assert.Equal("Second line", subtitles.getSubItem(4000).text);
            Assert.Null(subtitles.getSubItem(500));
        }

        [Fact]
        public void ReadsTheDotDecimalTimesUnderACommaCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            var defaultCulture = CultureInfo.DefaultThreadCurrentCulture;
            // de-DE uses a comma decimal separator. Setting both the current culture and the
            // default thread culture also covers threads the processor starts, and start="1.5"
            // must still read as 1.5 seconds.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("Hello it's me", FetchSubtitles("en-US").getSubItem(2000).text);
            }
            finally
            {
                // Restoring both cultures in finally keeps the German culture from leaking into
                // other tests.
                CultureInfo.CurrentCulture = culture;
                CultureInfo.DefaultThreadCurrentCulture = defaultCulture;
            }
        }

        [Fact]
        public void AsksForATranslationWhenTheLanguageHasNoTrack()
        {
            FetchSubtitles("de-DE");

            // No German track exists, so the first listed track (French) is expected to be
            // requested with tlang=de.
            Assert.Equal("?v=abc&lang=fr&tlang=de", timedTextQuery);
        }
    }
}

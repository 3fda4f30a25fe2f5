/*
 * Fetches a YouTube video page, pulls the caption track list out of the embedded player data, and
 * picks one track for the wanted language. It then downloads that track's XML and groups the cues
 * into 10-second buckets. The chain runs on a thread-pool task started by GetSubtitlesAsync. The
 * result is stored in subtitles and passed to the listener given to that call. The language comes
 * from languageCode when it is set, and otherwise from the culture of the current speech voice.
 * Exceptions anywhere in the chain are logged and produce no callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace WeTube.Core.Subtitle
{
    class SubProcessor
    {
        readonly HttpClient httpClient = new HttpClient();

        public Subtitles subtitles;

        /// <summary>
        /// Bucket width in milliseconds (10,000). For example, a cue starting at 25,300 ms goes
        /// into key 2.
        /// </summary>
        public static readonly int SEGMENT_TIME = 10 * 1000;

        /// <summary>
        /// When this is null, the culture of the speech voice decides the subtitle language.
        /// </summary>
        public string languageCode;

        private OnSubtitlesAvailableListener listener;

        /// <summary>
        /// Returns immediately. The listener is called later from the background chain, and only if
        /// a track is found and parsed.
        /// </summary>
        public void GetSubtitlesAsync(String videoLink, OnSubtitlesAvailableListener listener)
        {
            this.listener = listener;
            downloadSubtitles(videoLink);
        }

        private void downloadSubtitles(string videoLink)
        {
            // new Task followed by Start queues the work on the thread pool, so the HTML download
            // happens off the caller's thread.
            new Task(() =>
            {
                downloadSubtitlesAsync(videoLink).ConfigureAwait(false);
            }).Start();
        }

        public async Task downloadSubtitlesAsync(String videoLink)
        {
            try
            {
                Log.d("Downloading YouTube html...");
                var html = await httpClient.GetStringAsync(videoLink);
                // Matches the text captionTracks\": including the backslash, because the caption
                // list appears in the page as an escaped JSON string inside script.
                var findString = "\"captionTracks\\\":";
                if (html != null)
                {
                    var index = html.IndexOf(findString);
                    if (index >= 0)
                    {
                        // The list ends where the escaped audioTracks key starts. The text between
                        // the two markers, with any trailing comma removed, is the JSON array
                        // still in escaped form, and Regex.Unescape turns sequences such as \"
                        // back into plain quotes.
                        var endIndex = html.IndexOf("\\\"audioTracks\\\"", index);
                        if (endIndex > index)
                        {
                            var json = html.Substring(index + findString.Length, endIndex - index - findString.Length);
                            if (json != null)
                            {
                                json = json.Trim();
                                if (json.EndsWith(","))
                                {
                                    json = json.Substring(0, json.Length - 1);
                                }
                                json = System.Text.RegularExpressions.Regex.Unescape(json);
                                await parseSubtitlesInfo(json);
                            }
                        }
                    }
                }
            } 
            catch (Exception e)
            {
                Log.e("Could not get subtitles: " + e.Message);
            }
        }

        /// <summary>
        /// Reduces a locale to a track language code. zh-CN and zh-SG become zh-Hans, any other zh-
        /// locale becomes zh-Hant, and everything else keeps only the part before the first '-', so
        /// "en-US" gives "en" and "fr" stays "fr".
        /// </summary>
        string getYouTubeLanguage(string localeID)
        {
            if (localeID.StartsWith("zh-"))
            {
                if (localeID.Equals("zh-CN") || localeID.Equals("zh-SG"))
                {
                    return "zh-Hans";
                }
                else
                {
                    return "zh-Hant";
                }
            }
            else
            {
                return localeID.Split('-')[0];
            }
        }

        /// <summary>
        /// Kept apart so that parseSubtitlesInfo loads no System.Speech type when languageCode is
        /// set.
        /// </summary>
        string getVoiceCultureName()
        {
            return AppOptions.instance.GetCurrentVoice().Culture.Name;
        }

        /// <summary>
        /// Chooses one track using six passes, each tried only when the earlier passes found
        /// nothing. The order is: a track in the wanted language whose JSON contains " -
        /// Default\"", then a wanted-language track not of kind "asr", then any wanted-language
        /// track, then the default track in any language, then any non-asr track, then the first
        /// track. The last three passes set needTranslate.
        /// </summary>
        async Task parseSubtitlesInfo(String jsonString)
        {
            Log.d("Parsing subtitles information...");
            var arr = Newtonsoft.Json.Linq.JArray.Parse(jsonString);
            if (arr == null)
            {
                return;
            }
            var lang = languageCode == null ? getVoiceCultureName() : languageCode;
            lang = getYouTubeLanguage(lang);
            String baseUrl = null;
            bool needTranslate = false;
            foreach(var token in arr)
            {
                var item = (Newtonsoft.Json.Linq.JObject) token;
                // The default marker is searched in the whole serialized item, so it can match in
                // any string field that ends with " - Default".
                if (item.GetValue("languageCode").ToString().Equals(lang) && item.ToString().Contains(" - Default\""))
                {
                    baseUrl = item.GetValue("baseUrl").ToString();
                    break;
                }
            }
            if (baseUrl == null)
            {
                foreach (var token in arr)
                {
                    var item = (Newtonsoft.Json.Linq.JObject) token;
                    if (item.GetValue("languageCode").ToString().Equals(lang))
                    {
                        if (!item.ContainsKey("kind") || !"asr".Equals(item.GetValue("kind").ToString()))
                        {
                            baseUrl = item.GetValue("baseUrl").ToString();
                            break;
                        }
                    }
                }
            }
            if (baseUrl == null)
            {
                foreach (var token in arr)
                {
                    var item = (Newtonsoft.Json.Linq.JObject)token;
                    if (item.GetValue("languageCode").ToString().Equals(lang))
                    {
                        baseUrl = item.GetValue("baseUrl").ToString();
                        break;
                    }
                }
            }
            if (baseUrl == null)
            {
                foreach (var token in arr)
                {
                    var item = (Newtonsoft.Json.Linq.JObject)token;
                    if (item.ToString().Contains(" - Default\""))
                    {
                        baseUrl = item.GetValue("baseUrl").ToString();
                        needTranslate = true;
                        break;
                    }
                }
            }
            if (baseUrl == null)
            {
                foreach (var token in arr)
                {
                    var item = (Newtonsoft.Json.Linq.JObject)token;
                    if (!item.ContainsKey("kind") || !"asr".Equals(item.GetValue("kind").ToString()))
                    {
                        baseUrl = item.GetValue("baseUrl").ToString();
                        needTranslate = true;
                        break;
                    }
                }
            }
            if (baseUrl == null)
            {
                foreach (var token in arr)
                {
                    var item = (Newtonsoft.Json.Linq.JObject)token;
                    baseUrl = item.GetValue("baseUrl").ToString();
                    needTranslate = true;
                    break;
                }
            }
            if (baseUrl == null)
            {
                return;
            }
            if (needTranslate)
            {
                // Example: with lang "de" and only an English track available, the URL gets
                // "&tlang=de" appended.
                baseUrl = baseUrl + "&tlang=" + lang;
            }
            await downloadSubtitlesSource(baseUrl);
        }

        async Task downloadSubtitlesSource(String subtitleLink)
        {
            Log.d("Downloading subtitles content...");
            var xml = await httpClient.GetStringAsync(subtitleLink);
            if (xml == null)
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            // With no resolver set, LoadXml does not fetch external DTDs or entities named in the
            // downloaded XML.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            // Each text element is one cue, with start and dur attributes in seconds and the
            // caption text as its content.
            XmlNodeList nodeList = doc.GetElementsByTagName("text");
            if (nodeList == null || nodeList.Count == 0)
            {
                return;
            }
            parseNodeList(nodeList);
        }

        /// <summary>
        /// Removes tags such as &lt;font ...&gt;, then bracketed notes such as [Music], and then
        /// decodes HTML entities. Because decoding comes last, an encoded &amp;lt; becomes a
        /// literal '&lt;' that the tag pattern never sees.
        /// </summary>
        String formatSubtitleText(String text)
        {
            text = Regex.Replace(text, @"<.*?>", string.Empty);
            text = Regex.Replace(text, @"\[.*?\]", string.Empty);
            text = WebUtility.HtmlDecode(text);
            return text;
        }

        /// <summary>
        /// Builds a new Subtitles object and replaces subtitles only after every node is read. Cues
        /// that are blank after formatting, have unparsable times, or have a start or dur of 0 ms
        /// are skipped, so a cue at exactly 0 s is dropped.
        /// </summary>
        void parseNodeList(XmlNodeList nodeList)
        {
            Log.d("Parsing subtitles content...");
            Subtitles subs = new Subtitles();
            // Placeholder so the first real cue has a predecessor to update. It is never added to
            // a bucket.
            SubItem lastSubItem = new SubItem();
            foreach (XmlElement node in nodeList)
            {
                var text = node.InnerText;
                text = formatSubtitleText(text);
                if (text.Trim().Length == 0)
                {
                    continue;
                }
                long start = 0;
                long dur = 0;
                try
                {
                     // Seconds with fractions become whole milliseconds, e.g. "12.345" gives
                     // 12345. The dot is the decimal separator whatever the current culture.
                     start = (long)(double.Parse(node.GetAttribute("start"), CultureInfo.InvariantCulture) * 1000);
                     dur = (long)(double.Parse(node.GetAttribute("dur"), CultureInfo.InvariantCulture) * 1000);
                } 
                catch (Exception e)
                {
                    continue;
                }
                if (start == 0 || dur == 0)
                {
                    continue;
                }
                
                // Links the previous cue to this one. Its nextStart becomes this cue's start,
                // which SubSpeaker uses as the time budget for speaking that previous cue.
                lastSubItem.nextStart = start;
                SubItem subItem = new SubItem(start, text);
                subItem.dur = dur;

                lastSubItem = subItem;
                long key = start / SEGMENT_TIME;
                if (!subs.segments.ContainsKey(key))
                {
                    subs.segments[key] = new List<SubItem>();
                }
                // Within a bucket, cues stay in document order.
                subs.segments[key].Add(subItem);
                
            }
            this.subtitles = subs;
            if (listener != null)
            {
                listener.OnSubtitlesAvailable(subs);
            }
        }
    }
}

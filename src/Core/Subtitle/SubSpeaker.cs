/*
 * Speaks subtitle items aloud through one shared SpeechSynthesizer and adjusts its speed to keep
 * up with the video. Speak queues an item asynchronously and records when speaking should be done,
 * based on the gap to the next cue. When the synthesizer reports a prompt finished, a late finish
 * raises the rate by one, up to 5, and an on-time finish resets it to 0. Stop clears those records
 * and cancels queued speech.
 */
using System;
using System.Collections.Generic;
using System.Speech.Synthesis;

namespace WeTube.Core.Subtitle
{
    class SubSpeaker
    {
        public static SubSpeaker instance = new SubSpeaker();

        private SpeechSynthesizer speechSynthesizer;

        private static readonly int MIN_RATE = 0;
        private static readonly int MAX_RATE = 5;

        private SubSpeaker()
        {
            speechSynthesizer = new SpeechSynthesizer();
            speechSynthesizer.SetOutputToDefaultAudioDevice();
			speechSynthesizer.Volume = 100;
			speechSynthesizer.SpeakCompleted += SpeechSynthesizer_SpeakCompleted;
            setSpeakerVoice();
            SetVoice();
        }

        /// <summary>
        /// Expected finish time, in Unix milliseconds, for each queued prompt. Entries are removed
        /// as prompts complete, or all at once by clearPlaylist.
        /// </summary>
        Dictionary<Prompt, long> expectedEndtimeMap = new Dictionary<Prompt, long>();

        private void SpeechSynthesizer_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            var prompt = e.Prompt;
            // Prompts cleared by Stop are no longer in the map, so their completion leaves the
            // rate unchanged.
            if (expectedEndtimeMap.ContainsKey(prompt))
            {
                var expectedEndtime = expectedEndtimeMap[prompt];
                expectedEndtimeMap.Remove(prompt);
                // Example: a cue at 12,000 ms whose next cue starts at 15,000 ms, spoken at time
                // T, is expected to finish by T + 3,000. Finishing at T + 3,400 raises the rate.
                if (DateTimeOffset.Now.ToUnixTimeMilliseconds() > expectedEndtime)
                {
                    if (speechSynthesizer.Rate < MAX_RATE)
                    {
                        speechSynthesizer.Rate += 1;
                    }
                } else
                {
                    speechSynthesizer.Rate = MIN_RATE;
                }
            }
		}

        public void clearPlaylist()
        {
            expectedEndtimeMap.Clear();
        }

        public void setSpeakerVoice()
        {
            speechSynthesizer.SelectVoice(AppOptions.instance.speechVoice);
        }

        

        private void SetVoice()
        {
        }

		public void Speak(SubItem subItem)
		{
            try
            {
                var prompt = speechSynthesizer.SpeakAsync(subItem.text);
                // The budget is the gap to the next cue's start rather than the cue's own
                // duration.
                var expectedEndtime = DateTimeOffset.Now.ToUnixTimeMilliseconds() + subItem.nextStart - subItem.start;
                expectedEndtimeMap[prompt] = expectedEndtime;
            }
            catch (Exception e)
            {
                Log.e("Could not speak a subtitle: " + e.Message);
            }
        }

        public void Stop()
        {
            clearPlaylist();
            speechSynthesizer.SpeakAsyncCancelAll();
        }
        public void Pause()
        {
            speechSynthesizer.Pause();
        }
        public void Resume()
        {
            speechSynthesizer.Resume();
        }

        class PlaylistItem
        {
            public double expectedEndtime;
        }
    }
}

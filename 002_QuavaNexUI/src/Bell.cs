/*
 * Keeps one synthesised bell clip and an AudioSource on the app object, both set up once by
 * Attach. Ring counts every call and plays the clip unless the bell is muted or not yet attached.
 * The clip is four decaying strikes, summed and then normalised.
 */
using System;
using UnityEngine;

namespace QuavaNex.UI
{
    /// <summary>The call: bell strikes for colleagues who cannot watch the screen.
    /// <para>The tone is synthesized rather than shipped as a sound file.</para>
    /// <para>The count works with no audio device or when muted (`--mute`).</para></summary>
    public static class Bell
    {
        /// <summary>
        /// At 44,100 samples per second, the 2.2-second mono clip holds 97,020 samples.
        /// </summary>
        const int SampleRate = 44100;

        static AudioSource source;
        static AudioClip clip;

        /// <summary>Every strike, whether or not it made a sound — the automation's handle for
        /// "did the app decide to call", in a run which must not chime at anyone.</summary>
        public static int RingCount { get; private set; }

        /// <summary>Asks for no strike at all. The count still moves, so the decision itself
        /// stays observable.</summary>
        public static bool Muted { get; private set; }

        /// <summary>Called once from the bootstrap.</summary>
        internal static void Attach(GameObject host)
        {
            // A tour run is muted too, so tours count calls in silence.
            Muted = Platform.AppPaths.HasFlag("mute")
                 || !string.IsNullOrEmpty(Platform.AppPaths.GetArg("tour"));
            source = host.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;   // the same tone wherever in the room the reader is
            // The bell still sounds while the listener is paused.
            source.ignoreListenerPause = true;
            clip = Build();
        }

        public static void Ring()
        {
            // The count goes up before the checks, so it also counts rings made before Attach.
            RingCount++;
            if (Muted || source == null || clip == null) return;
            // PlayOneShot lets a new ring overlap one that is still sounding instead of restarting
            // it.
            source.PlayOneShot(clip);
        }

        /// <summary>Two pairs of gentle strikes, E6 then C6, in a clip of 2.2 seconds.</summary>
        static AudioClip Build()
        {
            var samples = new float[(int)(SampleRate * 2.2f)];
            // The strikes start at 0, 0.3, 0.85 and 1.15 seconds, which are samples 0, 13,230,
            // 37,485 and 50,715. Each strike runs to the clip's end and adds onto the earlier
            // ones.
            Strike(samples, 0f, 1318.5f);
            Strike(samples, 0.3f, 1046.5f);
            Strike(samples, 0.85f, 1318.5f);   // the pair repeated once
            Strike(samples, 1.15f, 1046.5f);
            // The peak starts at 0.001 so that a silent buffer cannot cause a division by zero.
            // Every sample is then scaled so the loudest one is 0.85, which leaves headroom below
            // clipping.
            float peak = 0.001f;
            foreach (var sample in samples) peak = Mathf.Max(peak, Mathf.Abs(sample));
            for (int i = 0; i < samples.Length; i++) samples[i] = samples[i] / peak * 0.85f;
            var clip = AudioClip.Create("bell", samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        /// <summary>A struck tone: after a four-millisecond rise the partials decay together,
        /// the upper ones faster than the fundamental.</summary>
        static void Strike(float[] samples, float startSeconds, float frequency)
        {
            int start = (int)(startSeconds * SampleRate);
            for (int i = start; i < samples.Length; i++)
            {
                double seconds = (i - start) / (double)SampleRate;
                // bow rises from 0 to 1 over the first 4 ms, about 176 samples, so the strike
                // starts without a click.
                double bow = Math.Min(1.0, seconds / 0.004);
                // The partials sit at 1×, 2.76× and 5.4× the frequency, with weights 1, 0.45 and
                // 0.2, and they decay at 4.5, 9 and 15 per second. After one second the
                // fundamental has fallen to e^-4.5, about 1.1%.
                double tone = Math.Sin(2 * Math.PI * frequency * seconds) * Math.Exp(-seconds * 4.5)
                            + 0.45 * Math.Sin(2 * Math.PI * frequency * 2.76 * seconds) * Math.Exp(-seconds * 9.0)
                            + 0.2 * Math.Sin(2 * Math.PI * frequency * 5.4 * seconds) * Math.Exp(-seconds * 15.0);
                samples[i] += (float)(bow * tone);
            }
        }
    }
}

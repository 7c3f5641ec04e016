/*
 * Stand-in for the Unity engine's camera and audio components, headless: nothing is drawn and
 * nothing is heard. The camera keeps its settings; an AudioClip keeps its samples; an AudioSource
 * plays silently.
 */
using System;

namespace UnityEngine
{
    /// <summary>What a camera clears the screen to.</summary>
    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    /// <summary>A camera; nothing is rendered, so its settings are only kept.</summary>
    public class Camera : Component
    {
        /// <summary>What the camera clears to.</summary>
        public CameraClearFlags clearFlags { get; set; }

        /// <summary>The clear colour.</summary>
        public Color backgroundColor { get; set; }

        /// <summary>Which layers are drawn.</summary>
        public int cullingMask { get; set; }

        /// <summary>Orthographic projection.</summary>
        public bool orthographic { get; set; }
    }

    /// <summary>The ears of the scene; there is no sound device.</summary>
    public class AudioListener : Component
    {
    }

    /// <summary>A sound made of float samples.</summary>
    public class AudioClip : Object
    {
        float[] samples;

        /// <summary>Makes a clip of the given length.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = new float[lengthSamples * channels] };
        }

        /// <summary>Copies samples into the clip from <paramref name="offsetSamples"/>.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples.Length) return false;
            Array.Copy(data, 0, samples, offsetSamples, Math.Min(data.Length, samples.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>Plays clips; headless it is silent.</summary>
    public class AudioSource : Component
    {
        /// <summary>Plays while the listener is paused; kept only.</summary>
        public bool ignoreListenerPause { get; set; }

        /// <summary>Plays on start; kept only.</summary>
        public bool playOnAwake { get; set; }

        /// <summary>2D (0) to 3D (1); kept only.</summary>
        public float spatialBlend { get; set; }

        /// <summary>Plays the clip once; there is no sound device, so nothing is heard.</summary>
        public void PlayOneShot(AudioClip clip)
        {
        }
    }
}

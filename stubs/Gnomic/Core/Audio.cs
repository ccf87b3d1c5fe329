// Stand-in for the Gnomic engine's audio manager: there are no sound files, so every sound is a
// silent placeholder that reports success and "plays" for a short fixed time (loops until stopped).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Gnomic.Entities;
using Microsoft.Xna.Framework.Audio;

namespace Gnomic.Audio
{
    public class Cue
    {
        internal const double Duration = 0.5;

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly bool loop;
        private bool stopped;

        internal string Name { get; private set; }

        internal Cue(string name, bool loop, SoundEffectInstance sound)
        {
            Name = name;
            this.loop = loop;
            Sound = sound;
        }

        public bool IsPlaying
        {
            get { return !stopped && (loop || clock.Elapsed.TotalSeconds < Duration); }
        }

        public SoundEffectInstance Sound { get; private set; }

        public void Stop()
        {
            stopped = true;
        }
    }

    public class AudioManager
    {
        private SoundEffect silence;
        private bool silenceFailed;
        private readonly List<Cue> cues = new List<Cue>();
        private float volumeFX = 1f;
        private float volumeSongs = 1f;

        public void AdjustVolumeFX(float d)
        {
            SetVolumeFX(volumeFX + d);
        }

        public void AdjustVolumeSongs(float d)
        {
            SetVolumeSongs(volumeSongs + d);
        }

        public void SetVolumeFX(float v)
        {
            volumeFX = Math.Clamp(v, 0f, 1f);
        }

        public void SetVolumeSongs(float v, float fade = 0)
        {
            volumeSongs = Math.Clamp(v, 0f, 1f);
        }

        public Cue Play(string name, bool x = false)
        {
            cues.RemoveAll(c => !c.IsPlaying);
            Cue cue = new Cue(name, x, CreateSilentInstance());
            cues.Add(cue);
            return cue;
        }

        public Cue PlayPseudo3D(string name, Entity e)
        {
            return Play(name);
        }

        public Cue PlayPseudo3D(string name, bool loop, Entity e)
        {
            return Play(name, loop);
        }

        public bool PlaySong(string name, float fade = 0, float volume = 1)
        {
            return true;
        }

        public void StopCurrentSong(float fade = 0)
        {
        }

        public void StopSoundEffect(string name)
        {
            foreach (Cue cue in cues)
            {
                if (cue.Name == name)
                {
                    cue.Stop();
                }
            }
        }

        public void StopAllSoundEffects()
        {
            foreach (Cue cue in cues)
            {
                cue.Stop();
            }
            cues.Clear();
        }

        public void ReleaseReferences()
        {
            cues.Clear();
        }

        /// <summary>An instance of a short silent buffer (never started), so callers can set Volume/Pitch; null without audio hardware.</summary>
        private SoundEffectInstance CreateSilentInstance()
        {
            if (silence == null && !silenceFailed)
            {
                try
                {
                    silence = new SoundEffect(new byte[(int)(22050 * 2 * Cue.Duration)], 22050, AudioChannels.Mono);
                }
                catch (Exception)
                {
                    silenceFailed = true;
                }
            }
            return silence != null ? silence.CreateInstance() : null;
        }
    }
}

// Stand-in for the engine's audio: AudioClip holds samples, AudioSource records what it plays (no sound),
// AudioMixerGroup is a plain object.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
    }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data = new float[0];
        int _samples, _channels, _frequency;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels < 1 || frequency < 1 || lengthSamples < 0) throw new ArgumentException("Invalid clip parameters");
            return new AudioClip { name = name, _samples = lengthSamples, _channels = channels, _frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public int samples => _samples;
        public int channels => _channels;
        public int frequency => _frequency;
        public float length => (float)_samples / _frequency;

        // offsetSamples counts sample frames (one value per channel).
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * _channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * _channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        // Host side: every clip started by Play / PlayOneShot, in order; PlayClipAtPoint records in PlayedAtPoint.
        public readonly List<AudioClip> Played = new List<AudioClip>();
        public static readonly List<AudioClip> PlayedAtPoint = new List<AudioClip>();

        AudioClip _clip;
        float _volume = 1f, _pitch = 1f, _spatialBlend, _time;
        bool _loop, _mute, _playOnAwake = true;
        Audio.AudioMixerGroup _outputAudioMixerGroup;
        bool _playing, _paused;
        float _playStart;

        public AudioClip clip { get { return _clip; } set { _clip = value; } }
        public float volume { get { return _volume; } set { _volume = Mathf.Clamp01(value); } }
        public float pitch { get { return _pitch; } set { _pitch = value; } }
        public bool loop { get { return _loop; } set { _loop = value; } }
        public bool playOnAwake { get { return _playOnAwake; } set { _playOnAwake = value; } }
        public float spatialBlend { get { return _spatialBlend; } set { _spatialBlend = Mathf.Clamp01(value); } }
        public bool mute { get { return _mute; } set { _mute = value; } }
        /// <summary>
        /// time is only a stored value here and never advances while playing, unlike Unity, where
        /// it reports the playback position.
        /// </summary>
        public float time { get { return _time; } set { _time = value; } }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get { return _outputAudioMixerGroup; } set { _outputAudioMixerGroup = value; } }

        // True after Play while looping, or until the clip's length (scaled by pitch) has passed in Time.time.
        public bool isPlaying
        {
            get
            {
                if (!_playing || _paused || _clip == null || !isActiveAndEnabled) return false;
                if (_loop) return true;
                float p = Math.Abs(_pitch);
                return p > 0f && Time.time - _playStart < (_clip.length - _time) / p;
            }
        }

        public void Play()
        {
            if (_clip == null) return;
            Played.Add(_clip);
            _playing = true;
            _paused = false;
            _playStart = Time.time;
        }

        public void Stop() { _playing = false; _paused = false; _time = 0f; }
        public void Pause() { _paused = true; }
        public void UnPause() { _paused = false; }

        public void PlayOneShot(AudioClip clip) { PlayOneShot(clip, 1f); }
        /// <summary>
        /// Nothing plays and volumeScale is ignored; the clip is only recorded, whereas Unity plays
        /// it at that volume scale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) Played.Add(clip);
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { PlayClipAtPoint(clip, position, 1f); }
        /// <summary>
        /// Position and volume are ignored here; Unity creates a temporary object at the position
        /// that plays the clip.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip != null) PlayedAtPoint.Add(clip);
        }

        // A new instance (AddComponent or Instantiate) starts silent with an empty record; Instantiate copied
        // the original's fields.
        internal override void EngineAwake()
        {
            Played.Clear();
            _playing = false;
        }

        // A source with playOnAwake starts when it becomes enabled (AddComponent, Instantiate, SetActive).
        internal override void EngineEnable()
        {
            if (_playOnAwake && _clip != null) Play();
        }

        internal override void EngineDisable() { _playing = false; }
    }
}

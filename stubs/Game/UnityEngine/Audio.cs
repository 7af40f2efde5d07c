// Stand-in for the game's engine (Unity): audio clips with their sample data, sources that keep their play state over time, and a microphone that records silence (nothing is heard).
using System;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        /// <summary>Interleaved samples; null stands for silence until written.</summary>
        private float[] data;

        private AudioClip() { }

        /// <summary>Length in frames (samples per channel).</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;
        /// <summary>
        /// Clips here always start Loaded, and LoadAudioData succeeds at once. In Unity, a clip
        /// whose audio data is not preloaded starts Unloaded until LoadAudioData loads it.
        /// </summary>
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("Length, channels and frequency of a created clip must be larger than 0.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }

        /// <summary>Reads data.Length samples from frame offsetSamples on, wrapping around to the clip's start.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            var total = samples * channels;
            for (var i = 0; i < data.Length; i++)
                data[i] = this.data?[(int)(((long)offsetSamples * channels + i) % total)] ?? 0f;
            return true;
        }

        /// <summary>Writes data from frame offsetSamples on, wrapping around to the clip's start.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            var total = samples * channels;
            this.data ??= new float[total];
            for (var i = 0; i < data.Length; i++)
                this.data[(int)(((long)offsetSamples * channels + i) % total)] = data[i];
            return true;
        }

        /// <summary>A clip from an audio file's bytes: PCM or float WAV with its samples; Ogg Vorbis and MP3 as
        /// silence of their length. Null when the bytes are none of these.</summary>
        internal static AudioClip FromFile(byte[] file)
        {
            if (file.Length >= 12 && Ascii(file, 0, 4) == "RIFF" && Ascii(file, 8, 4) == "WAVE")
                return FromWav(file);
            if (file.Length >= 4 && Ascii(file, 0, 4) == "OggS")
                return FromOgg(file);
            return FromMp3(file);
        }

        private static string Ascii(byte[] bytes, int at, int count) => Encoding.ASCII.GetString(bytes, at, count);

        private static AudioClip FromWav(byte[] file)
        {
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (var at = 12; at + 8 <= file.Length;)
            {
                var id = Ascii(file, at, 4);
                var size = BitConverter.ToInt32(file, at + 4);
                var body = at + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(file, body);
                    channels = BitConverter.ToUInt16(file, body + 2);
                    rate = BitConverter.ToInt32(file, body + 4);
                    bits = BitConverter.ToUInt16(file, body + 14);
                    if (format == 0xFFFE && size >= 26)
                        format = BitConverter.ToUInt16(file, body + 24);
                }
                else if (id == "data" && channels > 0 && rate > 0 && (format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits == 32))
                {
                    var bytesPer = bits / 8;
                    var count = Math.Min(size, file.Length - body) / bytesPer;
                    var values = new float[count];
                    for (var i = 0; i < count; i++)
                    {
                        var p = body + i * bytesPer;
                        values[i] = format == 3 ? BitConverter.ToSingle(file, p) : bits switch
                        {
                            8 => (file[p] - 128) / 128f,
                            16 => BitConverter.ToInt16(file, p) / 32768f,
                            24 => (file[p] << 8 | file[p + 1] << 16 | file[p + 2] << 24) / 2147483648f,
                            _ => BitConverter.ToInt32(file, p) / 2147483648f,
                        };
                    }
                    var frames = count / channels;
                    if (frames == 0)
                        return null;
                    var clip = Create(string.Empty, frames, channels, rate, false);
                    clip.SetData(values.Take(frames * channels).ToArray(), 0);
                    return clip;
                }
                at = body + size + (size & 1);
            }
            return null;
        }

        /// <summary>Channels and rate from the Vorbis identification header, frames from the last page's granule position.</summary>
        private static AudioClip FromOgg(byte[] file)
        {
            var header = Ascii(file, 0, Math.Min(file.Length, 512)).IndexOf("\u0001vorbis", StringComparison.Ordinal);
            var last = Ascii(file, 0, file.Length).LastIndexOf("OggS", StringComparison.Ordinal);
            if (header < 0 || header + 16 > file.Length || last + 14 > file.Length)
                return null;
            var frames = BitConverter.ToInt64(file, last + 6);
            var channels = file[header + 11];
            var rate = BitConverter.ToInt32(file, header + 12);
            return frames > 0 && frames <= int.MaxValue && channels > 0 && rate > 0 ? Create(string.Empty, (int)frames, channels, rate, false) : null;
        }

        /// <summary>Counts the MPEG audio layer III frames after an ID3v2 tag: 1152 samples each in MPEG-1, 576 in MPEG-2 and 2.5.</summary>
        private static AudioClip FromMp3(byte[] file)
        {
            int[] bitrates1 = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
            int[] bitrates2 = { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 };
            int[] rates1 = { 44100, 48000, 32000 };
            var at = 0;
            if (file.Length >= 10 && Ascii(file, 0, 3) == "ID3")
                at = 10 + (file[6] << 21 | file[7] << 14 | file[8] << 7 | file[9]) + ((file[5] & 0x10) != 0 ? 10 : 0);
            long frames = 0;
            int rate = 0, channels = 0;
            while (at + 4 <= file.Length && file[at] == 0xFF && (file[at + 1] & 0xE0) == 0xE0)
            {
                var version = (file[at + 1] >> 3) & 3;
                var layer = (file[at + 1] >> 1) & 3;
                var bitrateIndex = file[at + 2] >> 4;
                var rateIndex = (file[at + 2] >> 2) & 3;
                if (version == 1 || layer != 1 || bitrateIndex is 0 or 15 || rateIndex == 3)
                    break;
                var mpeg1 = version == 3;
                rate = rates1[rateIndex] / (mpeg1 ? 1 : version == 2 ? 2 : 4);
                channels = file[at + 3] >> 6 == 3 ? 1 : 2;
                var bitrate = (mpeg1 ? bitrates1 : bitrates2)[bitrateIndex] * 1000;
                at += (mpeg1 ? 144 : 72) * bitrate / rate + ((file[at + 2] >> 1) & 1);
                frames += mpeg1 ? 1152 : 576;
            }
            return frames > 0 && frames <= int.MaxValue ? Create(string.Empty, (int)frames, channels, rate, false) : null;
        }
    }

    /// <summary>Keeps what it plays and for how long: a clip plays from Play for its length (endless when looping),
    /// in real time, while the source is enabled on an active object.</summary>
    public sealed class AudioSource : Behaviour
    {
        private float playedBefore;
        private float startedAt = -1f;
        private bool paused;
        private float oneShotsUntil;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public bool spatialize { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }

        private float Played => playedBefore + (startedAt >= 0f ? Time.unscaledTime - startedAt : 0f);

        public bool isPlaying => isActiveAndEnabled &&
            (startedAt >= 0f && clip && (loop || Played < clip.length) || Time.unscaledTime < oneShotsUntil);

        public void Play()
        {
            if (!isActiveAndEnabled || !clip)
                return;
            playedBefore = 0f;
            startedAt = Time.unscaledTime;
            paused = false;
        }

        public void Stop()
        {
            playedBefore = 0f;
            startedAt = -1f;
            paused = false;
            oneShotsUntil = 0f;
        }

        public void Pause()
        {
            if (startedAt < 0f)
                return;
            playedBefore = Played;
            startedAt = -1f;
            paused = true;
        }

        public void UnPause()
        {
            if (!paused)
                return;
            startedAt = Time.unscaledTime;
            paused = false;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (isActiveAndEnabled && clip)
                oneShotsUntil = Math.Max(oneShotsUntil, Time.unscaledTime + clip.length);
        }
    }

    /// <summary>One plain recording device that records silence, its position advancing in real time.</summary>
    public static class Microphone
    {
        private const string Device = "Microphone";
        private static AudioClip recording;
        private static bool looping;
        private static float startedAt;

        /// <summary>
        /// This always lists one device, whatever hardware the machine has. Unity lists the
        /// system's actual recording devices, which may be none.
        /// </summary>
        public static string[] devices => new[] { Device };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName) || lengthSec <= 0 || frequency <= 0)
                return null;
            recording = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            looping = loop;
            startedAt = Time.unscaledTime;
            return recording;
        }

        /// <summary>The frame the recording writes next; a full recording that does not loop stays at its end.</summary>
        public static int GetPosition(string deviceName)
        {
            if (!IsDevice(deviceName) || recording is null)
                return 0;
            var frames = (long)((Time.unscaledTime - startedAt) * recording.frequency);
            return (int)(looping ? frames % recording.samples : Math.Min(frames, recording.samples));
        }

        public static void End(string deviceName)
        {
            if (IsDevice(deviceName))
                recording = null;
        }

        private static bool IsDevice(string deviceName) => string.IsNullOrEmpty(deviceName) || deviceName == Device;
    }
}

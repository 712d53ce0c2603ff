/*
 * Reads every .wav file in one folder into Unity AudioClips grouped under a name key. LoadFolder
 * walks the files in case-insensitive name order, passes each one to Load and appends the clip to
 * its key's list, so numbered variants keep file order. Load walks the RIFF chunks itself, keeps
 * the format fields and the first data chunk, and scales the samples into floats for
 * AudioClip.SetData. A file that throws is logged and skipped, and a file in an unsupported format
 * is skipped without a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace GalvaDex.RobloxMode
{
    /// <summary>
    /// Loads a folder of PCM WAV files (8 or 16 bit, mono or stereo) into clips, keyed by the file
    /// name in lower case without its trailing digits: swing1..swing3 all go under "swing".
    /// </summary>
    internal static class WavLoader
    {
        public static Dictionary<string, List<AudioClip>> LoadFolder(string dir)
        {
            var map = new Dictionary<string, List<AudioClip>>();
            if (!Directory.Exists(dir)) return map;
            var files = Directory.GetFiles(dir, "*.wav");
            // OrdinalIgnoreCase sets each list's order, so swing1, swing2 and swing10 come out as
            // swing1, swing10, swing2, because '1' sorts before '2' whatever follows.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                AudioClip clip;
                try { clip = Load(file); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("WAV 읽기 실패: " + file + " (" + e.Message + ")");
                    continue;
                }
                if (clip == null) continue;
                string key = Path.GetFileNameWithoutExtension(file).ToLowerInvariant()
                    .TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                if (!map.TryGetValue(key, out var list)) map[key] = list = new List<AudioClip>();
                list.Add(clip);
            }
            return map;
        }

        // One RIFF/WAVE file; null when it is not 8 or 16 bit PCM.
        private static AudioClip Load(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Tag(r) != "RIFF") return null;
                r.ReadInt32();
                if (Tag(r) != "WAVE") return null;
                int format = 0, channels = 0, rate = 0, bits = 0;
                byte[] data = null;
                // Reading stops at the first data chunk, so a fmt chunk placed after it is never
                // seen, format stays 0 and the file is rejected.
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length && data == null)
                {
                    string id = Tag(r);
                    int size = r.ReadInt32();
                    long next = r.BaseStream.Position + size + (size & 1); // chunks are padded to even
                    if (id == "fmt ")
                    {
                        format = r.ReadInt16();
                        channels = r.ReadInt16();
                        rate = r.ReadInt32();
                        r.ReadInt32(); r.ReadInt16(); // byte rate, block align
                        bits = r.ReadInt16();
                    }
                    else if (id == "data") data = r.ReadBytes(size);
                    // Clamping to the stream's end means a chunk whose size runs past the file
                    // ends the loop instead of seeking beyond it.
                    r.BaseStream.Position = Math.Min(next, r.BaseStream.Length);
                }
                if (data == null || format != 1 || channels < 1 || channels > 2 || (bits != 8 && bits != 16)) return null;

                int count = bits == 8 ? data.Length : data.Length / 2;
                // Trimmed to whole frames: 10 bytes of 16-bit stereo give 5 samples, cut to 4.
                var samples = new float[count - count % channels];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = bits == 8 ? (data[i] - 128) / 128f : BitConverter.ToInt16(data, i * 2) / 32768f;
                if (samples.Length == 0) return null;
                // The clip length counts frames, which are samples divided by channels.
                var clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Length / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }

        private static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
    }
}

/*
 * Reads the whole file into memory and checks its RIFF and WAVE tags, then walks the chunks from
 * byte 12. On the way it keeps the fields of the "fmt " chunk and the start and length of the
 * first "data" chunk. Once the format is checked, each sample is scaled to a float of about -1 to
 * 1 according to its width. The interleaved samples then fill a new clip. Tag and Size read a
 * chunk's four-letter id and its length field.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace BoxInfo
{
    // Reads a RIFF/WAVE file into an AudioClip: PCM at 8, 16, 24 or 32 bits, or 32-bit float,
    // any number of channels. Whatever it can't read throws, with the reason.
    internal static class Wav
    {
        private const int Pcm = 1, Float = 3, Extensible = 0xFFFE;

        internal static AudioClip Load(string path, string name)
        {
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            long dataAt = -1, dataLength = 0;
            // Chunks follow one another, each padded to an even length.
            for (long at = 12; at + 8 <= b.Length; at += 8 + Size(b, at) + (Size(b, at) & 1))
            {
                string id = Tag(b, (int)at);
                int body = (int)at + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    // The extensible header names the real format in its sub-format's first bytes.
                    if (format == Extensible && Size(b, at) >= 26 && body + 26 <= b.Length) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    // A writer that streamed the file may leave the length too long.
                    dataLength = Math.Min(Size(b, at), b.Length - body);
                    // The walk ends at the first data chunk, so no chunk after it is read.
                    break;
                }
            }
            // Channels and rate stay 0 unless a format chunk of at least 16 bytes was seen.
            if (channels <= 0 || rate <= 0) throw new InvalidDataException("no format chunk");
            if (dataAt < 0) throw new InvalidDataException("no data chunk");
            bool pcm = format == Pcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            if (!pcm && !(format == Float && bits == 32)) throw new NotSupportedException("format " + format + " at " + bits + " bits");

            // Bytes per sample: 2 at 16 bits, 3 at 24.
            int step = bits / 8;
            int count = (int)(dataLength / step);
            // Drops a trailing partial frame so the count divides evenly by channels: 7 samples in
            // stereo become 6.
            count -= count % channels;
            if (count == 0) throw new InvalidDataException("no samples");
            var samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int o = (int)dataAt + i * step;
                // 8-bit data is unsigned, so 128 is subtracted first and byte 0 gives -1. At 24
                // bits the top byte is cast to sbyte so the sign carries into the result.
                samples[i] = format == Float ? BitConverter.ToSingle(b, o)
                    : bits == 8 ? (b[o] - 128) / 128f
                    : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                    : bits == 24 ? (b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16) / 8388608f
                    : BitConverter.ToInt32(b, o) / 2147483648f;
            }
            // The length is in frames, meaning samples per channel: 6 stereo samples make 3.
            AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        private static string Tag(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);

        private static long Size(byte[] b, long at) => BitConverter.ToUInt32(b, (int)at + 4);
    }
}

using System.IO;
using System.Text;

namespace EvilTim
{
    /// <summary>
    /// A voice clip decoded from an embedded WAV file. Decoding happens when the plugin loads, so
    /// clip lengths are known before the AudioClips exist (those are made later, on the main
    /// thread of a running round).
    /// </summary>
    public sealed class WavData
    {
        /// <summary>
        /// Set by the caller from the resource name, because the file itself carries none.
        /// </summary>
        public string Name { get; set; }
        public int Channels { get; private set; }
        public int Rate { get; private set; }

        /// <summary>
        /// Interleaved frames in [-1, 1], the layout AudioClip.SetData takes.
        /// </summary>
        public float[] Samples { get; private set; }

        /// <summary>
        /// In seconds. A frame holds one sample per channel, so stereo halves the count.
        /// </summary>
        public float Length { get { return (float)(Samples.Length / Channels) / Rate; } }

        /// <summary>
        /// Only 16-bit PCM is decoded, since that is what the clips are saved as. Anything else
        /// throws InvalidDataException, which the loader logs before skipping the clip. Chunks
        /// other than "fmt " and "data" (LIST, fact, ...) are skipped; an odd-sized chunk is
        /// followed by a pad byte.
        /// </summary>
        public static WavData Parse(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                    throw new InvalidDataException("not a RIFF/WAVE file");
                r.BaseStream.Position = 12;

                int format = -1, channels = 0, rate = 0, bits = 0;
                byte[] pcm = null;
                while (r.BaseStream.Position + 8 <= data.Length)
                {
                    string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                    long size = r.ReadUInt32();
                    long next = r.BaseStream.Position + size + (size & 1);
                    if (id == "fmt ")
                    {
                        format = r.ReadUInt16();
                        channels = r.ReadUInt16();
                        rate = (int)r.ReadUInt32();
                        // byte rate and block align follow from the other fields
                        r.ReadUInt32();
                        r.ReadUInt16();
                        bits = r.ReadUInt16();
                    }
                    else if (id == "data")
                    {
                        // ReadBytes stops at the end of the file, so a data size that overstates
                        // it still decodes what is there.
                        pcm = r.ReadBytes((int)size);
                    }
                    r.BaseStream.Position = next;
                }

                if (format < 0) throw new InvalidDataException("no fmt chunk");
                if (pcm == null) throw new InvalidDataException("no data chunk");
                if (format != 1 || bits != 16) throw new InvalidDataException($"not 16-bit PCM (format {format}, {bits} bits)");
                if (channels != 1 && channels != 2) throw new InvalidDataException($"{channels} channels, expected mono or stereo");

                // A trailing partial frame is dropped so the frame count stays whole.
                int count = pcm.Length / 2 / channels * channels;
                // An AudioClip needs at least one frame, so an empty clip is skipped like any other.
                if (count == 0) throw new InvalidDataException("no samples");
                var samples = new float[count];
                for (int i = 0; i < count; i++) samples[i] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)) / 32768f;
                return new WavData { Channels = channels, Rate = rate, Samples = samples };
            }
        }
    }
}

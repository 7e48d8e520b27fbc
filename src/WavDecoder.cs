using System;
using System.IO;
using System.Text;

namespace CustomMusic
{
    /// <summary>
    /// Reads RIFF/WAVE files: whether MCI's waveaudio device plays one as it is, and a whole
    /// decode into interleaved floats. A bad or unsupported file throws InvalidDataException.
    /// </summary>
    internal static class WavDecoder
    {
        private const int FormatPcm = 1;
        private const int FormatFloat = 3;
        private const int FormatExtensible = 0xFFFE;

        private sealed class Header
        {
            public int Format;          // the format tag as written
            public int SampleFormat;    // PCM or float; an extensible file's subformat
            public int Channels;
            public int SampleRate;
            public int Bits;
            public long DataOffset;
            public long DataLength;
        }

        // 8 or 16-bit PCM in one or two channels: what the waveaudio device takes directly.
        public static bool IsMciFriendly(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    Header h = ReadHeader(new BinaryReader(fs));
                    return h.Format == FormatPcm && (h.Bits == 8 || h.Bits == 16) &&
                           (h.Channels == 1 || h.Channels == 2);
                }
            }
            catch
            {
                return false;
            }
        }

        public static DecodedAudio Decode(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var br = new BinaryReader(fs))
            {
                Header h = ReadHeader(br);
                int bytes = h.Bits / 8;
                bool pcm = h.SampleFormat == FormatPcm && (h.Bits == 8 || h.Bits == 16 || h.Bits == 24 || h.Bits == 32);
                bool ieee = h.SampleFormat == FormatFloat && h.Bits == 32;
                if (!pcm && !ieee)
                    throw new InvalidDataException($"unsupported WAV format {h.SampleFormat}, {h.Bits} bits");

                // A data size past the end of the file (as some writers leave it) reads what is there.
                long length = Math.Min(h.DataLength, fs.Length - h.DataOffset);
                int frameBytes = bytes * h.Channels;
                long count = length / frameBytes * h.Channels;
                if (count <= 0) throw new InvalidDataException("WAV has no samples");
                if (count > int.MaxValue) throw new InvalidDataException("WAV too long");

                fs.Position = h.DataOffset;
                byte[] raw = br.ReadBytes((int)(count * bytes));
                var samples = new float[count];
                for (int i = 0; i < samples.Length; i++)
                {
                    int o = i * bytes;
                    if (ieee)
                        samples[i] = BitConverter.ToSingle(raw, o);
                    else if (bytes == 1)
                        samples[i] = (raw[o] - 128) / 128f;          // 8-bit PCM is unsigned
                    else if (bytes == 2)
                        samples[i] = BitConverter.ToInt16(raw, o) / 32768f;
                    else if (bytes == 3)
                        samples[i] = ((raw[o] << 8 | raw[o + 1] << 16 | raw[o + 2] << 24) >> 8) / 8388608f;
                    else
                        samples[i] = BitConverter.ToInt32(raw, o) / 2147483648f;
                }

                return new DecodedAudio
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Channels = h.Channels,
                    SampleRate = h.SampleRate,
                    Samples = samples
                };
            }
        }

        // Walks the chunks up to 'data'; unknown chunks are skipped.
        private static Header ReadHeader(BinaryReader br)
        {
            Stream fs = br.BaseStream;
            if (fs.Length < 12 || Encoding.ASCII.GetString(br.ReadBytes(4)) != "RIFF")
                throw new InvalidDataException("not a RIFF file");
            br.ReadInt32();
            if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "WAVE")
                throw new InvalidDataException("not a WAVE file");

            Header h = null;
            while (fs.Position + 8 <= fs.Length)
            {
                string id = Encoding.ASCII.GetString(br.ReadBytes(4));
                long size = br.ReadUInt32();
                long next = fs.Position + size + (size & 1);

                if (id == "fmt " && size >= 16)
                {
                    h = new Header
                    {
                        Format = br.ReadUInt16(),
                        Channels = br.ReadUInt16(),
                        SampleRate = br.ReadInt32()
                    };
                    br.ReadInt32();     // byte rate
                    br.ReadUInt16();    // block align
                    h.Bits = br.ReadUInt16();
                    h.SampleFormat = h.Format;
                    // The extensible format names its real format in the first two bytes of
                    // the subformat GUID, after cbSize, valid bits and the channel mask.
                    if (h.Format == FormatExtensible && size >= 40)
                    {
                        fs.Position += 8;
                        h.SampleFormat = br.ReadUInt16();
                    }
                }
                else if (id == "data")
                {
                    if (h == null) throw new InvalidDataException("WAV data before its format");
                    h.DataOffset = fs.Position;
                    h.DataLength = size;
                    if (h.Channels <= 0 || h.SampleRate <= 0 || h.Bits <= 0 || h.Bits % 8 != 0)
                        throw new InvalidDataException($"bad WAV format: {h.Channels} ch, {h.SampleRate} Hz, {h.Bits} bits");
                    return h;
                }
                fs.Position = Math.Min(next, fs.Length);
            }
            throw new InvalidDataException("WAV has no format or data chunk");
        }
    }
}

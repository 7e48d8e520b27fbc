using NVorbis;
using System;
using System.IO;

namespace CustomMusic
{
    /// <summary>
    /// Decodes a whole Ogg Vorbis file into memory as interleaved floats. A bad or empty stream
    /// throws InvalidDataException.
    /// </summary>
    internal static class OggDecoder
    {
        public static DecodedAudio Decode(string path)
        {
            VorbisReader ogg;
            try
            {
                ogg = new VorbisReader(path);
            }
            catch (ArgumentException ex)
            {
                // NVorbis reports a file with no Vorbis stream in it this way.
                throw new InvalidDataException("bad Ogg stream: " + ex.Message, ex);
            }

            using (ogg)
            {
                int channels = ogg.Channels;
                int rate = ogg.SampleRate;
                if (channels <= 0 || rate <= 0)
                    throw new InvalidDataException("bad Ogg stream");

                var buf = new FloatBuffer(Mp3Decoder.InitialCapacity(ogg.TotalSamples, channels));
                // ReadSamples, like NLayer's, counts floats, not frames.
                float[] chunk = new float[channels * 4096];
                int n;
                while ((n = ogg.ReadSamples(chunk, 0, chunk.Length)) > 0)
                    buf.AddRange(chunk, n);

                if (buf.Count == 0) throw new InvalidDataException("Ogg decoded to zero samples");

                return new DecodedAudio
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Channels = channels,
                    SampleRate = rate,
                    Samples = buf.Finish()
                };
            }
        }
    }
}

/*
 * Decodes a whole MP3 file with NLayer into one in-memory float array. It reads chunks of 4096
 * samples per channel into a buffer pre-sized from the stream length. Non-positive format values
 * or zero decoded samples throw InvalidDataException.
 */
using NLayer;
using System.IO;

namespace CustomMusic
{
    internal static class Mp3Decoder
    {
        public static DecodedAudio Decode(string path)
        {
            using (var mp3 = new MpegFile(path))
            {
                int channels = mp3.Channels;
                int rate = mp3.SampleRate;
                if (channels <= 0 || rate <= 0)
                    throw new InvalidDataException("bad MP3 stream");

                var buf = new FloatBuffer(InitialCapacity(mp3.Length, channels));
                float[] chunk = new float[channels * 4096];
                int n;
                // ReadSamples returns how many floats it filled, so only n values are added. The
                // loop ends when it returns 0.
                while ((n = mp3.ReadSamples(chunk, 0, chunk.Length)) > 0)
                    buf.AddRange(chunk, n);

                if (buf.Count == 0) throw new InvalidDataException("MP3 decoded to zero samples");

                return new DecodedAudio
                {
                    Name = Path.GetFileNameWithoutExtension(path),
                    Channels = channels,
                    SampleRate = rate,
                    Samples = buf.Finish()
                };
            }
        }

        // pre-size the sample buffer from the stream length
        internal static int InitialCapacity(long length, int channels)
        {
            // Example: length 100000 with 2 channels pre-sizes 200000 floats. A non-positive
            // length or product falls back to 1,048,576, and anything above 33,554,432 is capped
            // there.
            if (length <= 0) return 1 << 20;
            long raw = length * channels;
            if (raw <= 0) return 1 << 20;
            if (raw > (32L << 20))                     // cap the pre-size at 32M floats
                raw = 32L << 20;
            return (int)raw;
        }
    }
}

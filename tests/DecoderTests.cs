/*
 * Checks the audio decoders against fixed files and files built on the fly. The MP3 and OGG tone
 * files come from the data folder, while WAV files are written into a TempDir by Wav.Write from a
 * format tag, channel count, sample rate, bit depth, raw bytes and header form. Each test then
 * either inspects the DecodedAudio a decoder returns, or checks that broken or unsupported input
 * throws InvalidDataException. The last test asks WavDecoder.IsMciFriendly which layouts it
 * accepts.
 */
using System.Text;

namespace CustomMusic.Tests;

/// <summary>
/// Tests in the same xUnit collection never run in parallel with one another.
/// </summary>
[Collection("InProcess")]
public class DecoderTests
{
    [Fact]
    public void Mp3AndOggDecodeToTheirMonoSamples()
    {
        DecodedAudio mp3 = Mp3Decoder.Decode("data/tone.mp3");
        DecodedAudio ogg = OggDecoder.Decode("data/tone.ogg");
        foreach (DecodedAudio d in new[] { mp3, ogg })
        {
            Assert.Equal("tone", d.Name);
            Assert.Equal(1, d.Channels);
            Assert.Equal(8000, d.SampleRate);
            // Only ranges are checked for length and peak, so one set of expectations holds for
            // both lossy decoders.
            Assert.InRange(d.LengthMs, 450, 700);
            Assert.InRange(d.Samples.Max(), 0.3f, 1f);
        }
    }

    [Theory]
    [InlineData(1, 8, false, new byte[] { 128, 192, 0 })]
    [InlineData(1, 16, false, new byte[] { 0, 0, 0, 64, 0, 128 })]
    [InlineData(1, 24, false, new byte[] { 0, 0, 0, 0, 0, 64, 0, 0, 128 })]
    [InlineData(1, 32, false, new byte[] { 0, 0, 0, 0, 0, 0, 0, 64, 0, 0, 0, 128 })]
    [InlineData(3, 32, false, new byte[] { 0, 0, 0, 0, 0, 0, 0, 63, 0, 0, 128, 191 })]
    [InlineData(1, 24, true, new byte[] { 0, 0, 0, 0, 0, 64, 0, 0, 128 })]
    [InlineData(3, 32, true, new byte[] { 0, 0, 0, 0, 0, 0, 0, 63, 0, 0, 128, 191 })]
    public void WavDecodesEachSampleFormat(int format, int bits, bool extensible, byte[] data)
    {
        using var dir = new TempDir();
        Wav.Write(dir.File("w.wav"), format, 1, 22050, bits, data, extensible);
        DecodedAudio d = WavDecoder.Decode(dir.File("w.wav"));
        Assert.Equal(22050, d.SampleRate);
        // Every row is expected to decode to the same three samples, whatever its bit depth,
        // format tag or header form.
        Assert.Equal(new[] { 0f, 0.5f, -1f }, d.Samples);
    }

    [Theory]
    [InlineData("bad.mp3")]
    [InlineData("bad.ogg")]
    [InlineData("bad.wav")]
    public void ABrokenFileThrowsInvalidData(string name)
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File(name), "not audio at all, only a few words of text");
        // The decoder is chosen by the file's extension, so each row exercises the matching one.
        Func<DecodedAudio> decode = name.EndsWith(".mp3") ? () => Mp3Decoder.Decode(dir.File(name))
            : name.EndsWith(".ogg") ? () => OggDecoder.Decode(dir.File(name)) : () => WavDecoder.Decode(dir.File(name));
        Assert.Throws<InvalidDataException>(decode);
    }

    [Fact]
    public void AWavOfAnUnsupportedFormatOrWithoutDataThrowsInvalidData()
    {
        using var dir = new TempDir();
        // The first file has a format the decoder must reject, and the second has a data chunk of
        // zero bytes; both must throw.
        Wav.Write(dir.File("adpcm.wav"), 2, 1, 8000, 4, new byte[8]);
        Wav.Write(dir.File("empty.wav"), 1, 1, 8000, 16, new byte[0]);
        Assert.Throws<InvalidDataException>(() => WavDecoder.Decode(dir.File("adpcm.wav")));
        Assert.Throws<InvalidDataException>(() => WavDecoder.Decode(dir.File("empty.wav")));
    }

    [Theory]
    [InlineData(1, 2, 16, false, true)]
    [InlineData(1, 1, 8, false, true)]
    [InlineData(1, 1, 24, false, false)]
    [InlineData(3, 1, 32, false, false)]
    [InlineData(1, 3, 16, false, false)]
    [InlineData(1, 1, 16, true, false)]
    public void OnlyPlain8Or16BitPcmInOneOrTwoChannelsIsMciFriendly(int format, int channels, int bits, bool extensible, bool friendly)
    {
        using var dir = new TempDir();
        // Writes four frames of zeros: channels times bytes per sample times four. For example, 2
        // channels of 16 bits give 2 * 16 / 8 * 4 = 16 bytes.
        Wav.Write(dir.File("w.wav"), format, channels, 8000, bits, new byte[channels * bits / 8 * 4], extensible);
        Assert.Equal(friendly, WavDecoder.IsMciFriendly(dir.File("w.wav")));
    }
}

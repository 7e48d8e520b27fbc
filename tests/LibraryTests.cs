/*
 * Checks the in-process side of track handling: AudioDecode.Prepare, which turns a source file
 * into something the MCI player can open, and TrackLibrary.Scan, which builds the sorted track
 * list. Each test builds a temporary game root, drops audio files into it, and inspects the
 * returned PreparedTrack or the list. The InProcess collection runs these tests one at a time
 * alongside the other in-process tests, because TrackLibrary.Root and Files are static.
 */
using System.Text;

namespace CustomMusic.Tests;

[Collection("InProcess")]
public class LibraryTests
{
    [Fact]
    public void PrepareCachesA16BitPcmWavAndReusesIt()
    {
        using var dir = new TempDir().AsGameRoot();
        File.Copy("data/tone.mp3", dir.File("song.mp3"));

        PreparedTrack first = AudioDecode.Prepare(dir.File("song.mp3"));
        Assert.True(first.Temporary);
        Assert.Equal("waveaudio", first.DeviceType);
        Assert.Equal(Path.Combine(dir.Root, "UserData", "CustomMusicCache"), Path.GetDirectoryName(first.PlayPath));

        byte[] wav = File.ReadAllBytes(first.PlayPath);
        // RIFF at 0, WAVE at 8, the fmt id at 12 and data at 36 together require a plain 16-byte
        // fmt chunk, with no other chunk before the samples.
        Assert.Equal("RIFFWAVEfmt data", Encoding.ASCII.GetString(wav, 0, 4) + Encoding.ASCII.GetString(wav, 8, 8) + Encoding.ASCII.GetString(wav, 36, 4));
        // The RIFF size leaves out the 8 bytes of the RIFF id and size field themselves.
        Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
        Assert.Equal(1, BitConverter.ToInt16(wav, 20));           // PCM
        Assert.Equal(1, BitConverter.ToInt16(wav, 22));           // mono
        Assert.Equal(8000, BitConverter.ToInt32(wav, 24));
        // The byte rate is 8000 Hz × 1 channel × 2 bytes = 16000.
        Assert.Equal(16000, BitConverter.ToInt32(wav, 28));
        Assert.Equal(16, BitConverter.ToInt16(wav, 34));
        // The data chunk size must equal the decoder's sample count times 2 bytes per 16-bit
        // sample.
        Assert.Equal(Mp3Decoder.Decode("data/tone.mp3").Samples.Length * 2, BitConverter.ToInt32(wav, 40));

        DateTime written = File.GetLastWriteTimeUtc(first.PlayPath);
        // The sleep makes any rewrite of the cache file show a newer write time, so an unchanged
        // stamp proves the second Prepare reused the file.
        Thread.Sleep(20);
        Assert.Equal(first.PlayPath, AudioDecode.Prepare(dir.File("song.mp3")).PlayPath);
        Assert.Equal(written, File.GetLastWriteTimeUtc(first.PlayPath));

        // A changed source gets a cache file of its own.
        File.AppendAllText(dir.File("song.mp3"), "x");
        Assert.NotEqual(first.PlayPath, AudioDecode.Prepare(dir.File("song.mp3")).PlayPath);
    }

    [Fact]
    public void AnMciFriendlyWavWithAnAsciiPathPlaysAsItIsAndOthersAreRewritten()
    {
        using var dir = new TempDir().AsGameRoot();
        Wav.Tone(dir.File("plain.wav"), 0.1);
        Wav.Tone(dir.File("ünïcode.wav"), 0.1);
        // This is a 24-bit PCM WAV with an ASCII name, and the test still expects it to be
        // rewritten.
        Wav.Write(dir.File("deep.wav"), 1, 1, 8000, 24, new byte[300]);

        PreparedTrack plain = AudioDecode.Prepare(dir.File("plain.wav"));
        Assert.Equal(dir.File("plain.wav"), plain.PlayPath);
        Assert.False(plain.Temporary);
        foreach (string name in new[] { "ünïcode.wav", "deep.wav" })
        {
            PreparedTrack p = AudioDecode.Prepare(dir.File(name));
            Assert.True(p.Temporary);
            // Both rewrites must end up in a form IsMciFriendly accepts: one because of its
            // non-ASCII path, one because of its 24-bit samples.
            Assert.True(WavDecoder.IsMciFriendly(p.PlayPath));
        }
    }

    [Fact]
    public void ScanListsMusicFilesInFileNameOrder()
    {
        using var dir = new TempDir().AsGameRoot();
        foreach (string name in new[] { "c.wav", "B.OGG", "a.mp3", "notes.txt", "d.flac" })
            File.WriteAllText(dir.File(name), "");
        Directory.CreateDirectory(dir.File("sfx"));
        // A WAV in the sfx subfolder must not appear in the list.
        File.WriteAllText(dir.File("sfx/tape_insert.wav"), "");

        TrackLibrary.Scan();
        // The expected order a, B, c compares names without regard to case.
        Assert.Equal(new[] { "a.mp3", "B.OGG", "c.wav" }, TrackLibrary.Files.Select(Path.GetFileName));

        // A root that does not exist gives an empty list rather than an exception, and replaces
        // the three earlier results.
        TrackLibrary.Root = dir.File("missing");
        TrackLibrary.Scan();
        Assert.Empty(TrackLibrary.Files);
    }
}

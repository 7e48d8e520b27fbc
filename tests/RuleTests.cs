/*
 * Tests three rules inside the mod directly: how the next or previous track index is chosen, how
 * MCI opening falls back between device types, and how the cassette insert length is read from its
 * WAV. Private statics of CustomMusicMod are reached through reflection. These tests therefore
 * change and reset shared state, which is why they run in the InProcess collection.
 */
using System.Reflection;

namespace CustomMusic.Tests;

[Collection("InProcess")]
public class RuleTests
{
    /// <summary>
    /// Reads a private static field of CustomMusicMod, setting it first when value is non-null, so
    /// this helper cannot write a null.
    /// </summary>
    private static object Field(string name, object value = null)
    {
        FieldInfo f = typeof(CustomMusicMod).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
        if (value != null) f.SetValue(null, value);
        return f.GetValue(null);
    }

    /// <summary>
    /// Sets the current index to from, calls the named private parameterless picker, and returns
    /// the index it chose.
    /// </summary>
    private static int Pick(string method, int from)
    {
        Field("_index", from);
        return (int)typeof(CustomMusicMod).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
    }

    [Fact]
    public void PickNextAndPrevWrapAroundAndSkipBadFiles()
    {
        using var dir = new TempDir().AsGameRoot();
        Cfg.Init();
        Cfg.Shuffle.Value = false;
        TrackLibrary.Files.Clear();
        TrackLibrary.Files.AddRange(new[] { "a", "b", "c", "d" });
        var bad = (HashSet<string>)Field("Bad");
        try
        {
            // With no current track (-1), next gives the first track and previous the last; from 3
            // next wraps to 0, and from 0 previous wraps to 3.
            Assert.Equal(0, Pick("PickNext", -1));
            Assert.Equal(3, Pick("PickPrev", -1));
            Assert.Equal(0, Pick("PickNext", 3));
            Assert.Equal(3, Pick("PickPrev", 0));

            bad.UnionWith(new[] { "A", "d" });
            // "A" marks "a" as bad, so the set ignores case; next from 2 skips d and a to reach 1,
            // and previous from 1 skips a and d to reach 2.
            Assert.Equal(1, Pick("PickNext", 2));
            Assert.Equal(2, Pick("PickPrev", 1));

            // Shuffle draws avoid the current track, but the only good one is still taken.
            Cfg.Shuffle.Value = true;
            bad.Add("b");
            Assert.Equal(2, Pick("PickNext", 2));
            bad.Add("c");
            // With every file bad, both pickers return -1.
            Assert.Equal(-1, Pick("PickNext", 2));
            Assert.Equal(-1, Pick("PickPrev", 2));
        }
        finally
        {
            // The Bad set and the index are static, so they are reset for later tests.
            bad.Clear();
            Field("_index", -1);
        }
    }

    [Fact]
    public void MciOpenFallsBackFromWaveaudioAndReportsAFailedOpen()
    {
        using var dir = new TempDir().AsGameRoot();
        Wav.Write(dir.File("float.wav"), 3, 1, 8000, 32, new byte[32000]);
        File.WriteAllText(dir.File("junk.wav"), "junk");

        // A 32-bit float WAV (format code 3) is reopened as mpegvideo after waveaudio refuses it;
        // 32000 bytes at 8000 Hz × 4 bytes gives 1000 ms.
        Assert.True(MciPlayer.Open(dir.File("float.wav"), "waveaudio"));
        Assert.Equal("mpegvideo", MciPlayer.DeviceType);
        Assert.Equal(1000, MciPlayer.LengthMs);

        // A file no device can open returns false and leaves nothing open; a file that does not
        // exist fails even with no device type given.
        Assert.False(MciPlayer.Open(dir.File("junk.wav"), "mpegvideo"));
        Assert.False(MciPlayer.IsOpen);
        Assert.False(MciPlayer.Open(dir.File("missing.wav"), null));
    }

    [Fact]
    public void TheInsertSoundsLengthIsReadFromItsWav()
    {
        using var dir = new TempDir().AsGameRoot();
        Directory.CreateDirectory(dir.File("sfx"));
        // An extensible header has a longer fmt chunk for the walk to step over.
        Wav.Write(dir.File("sfx/tape_insert.wav"), 1, 2, 8000, 24, new byte[12000], true);
        CassetteSfx.InvalidateCache();
        // 12000 bytes at 8000 Hz × 2 channels × 3 bytes = 48000 bytes per second gives 0.25 s.
        Assert.Equal(0.25f, CassetteSfx.GetInsertDuration(), 3);

        File.Delete(dir.File("sfx/tape_insert.wav"));
        // Without the file, the duration falls back to a fixed 1.735 s; the cache must be
        // invalidated before the change is seen.
        CassetteSfx.InvalidateCache();
        Assert.Equal(1.735f, CassetteSfx.GetInsertDuration(), 3);
    }
}

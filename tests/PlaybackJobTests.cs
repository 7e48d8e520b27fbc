/*
 * Checks how the mod loads, skips, advances, pauses, resumes and stops tracks in a running game,
 * judged from the winmm call log and the player view. Each test sets tracks and preferences on a
 * Game, runs a script, and matches log lines or per-show screens. Several assertions depend on
 * order in the log, such as the cassette sound coming before the MCI play call, or stop, seek and
 * close coming before the eject sound.
 */
using System.Text.RegularExpressions;

namespace CustomMusic.Tests;

public class PlaybackJobTests
{
    [Fact]
    public void WithoutAutoplayTheFirstTrackLoadsPausedAndPlayStartsIt()
    {
        using var game = new Game().Track("a.wav", 5).Track("b.wav").Prefs("Autoplay = false", "Shuffle = false");
        string output = game.Run("scene MainMenu", "wait 0.5", "click MusicTabButton", "show", "click PlayPauseButton", "wait 1", "show");
        string[] screens = Game.Screens(output);

        // With Autoplay off, the first track is opened but does not play until Play is clicked.
        Assert.Contains("[CustomMusic] loaded 'a' on pause", screens[0]);
        Assert.Contains("PlayerView/StatusLabel: Stopped", screens[1]);
        Assert.Contains("PlayerView/PlayPauseButton/Text: Play", screens[1]);
        Assert.Contains("[winmm] sound tape_insert.wav", screens[1]);
        Assert.Contains("PlayerView/StatusLabel: Playing  0:00 / 0:05", screens[2]);
        // The insert sound must be logged before the track's MCI play command.
        Assert.True(output.IndexOf("[winmm] sound tape_insert.wav") < output.IndexOf("[winmm] play cm_track"));
    }

    [Fact]
    public void TracksArePreparedOnceAndABrokenOneIsSkipped()
    {
        // Sorted by name the list is a, b, c, d, so the broken d.mp3 comes last.
        using var game = new Game().Track("a.mp3").Track("b.ogg").Track("c.wav").Prefs("Shuffle = false");
        File.WriteAllText(game.File("d.mp3"), "not an mp3");

        string first = game.Run("scene MainMenu", "wait 4", "click MusicTabButton", "show");
        // Only the MP3 and OGG are decoded into the cache; c.wav is opened in place, as the next
        // line checks.
        Assert.Equal(2, Regex.Matches(first, "cached WAV").Count);
        Assert.Contains($"[winmm] open \"{game.File("c.wav")}\" type waveaudio", first);
        // Slicing from the skip message checks that play wraps back to a after d fails.
        Assert.Contains("[CustomMusic] playing 'a'", first[first.IndexOf("'d.mp3' skipped, trying next")..]);
        // The status line carries a bad count of 1 for d.mp3.
        Assert.Matches(@"StatusLabel: \w.*\(bad: 1\)", first);

        // A second run on the same folder reuses the cached WAVs: it opens two files from
        // CustomMusicCache but logs no new "cached WAV" line.
        string second = game.Run("scene MainMenu", "wait 1.5");
        Assert.Contains("[CustomMusic] playing 'b'", second);
        Assert.Equal(2, Regex.Matches(second, @"\[winmm\] open .*CustomMusicCache/\w+\.wav").Count);
        Assert.DoesNotContain("cached WAV", second);
    }

    [Theory]
    [InlineData(0, "a,b,a")]
    [InlineData(1, "a,a,a")]
    [InlineData(2, "a,b")]
    public void AtATracksEndTheNextStartsPerLoop(int loop, string played)
    {
        // Loop 0 wraps past the last track (a, b, a), Loop 1 repeats the current one (a, a, a),
        // and Loop 2 stops after the last one (a, b) and logs the finished message.
        using var game = new Game().Track("a.wav").Track("b.wav").Prefs("Shuffle = false", $"Loop = {loop}");
        string output = game.Run("scene MainMenu", "wait 3.5");
        // Take(3) keeps only the first three track starts within the 3.5 s run.
        var tracks = Regex.Matches(output, @"playing '(\w)'").Select(m => m.Groups[1].Value).Take(3);
        Assert.Equal(played, string.Join(",", tracks));
        Assert.Equal(loop == 2, output.Contains("playlist finished (Loop OFF)"));
    }

    [Fact]
    public void WhenEveryFileFailsPlaybackStopsWithAWarning()
    {
        using var game = new Game();
        foreach (string name in new[] { "x.mp3", "y.ogg", "z.wav" })
            File.WriteAllText(game.File(name), "junk");
        string output = game.Run("scene MainMenu", "wait 3", "click MusicTabButton", "show");
        Assert.Contains("[WARNING] [CustomMusic] all 3 track(s) failed to load - playback stopped", output);
        Assert.Contains("PlayerView/StatusLabel: Stopped (bad: 3)", output);
    }

    [Fact]
    public void PauseEjectsAndPlayInsertsThenFadesInWhereItPaused()
    {
        using var game = new Game().Track("a.wav", 10).Prefs("Crossfade = 2.0");
        string output = game.Run("scene MainMenu", "wait 2.5", "click MusicTabButton", "click PlayPauseButton", "wait 0.5", "show",
            "click PlayPauseButton", "wait 3", "show");
        string[] screens = Game.Screens(output);

        // Pausing sends the MCI pause before the eject sound.
        Assert.Contains("[winmm] pause cm_track -> 0\n[winmm] sound tape_eject.wav", screens[0]);
        Assert.Contains("PlayerView/PlayPauseButton/Text: Play", screens[1]);
        string resumed = screens[1][screens[1].IndexOf("[winmm] sound tape_insert.wav")..];
        Assert.Contains("[winmm] resume cm_track -> 0", resumed);
        // These are the setaudio values logged after Play: the 2 s crossfade ramps from 0 up to
        // 1000 in between 15 and 60 steps.
        var volumes = Regex.Matches(resumed, @"volume to (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.Equal(0, volumes[0]);
        Assert.Equal(1000, volumes[^1]);
        Assert.InRange(volumes.Count, 15, 60);
        // A clock near 0:04 or 0:05 shows play carried on from the pause about 2.5 s in rather
        // than restarting.
        Assert.Matches(@"StatusLabel: Playing  0:0[45] / 0:10", screens[2]);
    }

    [Fact]
    public void NextAndPrevLoadTheirTrackPaused()
    {
        using var game = new Game().Track("a.wav", 10).Track("b.wav").Track("c.wav").Prefs("Shuffle = false");
        string output = game.Run("scene MainMenu", "wait 0.5", "click MusicTabButton", "click NextButton", "wait 0.5", "show",
            "click PrevButton", "wait 0.5", "click PrevButton", "wait 0.5", "show");
        string[] screens = Game.Screens(output);

        Assert.Contains("[winmm] sound tape_eject.wav", screens[0]);
        // Next ejects and loads b paused, even though a was playing.
        Assert.Contains("[CustomMusic] loaded 'b' on pause", screens[0]);
        Assert.Contains("PlayerView/TrackLabel: [2/3] b", screens[1]);
        Assert.Contains("PlayerView/StatusLabel: Stopped", screens[1]);
        // From b, the first Prev goes to a and the second wraps to c, the last of three.
        Assert.Contains("PlayerView/TrackLabel: [3/3] c", screens[2]);
    }

    [Fact]
    public void StopEjectsAndClosesTheTrack()
    {
        using var game = new Game().Track("a.wav", 10);
        string output = game.Run("scene MainMenu", "wait 0.5", "click MusicTabButton", "click StopButton", "wait 0.5", "show");
        // Stop runs stop, rewind to start and close, and only then plays the eject sound.
        Assert.Contains("[winmm] stop cm_track -> 0\n[winmm] seek cm_track to start -> 0\n[winmm] close cm_track -> 0\n[winmm] sound tape_eject.wav", output);
        Assert.Contains("PlayerView/TrackLabel: Track: —", output);
        Assert.Contains("PlayerView/StatusLabel: Stopped", output);
    }
}

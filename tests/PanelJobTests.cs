/*
 * Drives a running game through scripted commands to check the mod's Music tab: when its player
 * view shows, how its buttons change settings and device volume, and how the playlist pages. Game
 * builds a game folder with tracks and preferences, and Run executes the script and returns its
 * log. Game.Screens cuts that log at each show, so screens[0] holds what came before the first
 * show and screens[n] begins with the n-th UI dump. Start, WaitFor and Finish let a test change
 * files while the script is still running.
 */
using System.Text.RegularExpressions;

namespace CustomMusic.Tests;

public class PanelJobTests
{
    [Fact]
    public void TheMusicTabShowsThePlayerUntilAStockTabOpens()
    {
        using var game = new Game().Track("a.wav", 10);
        string output = game.Run("scene MainMenu", "wait 0.5", "show", "click MusicTabButton", "show", "wait 2", "show",
            "click VideoTabButton", "show", "click MusicTabButton", "tab 2", "show");
        string[] screens = Game.Screens(output);

        Assert.Contains("GamePanel/Text: Game settings", screens[1]);
        Assert.DoesNotContain("PlayerView", screens[1]);
        Assert.DoesNotContain("GamePanel", screens[2]);
        Assert.Contains("CustomMusicSettings/PlayerView/TrackLabel: [1/1] a", screens[2]);
        Assert.DoesNotContain("PlaylistView", screens[2]);
        // After about 0.5 s of play the clock may read 0:00 or 0:01, hence the character class;
        // the following wait 2 moves it to 0:02 or 0:03.
        Assert.Matches(@"StatusLabel: Playing  0:0[01] / 0:10", screens[2]);
        Assert.Matches(@"StatusLabel: Playing  0:0[23] / 0:10", screens[3]);
        Assert.Contains("VideoPanel/Text: Video settings", screens[4]);
        Assert.DoesNotContain("PlayerView", screens[4]);
        Assert.Contains("AudioPanel/Text: Audio settings", screens[5]);
        Assert.DoesNotContain("PlayerView", screens[5]);
    }

    [Fact]
    public void ShuffleAndLoopButtonsAreSavedAndShown()
    {
        using var game = new Game().Track("a.wav");
        // Shuffle starts on, so one click turns it off; Loop is clicked twice, stepping from 0 to
        // 2, which its label shows as OFF.
        string output = game.Run("scene MainMenu", "click MusicTabButton", "click ShuffleButton", "click LoopButton", "wait 0.4",
            "click LoopButton", "show");
        Assert.Contains("PlayerView/ShuffleButton/Text: Shuffle: OFF", output);
        Assert.Contains("PlayerView/LoopButton/Text: Loop: OFF", output);
        // Both settings must be written to the config file, not only shown on the buttons.
        Assert.Contains("Shuffle = false", game.Cfg);
        Assert.Contains("Loop = 2", game.Cfg);
    }

    [Fact]
    public void VolumeStepsMuteAndTheGameSliderSetTheDeviceVolume()
    {
        using var game = new Game().Track("a.wav", 10).Prefs("Crossfade = 0.0");
        string output = game.Run("scene MainMenu", "wait 0.3", "click MusicTabButton", "click VolDownButton", "wait 0.4",
            "click VolDownButton", "slider 0.5", "wait 1.2", "show", "click VolButton", "wait 0.4", "show", "click VolButton", "wait 0.3");
        string[] screens = Game.Screens(output);

        // Device volume uses a 0–1000 scale: 80% after the two down-clicks times the game slider's
        // 0.5 gives 0.8 × 0.5 × 1000 = 400.
        Assert.Contains("[winmm] setaudio cm_track volume to 400 -> 0", screens[0]);
        Assert.Contains("PlayerView/VolButton/Text: Vol: 80%", screens[1]);
        // The first VolButton click mutes and sends 0, logged right after the dump that still
        // reads 80%.
        Assert.Contains("[winmm] setaudio cm_track volume to 0 -> 0", screens[1]);
        Assert.Contains("PlayerView/VolButton/Text: Vol: 0%", screens[2]);
        // The second VolButton click sends 500, that is 100% scaled by the 0.5 slider, and the
        // config then holds Volume 1.0.
        Assert.Contains("[winmm] setaudio cm_track volume to 500 -> 0", screens[2]);
        Assert.Contains("Volume = 1.0", game.Cfg);
    }

    [Fact]
    public void ReloadRescansClearsBadMarksAndStartsWantedPlay()
    {
        using var game = new Game().Prefs("Shuffle = false");
        // The track starts as an unreadable file, so the first load fails and marks it bad.
        File.WriteAllText(game.File("a.wav"), "not a wav yet");
        game.Start("scene MainMenu", "wait 2", "click MusicTabButton", "click PlayPauseButton", "wait 0.3", "click ReloadButton",
            "wait 1", "show");
        // Waiting for the failure line before writing real WAVs puts the new files after the
        // failed load but before the scripted Reload click.
        game.WaitFor("all 1 track(s) failed");
        Wav.Tone(game.File("a.wav"), 5);
        Wav.Tone(game.File("b.wav"), 1);

        string output = game.Finish();
        Assert.Contains("[CustomMusic] rescan: 2 track(s)", output);
        Assert.Contains("PlayerView/TrackLabel: [1/2] a", output);
        // Reload must rescan, drop the bad mark on a.wav and start playing because Play had been
        // pressed; the newline right after 0:05 shows no "(bad: n)" suffix remains.
        Assert.Contains("PlayerView/StatusLabel: Playing  0:00 / 0:05\n", output);
    }

    [Fact]
    public void ThePlaylistPagesFiveTracksAndARowSelectsItsTrack()
    {
        using var game = new Game().Prefs("Autoplay = false", "Shuffle = false");
        for (int i = 1; i <= 7; i++) game.Track($"t{i}.wav");
        string output = game.Run("scene MainMenu", "wait 0.3", "click MusicTabButton", "click ViewPlaylistButton", "show",
            "click PageNextButton", "wait 0.4", "click PageNextButton", "click SlotButton_1", "wait 0.5", "show");
        string[] screens = Game.Screens(output);

        // Seven tracks at five rows per page give two pages, and ▶ marks the loaded track.
        Assert.Contains("PlaylistView/PlaylistTitle: Playlist (7) — Page 1/2", screens[1]);
        Assert.Contains("PlaylistView/SlotButton_0/Text: ▶ 1. t1", screens[1]);
        Assert.Contains("PlaylistView/SlotButton_4/Text:   5. t5", screens[1]);
        Assert.DoesNotContain("PlayerView", screens[1]);
        // This log follows the first dump: the second PageNext on page 2 stays there, so
        // SlotButton_1 selects track 5 + 2 = 7 and loads it paused.
        Assert.Contains("[CustomMusic] loaded 't7' on pause", screens[1]);
        Assert.Contains("PlaylistView/PlaylistTitle: Playlist (7) — Page 2/2", screens[2]);
        Assert.Contains("PlaylistView/SlotButton_0/Text:   6. t6", screens[2]);
        Assert.Contains("PlaylistView/SlotButton_1/Text: ▶ 7. t7", screens[2]);
        // Page 2 holds only tracks 6 and 7, so it shows no third row at all.
        Assert.DoesNotContain("SlotButton_2", screens[2]);
    }

    [Fact]
    public void AReloadPullsThePlaylistPageBackIntoRange()
    {
        using var game = new Game().Prefs("Autoplay = false", "Shuffle = false");
        for (int i = 1; i <= 7; i++) game.Track($"t{i}.wav");
        game.Start("scene MainMenu", "wait 0.3", "click MusicTabButton", "click ViewPlaylistButton", "click PageNextButton",
            "click BackToPlayerButton", "click ReloadButton", "wait 0.4", "click ViewPlaylistButton", "show");
        // The files are deleted while the script runs, after the startup track count is logged and
        // before the Reload click.
        game.WaitFor("tracks: 7");
        for (int i = 4; i <= 7; i++) File.Delete(game.File($"t{i}.wav"));

        string output = game.Finish();
        // With 3 tracks left there is one page, so the page 2 kept from before the reload is
        // pulled back to 1.
        Assert.Contains("PlaylistView/PlaylistTitle: Playlist (3) — Page 1/1", output);
        Assert.Contains("PlaylistView/SlotButton_2/Text:   3. t3", output);
    }
}

/*
 * Runs one game end to end: the game loads the mod, which lists three tracks, loads its embedded
 * NLayer and NVorbis decoders, blocks the stock main-menu music and plays its own tracks.
 */
namespace CustomMusic.Tests;

public class StartTests
{
    [Fact]
    public void TheGameStartsTheModWhichReplacesTheStockMusicAndShowsItsTab()
    {
        using var game = new Game().Track("a.mp3").Track("b.ogg").Track("c.wav", 20).Prefs("Shuffle = false");
        string output = game.Run("scene MainMenu", "wait 5", "click MusicTabButton", "show", "quit");

        Assert.Contains("[Game] loaded mod CustomMusic v1.0.0 by CustomMusic", output);
        Assert.Contains("[CustomMusic] tracks: 3", output);
        Assert.Contains("[CustomMusic] patched MusicManager.StartMusic", output);
        Assert.Contains("[CustomMusic] successfully loaded embedded 'NLayer'", output);
        Assert.Contains("[CustomMusic] successfully loaded embedded 'NVorbis'", output);
        Assert.Contains("[CustomMusic] blocked stock StartMusic(isMainMenu=True)", output);
        Assert.DoesNotContain("stock music starts", output);
        // c.wav is opened in place as waveaudio, and after 5 s the player shows it as the third of
        // three, playing, with Pause offered.
        Assert.Contains($"[winmm] open \"{game.File("c.wav")}\" type waveaudio alias cm_track -> 0", output);
        Assert.Contains("[winmm] play cm_track -> 0", output);
        Assert.Contains("CustomMusicSettings/PlayerView/TrackLabel: [3/3] c", output);
        Assert.Matches(@"PlayerView/StatusLabel: Playing  0:0\d / 0:20", output);
        Assert.Contains("PlayerView/PlayPauseButton/Text: Pause", output);
    }
}

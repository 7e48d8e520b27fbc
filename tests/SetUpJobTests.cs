/*
 * Checks what the mod does at game start and quit: writing its config and sound files, listing
 * tracks, patching game methods, and leaving the stock music alone when it has nothing to replace.
 * Each test runs a Game and inspects its log and the files left behind.
 */
namespace CustomMusic.Tests;

public class SetUpJobTests
{
    [Fact]
    public void SetUpWritesDefaultsKeepsEditsAndOwnSoundsAndPatchesTheGame()
    {
        using var game = new Game().Track("a.wav").Track("b.mp3").Prefs("Shuffle = false", "Volume = 0.5");
        Directory.CreateDirectory(game.File("sfx"));
        File.WriteAllText(game.File("sfx/tape_eject.wav"), "mine");

        string output = game.Run("quit");

        // All default settings are written, while the preset Shuffle and Volume values survive.
        foreach (string line in new[] { "Schema = 2", "Enabled = true", "ReplaceStock = true", "Autoplay = true",
            "Shuffle = false", "Loop = 0", "CassetteSfx = true", "Crossfade = 1.0", "Volume = 0.5", "Verbose = true" })
            Assert.Contains(line, game.Cfg);
        Assert.Contains("[CustomMusic] ready (replaceStock=True, shuffle=False)", output);
        // A tape_insert.wav that was not there is written in a form MCI can play, while the user's
        // own tape_eject.wav is left unchanged.
        Assert.True(WavDecoder.IsMciFriendly(game.File("sfx/tape_insert.wav")));
        Assert.Equal("mine", File.ReadAllText(game.File("sfx/tape_eject.wav")));
        Assert.Contains("[CustomMusic] tracks: 2\n[CustomMusic]   a.wav\n[CustomMusic]   b.mp3\n", output);
        foreach (string method in new[] { "MusicManager.StartMusic", "MenuUIManager.ChangeActiveTab", "Button.OnPointerClick" })
            Assert.Contains("[CustomMusic] patched " + method, output);
    }

    [Fact]
    public void StockMusicPlaysWhenReplacementIsOffOrTheFolderIsEmpty()
    {
        using var off = new Game().Track("a.wav").Prefs("ReplaceStock = false");
        using var empty = new Game();
        // Both games are started together and finished one by one; in either case the stock music
        // starts and nothing is blocked.
        foreach (Game game in new[] { off.Start("scene Hub"), empty.Start("scene Hub") })
        {
            string output = game.Finish();
            Assert.Contains("[Game] stock music starts (isMainMenu=False)", output);
            Assert.DoesNotContain("blocked stock", output);
        }
    }

    [Fact]
    public void WhenDisabledTheStockMusicStaysAndNothingPlays()
    {
        using var game = new Game().Track("a.wav").Prefs("Enabled = false");
        string output = game.Run("scene MainMenu", "wait 1.5", "click MusicTabButton", "show");
        Assert.Contains("[Game] stock music starts (isMainMenu=True)", output);
        // When disabled, the mod makes no winmm call at all, and its tab shows only the disabled
        // status.
        Assert.DoesNotContain("[winmm]", output);
        Assert.Contains("PlayerView/StatusLabel: Mod disabled", output);
    }

    [Fact]
    public void QuitClosesThePlayingTrack()
    {
        using var game = new Game().Track("a.wav", 10);
        string output = game.Run("scene MainMenu", "wait 0.5", "quit");
        Assert.Contains("[winmm] play cm_track -> 0", output);
        // Closing the track must be the last thing logged.
        Assert.EndsWith("[winmm] close cm_track -> 0", output.TrimEnd());
    }
}

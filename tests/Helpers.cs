using System.Diagnostics;
using System.Text;
using MelonLoader.Utils;

namespace CustomMusic.Tests;

// In-process tests share the mod's static state, so they run one at a time.
[CollectionDefinition("InProcess", DisableParallelization = true)]
public class InProcessCollection { }

internal static class Wav
{
    // A RIFF/WAVE file of raw sample bytes; extensible files carry the format as their subformat.
    public static void Write(string path, int format, int channels, int rate, int bits, byte[] data, bool extensible = false)
    {
        using var bw = new BinaryWriter(File.Create(path));
        int fmtLen = extensible ? 40 : 16;
        bw.Write(Encoding.ASCII.GetBytes("RIFF"));
        bw.Write(4 + 8 + fmtLen + 8 + data.Length);
        bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        bw.Write(fmtLen);
        bw.Write((short)(extensible ? 0xFFFE : format));
        bw.Write((short)channels);
        bw.Write(rate);
        bw.Write(rate * channels * bits / 8);
        bw.Write((short)(channels * bits / 8));
        bw.Write((short)bits);
        if (extensible)
        {
            bw.Write((short)22);
            bw.Write((short)bits);
            bw.Write(0);
            bw.Write((short)format);
            bw.Write(new byte[14]);
        }
        bw.Write(Encoding.ASCII.GetBytes("data"));
        bw.Write(data.Length);
        bw.Write(data);
    }

    // A 16-bit mono 8 kHz tone.
    public static void Tone(string path, double seconds)
    {
        var data = new byte[(int)(8000 * seconds) * 2];
        for (int i = 0; i < data.Length / 2; i++)
            BitConverter.TryWriteBytes(data.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 0.3)));
        Write(path, 1, 1, 8000, 16, data);
    }
}

internal sealed class TempDir : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("cm").FullName;
    public string Music => Path.Combine(Root, "UserData", "CustomMusic");

    public TempDir() => Directory.CreateDirectory(Music);

    public string File(string name) => Path.Combine(Music, name);

    // Points the stand-in MelonLoader at this folder, for code run in process.
    public TempDir AsGameRoot()
    {
        MelonEnvironment.GameRootDirectory = Root;
        TrackLibrary.Root = Music;
        return this;
    }

    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>
/// A fresh game folder with the built mod in Mods, run by the stand-in game on typed commands.
/// </summary>
internal sealed class Game : IDisposable
{
    private static readonly string TestBin = AppContext.BaseDirectory;
    private readonly TempDir _dir = new TempDir();

    public string Root => _dir.Root;

    public Game()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Mods"));
        System.IO.File.Copy(Path.Combine(TestBin, "CustomMusic.dll"), Path.Combine(Root, "Mods", "CustomMusic.dll"));
    }

    // An mp3 or ogg is the half-second test clip; a wav is a tone of the given length.
    public Game Track(string name, double seconds = 1.0)
    {
        string ext = Path.GetExtension(name);
        if (ext == ".wav") Wav.Tone(File(name), seconds);
        else System.IO.File.Copy(Path.Combine(TestBin, "data", "tone" + ext), File(name));
        return this;
    }

    public string File(string name) => _dir.File(name);

    // [CustomMusic] settings written before the start, e.g. "Shuffle = false".
    public Game Prefs(params string[] lines)
    {
        Directory.CreateDirectory(Path.Combine(Root, "UserData"));
        System.IO.File.WriteAllText(Path.Combine(Root, "UserData", "MelonPreferences.cfg"),
            "[CustomMusic]\n" + string.Join("\n", lines) + "\n");
        return this;
    }

    public string Cfg => System.IO.File.ReadAllText(Path.Combine(Root, "UserData", "MelonPreferences.cfg"));

    private readonly StringBuilder _output = new StringBuilder();
    private Process _process;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    // Starts the stand-in game on typed commands; standard output and error are read as one.
    public Game Start(params string[] commands)
    {
        // stubs/bin/<configuration>/net10.0, beside this test's own bin/<configuration>/net10.0
        var bin = new DirectoryInfo(TestBin.TrimEnd('/'));
        string repo = bin.Parent.Parent.Parent.Parent.FullName;
        string game = Path.Combine(repo, "stubs", "bin", bin.Parent.Name, "net10.0", "StandInGame.dll");
        var psi = new ProcessStartInfo("/bin/sh") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string a in new[] { "-c", "exec dotnet \"$0\" \"$1\" 2>&1", game, Root }) psi.ArgumentList.Add(a);
        lock (_output) _output.Clear();
        _process?.Dispose();
        _process = Process.Start(psi);
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        foreach (string c in commands) _process.StandardInput.WriteLine(c);
        return this;
    }

    public void WaitFor(string text)
    {
        var clock = Stopwatch.StartNew();
        while (!Output.Contains(text))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 60, "the game never printed: " + text);
            Thread.Sleep(20);
        }
    }

    // Ends the input, which quits the game, and returns all it printed.
    public string Finish()
    {
        _process.StandardInput.Close();
        Assert.True(_process.WaitForExit(120_000), "the game did not quit");
        _process.WaitForExit();
        Assert.Equal(0, _process.ExitCode);
        return Output;
    }

    public string Run(params string[] commands) => Start(commands).Finish();

    // The output cut where each show starts (at the plate's header): [0] is all before the first
    // show, [n] is show n and what followed it.
    public static string[] Screens(string output) => output.Split("SettingsLabel/SettingsText: Settings\n");

    public void Dispose()
    {
        _process?.Dispose();
        _dir.Dispose();
    }
}

using MelonLoader;
using MelonLoader.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

[assembly: MelonInfo(typeof(CustomMusic.CustomMusicMod), "CustomMusic", "1.0.0", "CustomMusic")]

namespace CustomMusic
{
    /// <summary>
    /// The player's music folder, UserData/CustomMusic: the tracks in it, its starter files, and
    /// the preparation of a track for MCI.
    /// </summary>
    internal static class TrackLibrary
    {
        private const string Tag = "[CustomMusic]";

        public static string Root { get; set; }

        // Full paths, in file-name order.
        public static List<string> Files { get; } = new List<string>();

        public static void Scan()
        {
            Files.Clear();
            if (string.IsNullOrEmpty(Root) || !Directory.Exists(Root))
                return;

            // Only the folder itself; the sfx subfolder holds the cassette sounds, not music.
            foreach (string f in Directory.GetFiles(Root))
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                if (ext == ".mp3" || ext == ".ogg" || ext == ".wav")
                    Files.Add(f);
            }
            Files.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(Path.GetFileName(a), Path.GetFileName(b)));
        }

        public static void EnsureStarterFiles()
        {
            Directory.CreateDirectory(Root);
            CassetteSfx.EnsureSfxFiles();
        }

        // Decoding takes seconds for a long track, so it runs off the main thread while frames
        // go on.
        public static IEnumerator Prepare(string path, Action<PreparedTrack> done)
        {
            Task<PreparedTrack> job = Task.Run(() => AudioDecode.Prepare(path));
            while (!job.IsCompleted)
                yield return null;

            if (job.IsFaulted)
            {
                MelonLogger.Warning($"{Tag} could not prepare '{Path.GetFileName(path)}': {job.Exception.GetBaseException().Message}");
                done(null);
            }
            else
            {
                done(job.Result);
            }
        }

        // The resolver can run before OnInitializeMelon sets Root, so the folder is worked out
        // the same way here.
        public static string GetGameMusicDirectory()
        {
            if (!string.IsNullOrEmpty(Root))
                return Root;
            try
            {
                return Path.Combine(MelonEnvironment.UserDataDirectory, "CustomMusic");
            }
            catch
            {
                return null;
            }
        }
    }
}

/*
 * Turns music files into something the Windows MCI player can open and plays short cassette sound
 * effects. Prepare chooses by extension. It first reuses a 16-bit PCM WAV cached under
 * UserData/CustomMusicCache, keyed on the source path, write time and size. Otherwise it decodes
 * through OggDecoder, Mp3Decoder or WavDecoder into a DecodedAudio and writes a new cached WAV.
 * CassetteSfx copies embedded tape sounds into Root/sfx when they are missing, plays them
 * asynchronously through PlaySoundW, and reads the insert sound's duration once, caching it until
 * InvalidateCache. Both parts depend on TrackLibrary.Root being set, and PlayInsert and PlayEject
 * read Cfg.CassetteSfx, so Cfg.Init must have run first.
 */
using MelonLoader;
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace CustomMusic
{
    // ==================================================================
    //  AUDIO DATA. Decoded tracks become 16-bit PCM in a RIFF/WAVE cache
    //  file, which the Windows MCI player handles well.
    // ==================================================================
    internal sealed class DecodedAudio
    {
        public string Name;
        public int Channels;
        public int SampleRate;          // 0 = unknown
        public float[] Samples;         // interleaved, normalised to -1..1

        /// <summary>
        /// Whole frames divided by sample rate, truncated to milliseconds; for example 441000
        /// samples at 2 channels and 44100 Hz give 220500 frames and 5000 ms. It returns 0 whenever
        /// the channel count, rate or samples are unknown.
        /// </summary>
        public int LengthMs
        {
            get
            {
                if (Channels <= 0 || SampleRate <= 0 || Samples == null)
                    return 0;
                // Integer division drops a trailing partial frame, so 5 samples in stereo count as
                // 2 frames.
                long frames = Samples.Length / Channels;
                return (int)(frames * 1000L / SampleRate);
            }
        }
    }

    /// <summary>
    /// Result of AudioDecode.Prepare, telling the player which file to open and whether that file
    /// lives in the decode cache.
    /// </summary>
    internal sealed class PreparedTrack
    {
        public string PlayPath;     // what MCI opens
        public string DeviceType;   // MCI "type" (always "waveaudio")
        // true = a decoded WAV in the cache folder.
        // false = the source file itself is played.
        public bool Temporary;
    }

    /// <summary>
    /// Growable float array used to collect samples whose final count is not known in advance;
    /// Count is the number of valid items, and the array beyond Count is spare capacity.
    /// </summary>
    internal sealed class FloatBuffer
    {
        private float[] _data;
        public int Count;

        public FloatBuffer(int capacity)
        {
            // The 4096 floor keeps the array non-empty, which the doubling loop in Ensure needs in
            // order to ever grow past zero.
            _data = new float[Math.Max(4096, capacity)];
        }

        /// <summary>
        /// A count of zero or less is ignored; items are always copied from the start of src.
        /// </summary>
        public void AddRange(float[] src, int count)
        {
            if (count <= 0)
                return;
            Ensure(Count + count);
            Array.Copy(src, 0, _data, Count, count);
            Count += count;
        }

        /// <summary>
        /// Trims the backing array to Count and returns that same array, not a copy.
        /// </summary>
        public float[] Finish()
        {
            if (Count != _data.Length)
                Array.Resize(ref _data, Count);
            return _data;
        }

        /// <summary>
        /// Grows by doubling until needed fits; for example, a capacity of 4096 asked for 10000
        /// goes to 8192, then 16384, in a single resize.
        /// </summary>
        private void Ensure(int needed)
        {
            if (needed <= _data.Length)
                return;
            int cap = _data.Length;
            while (cap < needed)
                cap = cap >= (1 << 30) ? int.MaxValue : cap * 2;
            Array.Resize(ref _data, cap);
        }
    }

    // ==================================================================
    //  Decode + write a temp 16-bit PCM RIFF/WAVE.
    // ==================================================================
    internal static class AudioDecode
    {
        private const string Tag = "[CustomMusic]";

        /// <summary>
        /// Returns a track MCI can open, or lets decoder and IO exceptions reach the caller. The
        /// extension is lower-cased, so ".OGG" and ".ogg" are handled the same, and any extension
        /// not listed is handed to MCI unchanged.
        /// </summary>
        public static PreparedTrack Prepare(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();

            // The cache check runs before the extension checks, so any source that already has a
            // decoded copy is served from the cache, even a .wav that could be played directly.
            string cached = TryGetCachedWav(path);
            if (cached != null)
                return new PreparedTrack { PlayPath = cached, DeviceType = "waveaudio", Temporary = true };

            if (ext == ".ogg")
            {
                DecodedAudio d = OggDecoder.Decode(path);
                return new PreparedTrack { PlayPath = WriteTempWav(path, d), DeviceType = "waveaudio", Temporary = true };
            }
            if (ext == ".mp3")
            {
                DecodedAudio d = Mp3Decoder.Decode(path);
                return new PreparedTrack { PlayPath = WriteTempWav(path, d), DeviceType = "waveaudio", Temporary = true };
            }
            if (ext == ".wav")
            {
                // Only an MCI-friendly .wav with an ASCII path skips the
                // temp WAV; every other .wav is decoded and rewritten.
                if (WavDecoder.IsMciFriendly(path) && IsAscii(path))
                    return new PreparedTrack { PlayPath = path, DeviceType = "waveaudio", Temporary = false };
                DecodedAudio d = WavDecoder.Decode(path);
                return new PreparedTrack { PlayPath = WriteTempWav(path, d), DeviceType = "waveaudio", Temporary = true };
            }
            return new PreparedTrack { PlayPath = path, DeviceType = "waveaudio", Temporary = false };
        }

        /// <summary>
        /// Any character above 127 fails, and an empty string counts as ASCII.
        /// </summary>
        private static bool IsAscii(string s)
        {
            for (int i = 0; i < s.Length; i++)
                if (s[i] > 127) return false;
            return true;
        }

        // The source file dates are unchanged → reuse the same WAV even
        // across process restarts.
        private static string TryGetCachedWav(string source)
        {
            // Returns null when the cache folder or cached file is missing, when that file holds
            // no more than its 44-byte header, or on any exception, for example when the source
            // file no longer exists.
            try
            {
                string cache = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "CustomMusicCache");
                if (!Directory.Exists(cache))
                    return null;
                // This key must match the one built in WriteTempWav. Editing or replacing the
                // source changes its time or size, so a new key and a new cache file result.
                string key = Hash(source + "|" + File.GetLastWriteTimeUtc(source).Ticks + "|" + new FileInfo(source).Length);
                string dest = Path.Combine(cache, key + ".wav");
                if (File.Exists(dest) && new FileInfo(dest).Length > 44)
                    return dest;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rejects empty or format-less audio, then checks the cache a second time before writing,
        /// so a finished copy is never rewritten.
        /// </summary>
        private static string WriteTempWav(string source, DecodedAudio audio)
        {
            if (audio == null || audio.Samples == null || audio.Samples.Length == 0)
                throw new InvalidDataException("empty PCM data");
            if (audio.Channels <= 0 || audio.SampleRate <= 0)
                throw new InvalidDataException($"bad audio format: {audio.Channels} ch, {audio.SampleRate} Hz");

            string cacheDir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "CustomMusicCache");
            Directory.CreateDirectory(cacheDir);

            string key = Hash(source + "|" + File.GetLastWriteTimeUtc(source).Ticks + "|" + new FileInfo(source).Length);
            string dest = Path.Combine(cacheDir, key + ".wav");
            if (File.Exists(dest) && new FileInfo(dest).Length > 44)
                return dest;

            // Atomic write: stream to a .tmp then rename.
            string tmp = dest + ".tmp";
            // Samples stream into dest plus ".tmp", so a crash during writing leaves only the .tmp
            // file and never a short file under the real cache name.
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 65536))
            using (BinaryWriter bw = new BinaryWriter(fs, Encoding.ASCII))
            {
                int channels = audio.Channels;
                // Trims to whole frames, so 5 samples in stereo become 4.
                int sampleCount = audio.Samples.Length / channels * channels; // whole frames only

                // Two bytes for each 16-bit sample.
                int dataLen = sampleCount * 2;

                // RIFF header 44 bytes, written ONCE before the stream loop.
                bw.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after its own 8 bytes: 4 for "WAVE", 24 for the
                // fmt chunk, 8 for the data header, plus dataLen.
                bw.Write(36 + dataLen);
                bw.Write(Encoding.ASCII.GetBytes("WAVE"));
                bw.Write(Encoding.ASCII.GetBytes("fmt "));
                bw.Write(16);
                bw.Write((short)1);                           // PCM
                bw.Write((short)channels);
                bw.Write(audio.SampleRate);
                // The byte rate is rate × channels × 2, so 44100 Hz stereo gives 176400 bytes per
                // second, with a block align of 4.
                bw.Write(audio.SampleRate * channels * 2);
                bw.Write((short)(channels * 2));
                bw.Write((short)16);
                bw.Write(Encoding.ASCII.GetBytes("data"));
                bw.Write(dataLen);

                // 16 KB holds exactly the 8192 samples converted on each pass.
                byte[] chunk = new byte[16 * 1024];
                int pos = 0;
                while (pos < sampleCount)
                {
                    int n = Math.Min(8192, sampleCount - pos);
                    for (int i = 0; i < n; i++)
                    {
                        float s = audio.Samples[pos + i];
                        // Values are clamped first, so samples over full scale clip instead of
                        // wrapping around.
                        if (s > 1f) s = 1f; else if (s < -1f) s = -1f;
                        // Positive values scale by 32767 and negative ones by 32768, so +1 maps to
                        // 32767 and -1 to -32768. Math.Round rounds halves to even, so 0.5 × 32767
                        // = 16383.5 becomes 16384.
                        short v = (short)Math.Round(s >= 0f ? s * 32767f : s * 32768f);
                        // Little-endian order, low byte first, as RIFF PCM expects.
                        chunk[i * 2] = (byte)(v & 0xff);
                        chunk[i * 2 + 1] = (byte)((v >> 8) & 0xff);
                    }
                    fs.Write(chunk, 0, n * 2);
                    pos += n;
                }
            }
            // Overwrites any existing dest, so a file written in the meantime is simply replaced.
            File.Move(tmp, dest, true);
            MelonLogger.Msg($"{Tag} cached WAV: {Path.GetFileName(dest)} ({new FileInfo(dest).Length / 1024} KB)");
            return dest;
        }

        /// <summary>
        /// Lower-case hex SHA-1 of the key text, 40 characters long, used only as a cache file
        /// name.
        /// </summary>
        private static string Hash(string text)
        {
            using var sha = System.Security.Cryptography.SHA1.Create();
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // ==================================================================
    //  CASSETTE SOUND EFFECTS (SFX). Tape insert/eject sounds, played
    //  asynchronously via Windows winmm.dll PlaySound so they never
    //  block Unity's main thread.
    //
    //  WAV files are looked up in <root>\sfx, then the root folder:
    //      tape_insert.wav   — cassette insert sound
    //      tape_eject.wav    — cassette eject sound
    //
    //  Silent no-ops when disabled or the file is missing.
    // ==================================================================
    internal static class CassetteSfx
    {
        private const string Tag = "[CustomMusic]";
        /// <summary>
        /// SND_ASYNC makes PlaySoundW return at once; SND_NODEFAULT stops the system default sound
        /// from playing when the file cannot be played.
        /// </summary>
        private const uint SND_ASYNC = 0x0001u;
        private const uint SND_NODEFAULT = 0x0002u;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern bool PlaySoundW(string pszSound, IntPtr hmod, uint fdwSound);

        /// <summary>
        /// Does nothing until TrackLibrary.Root is known.
        /// </summary>
        public static void EnsureSfxFiles()
        {
            if (string.IsNullOrEmpty(TrackLibrary.Root))
                return;
            EnsureSfxFilesTo(Path.Combine(TrackLibrary.Root, "sfx"));
        }

        /// <summary>
        /// Creates the folder if needed. Any failure is logged as a warning and never thrown, so a
        /// read-only folder does not stop the mod.
        /// </summary>
        public static void EnsureSfxFilesTo(string sfxDir)
        {
            try
            {
                if (string.IsNullOrEmpty(sfxDir))
                    return;
                if (!Directory.Exists(sfxDir))
                    Directory.CreateDirectory(sfxDir);

                ExtractResourceIfMissing("tape_insert.wav", Path.Combine(sfxDir, "tape_insert.wav"));
                ExtractResourceIfMissing("tape_eject.wav", Path.Combine(sfxDir, "tape_eject.wav"));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CustomMusic] auto-extract sfx failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Embedded-resource extraction. The .wav files are embedded in the
        // assembly and written to the sfx folder only when missing.
        // ------------------------------------------------------------------
        private static void ExtractResourceIfMissing(string resourceFileName, string destPath)
        {
            // An existing file is never overwritten, so a sound the user has replaced stays in
            // place.
            if (File.Exists(destPath))
                return;

            Assembly asm = typeof(CassetteSfx).Assembly;

            // Match by the file-name (case-insensitive) rather than
            // hard-coding the full resource name.
            string resourceName = null;
            // The first manifest name ending with the file name wins, whatever namespace prefix
            // the build gives it.
            foreach (string rn in asm.GetManifestResourceNames())
            {
                if (rn.EndsWith(resourceFileName, StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = rn;
                    break;
                }
            }

            if (resourceName == null)
                return; // resource not embedded in this build

            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    return;

                using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                    stream.CopyTo(fs);

                MelonLogger.Msg("[CustomMusic] auto-extracted missing '" + resourceFileName + "' into UserData\\CustomMusic\\sfx");
            }
        }

        // Duration (seconds) of tape_insert.wav, cached after the first read.
        public static float GetInsertDuration()
        {
            if (_cachedInsertDuration > 0f)
                return _cachedInsertDuration;
            float dur = ReadWavDuration("tape_insert.wav");
            if (dur <= 0f)
                dur = 1.735f;
            _cachedInsertDuration = dur;
            MelonLogger.Msg($"{Tag} tape_insert.wav duration: {dur:F3}s");
            return dur;
        }

        /// <summary>
        /// Resets to the -1 sentinel, so the next GetInsertDuration reads the file again.
        /// </summary>
        public static void InvalidateCache() => _cachedInsertDuration = -1f;

        public static void PlayInsert()
        {
            if (!Cfg.CassetteSfx.Value)
                return;
            Play("tape_insert.wav");
        }

        public static void PlayEject()
        {
            if (!Cfg.CassetteSfx.Value)
                return;
            Play("tape_eject.wav");
        }

        /// <summary>
        /// Looks in Root/sfx, then in Root, and skips silently when neither has the file. Errors
        /// are logged, never thrown.
        /// </summary>
        private static void Play(string filename)
        {
            try
            {
                if (string.IsNullOrEmpty(TrackLibrary.Root))
                    return;

                // Try sfx subfolder first, then the root folder itself.
                string path = Path.Combine(Path.Combine(TrackLibrary.Root, "sfx"), filename);
                if (!File.Exists(path))
                    path = Path.Combine(TrackLibrary.Root, filename);
                if (!File.Exists(path))
                    return; // file not dropped in yet - silently skip

                PlaySoundW(path, IntPtr.Zero, SND_ASYNC | SND_NODEFAULT);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning($"{Tag} SFX error '{filename}': {ex.Message}");
            }
        }

        // -------- WAV duration probing (RIFF chunk walk) --------
        // Walks RIFF chunks (unknown chunks are skipped) and returns the
        // duration from the 'fmt ' + 'data' chunks.
        private static float ReadWavDuration(string filename)
        {
            try
            {
                if (string.IsNullOrEmpty(TrackLibrary.Root))
                    return 0f;

                string path = Path.Combine(TrackLibrary.Root, "sfx", filename);
                if (!File.Exists(path))
                    path = Path.Combine(TrackLibrary.Root, filename);
                if (!File.Exists(path))
                    return 0f;

                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // A file shorter than a minimal 44-byte header cannot hold both chunks.
                    if (fs.Length < 44)
                        return 0f;

                    // RIFF header
                    byte[] tag = br.ReadBytes(4);
                    if (Encoding.ASCII.GetString(tag) != "RIFF")
                        return 0f;
                    br.ReadInt32();
                    byte[] fmt = br.ReadBytes(4);
                    if (Encoding.ASCII.GetString(fmt) != "WAVE")
                        return 0f;

                    int sampleRate = 0;
                    int align = 0;
                    int dataLen = 0;

                    while (fs.Position + 8 <= fs.Length)
                    {
                        byte[] chunkId = br.ReadBytes(4);
                        int chunkSize = br.ReadInt32();
                        // A negative size means a corrupt header, so the walk stops.
                        if (chunkSize < 0)
                            break;

                        string id = Encoding.ASCII.GetString(chunkId);
                        // RIFF pads odd-sized chunks with one byte, so a chunk of size 17 is
                        // skipped as 18.
                        long next = fs.Position + chunkSize + (chunkSize & 1);

                        // Only the first 14 bytes of fmt are read; the jump to next skips any
                        // extension bytes.
                        if (id == "fmt ")
                        {
                            br.ReadInt16(); // wFormatTag
                            br.ReadInt16(); // nChannels
                            sampleRate = br.ReadInt32();
                            br.ReadInt32(); // nAvgBytesPerSec unused
                            align = br.ReadInt16();
                        }
                        else if (id == "data")
                        {
                            dataLen = chunkSize;
                            break;
                        }

                        // Clamping to the file length makes a truncated final chunk end the loop
                        // instead of seeking past the end.
                        fs.Position = Math.Min(next, fs.Length);
                    }

                    if (sampleRate > 0 && align > 0 && dataLen > 0)
                        return (float)dataLen / (sampleRate * align);
                }
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// -1 means not read yet; GetInsertDuration treats any value of 0 or below as unknown.
        /// </summary>
        private static float _cachedInsertDuration = -1f;
    }
}

/*
 * Replaces the game's stock music with audio files from a user folder and runs a cassette-style
 * player for them. At initialisation it loads the config, scans the track folder and installs
 * three Harmony patches. A StartMusic prefix suppresses stock music, a tab-change postfix hides
 * the music panel, and a button-click postfix forwards every click to that panel. Each frame
 * OnUpdate polls MciPlayer, drives the fade volume and moves to the next track when the current
 * one ends. Coroutines prepare a track through TrackLibrary.Prepare, open it in MciPlayer and
 * start it, often only after the tape-insert sound finishes. They coordinate with OnUpdate through
 * shared static flags: WantPlay, Paused, _loading, _waitingForInsert and _playbackActive.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2Cpp;

namespace CustomMusic
{
    // -----------------------------------------------------------------------
    // CustomMusicMod
    //
    // Always-loaded stage: patches MusicManager.StartMusic to block stock music,
    // plays tracks from <UserData>/CustomMusic through MciPlayer and runs playback.
    // -----------------------------------------------------------------------
    public class CustomMusicMod : MelonMod
    {
        /// <summary>
        /// Prefix for log messages that use string interpolation.
        /// </summary>
        public const string Tag = "[CustomMusic]";

        /// <summary>
        /// Prepared track currently open in MciPlayer; set only after a successful open and cleared
        /// by Stop.
        /// </summary>
        internal static PreparedTrack Current;
        /// <summary>
        /// File name without extension of the open track, used in log lines.
        /// </summary>
        internal static string CurrentName;
        /// <summary>
        /// Whether playback is requested; OnUpdate advances or restarts tracks only while this is
        /// true.
        /// </summary>
        internal static bool WantPlay;
        /// <summary>
        /// Most paths set this as the opposite of WantPlay; while it is true, OnUpdate skips track
        /// handling entirely.
        /// </summary>
        internal static bool Paused;

        /// <summary>
        /// Reports true only once the device itself reports "playing", so it is false during the
        /// insert-sound delay even when play has been requested.
        /// </summary>
        public static bool IsPlaying => MciPlayer.IsOpen && MciPlayer.Mode == "playing";
        public static bool IsWaitingForInsert => _waitingForInsert;
        public static int PositionMs => MciPlayer.PositionMs;
        public static int LengthMs => MciPlayer.LengthMs;
        /// <summary>
        /// Stays -1 until the first successful open; after that it is the index into
        /// TrackLibrary.Files of the last track opened.
        /// </summary>
        public static int CurrentIndex => _index;

        /// <summary>
        /// Shared by the shuffle picks in PickNext and by the choice of the first track at boot.
        /// </summary>
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Paths that failed to prepare or open, compared case-insensitively; PickNext and PickPrev
        /// skip them, and only ReloadLibrary clears the set.
        /// </summary>
        private static readonly HashSet<string> Bad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Updated only after MciPlayer.Open succeeds, so a failed load leaves it pointing at the
        /// previous track.
        /// </summary>
        private static int _index = -1;
        /// <summary>
        /// True while a coroutine waits on TrackLibrary.Prepare; SwitchTrack, PlayIndex, Resume and
        /// OnUpdate back off while it is set.
        /// </summary>
        private static bool _loading;

        /// <summary>
        /// True from the moment the insert sound starts until playback is actually started or
        /// abandoned; OnUpdate and TogglePlay treat this window as playing.
        /// </summary>
        private static bool _waitingForInsert;
        /// <summary>
        /// Set only when Play or Resume has been issued; OnUpdate runs end-of-track detection only
        /// while it is set, so a device that was loaded and stopped on purpose is not read as
        /// finished.
        /// </summary>
        private static bool _playbackActive;

        /// <summary>
        /// Ensures the boot logic in OnSceneWasInitialized runs only once, on the first scene seen
        /// while enabled.
        /// </summary>
        private static bool _booted;

        /// <summary>
        /// Fade multiplier in the range 0 to 1, its target, and the time in seconds for a full
        /// 0-to-1 sweep.
        /// </summary>
        private static float _fade = 1f, _fadeTarget = 1f, _fadeTime = 0.25f;
        /// <summary>
        /// Unscaled time before which OnUpdate does not auto-advance; -1 means no wait.
        /// </summary>
        private static float _retryAt = -1f;

        /// <summary>
        /// Start time of the current Play call, used for the 2-second grace check in OnUpdate.
        /// </summary>
        private static float _playStartedAt;
        /// <summary>
        /// Next unscaled times for the volume push, the game-volume refresh and the verbose status
        /// log.
        /// </summary>
        private static float _nextVolume, _nextGameVolume, _nextStatusLog;

        // The UI may appear some seconds after boot; one delayed probe then
        // catches the cold-boot case.
        private static bool _uiProbed;
        /// <summary>
        /// Next unscaled time for MusicPanel.Ensure, which OnUpdate calls at most once per second.
        /// </summary>
        private static float _nextEnsure;

        // The resolver is registered from the static constructor as well, so it is
        // in place before the earliest dependency load.
        private static bool _resolverRegistered;

        static CustomMusicMod()
        {
            RegisterAssemblyResolver();
        }

        public override void OnEarlyInitializeMelon()
        {
            RegisterAssemblyResolver();
        }

        private static void RegisterAssemblyResolver()
        {
            // The flag makes repeat calls from OnEarlyInitializeMelon and OnInitializeMelon add no
            // second handler.
            if (_resolverRegistered) return;
            _resolverRegistered = true;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedDependency;
        }

        // Resolves NLayer/NVorbis from the embedded resources, else from known folders on disk.
        private static Assembly ResolveEmbeddedDependency(object sender, ResolveEventArgs args)
        {
            try
            {
                // Parsing the display name strips version, culture and key, leaving just the
                // simple name such as "NLayer".
                var requested = new AssemblyName(args.Name).Name;
                // Every other assembly returns null, so the runtime carries on with its other
                // resolvers or its normal failure.
                if (!(string.Equals(requested, "NLayer", StringComparison.OrdinalIgnoreCase) ||
                      string.Equals(requested, "NVorbis", StringComparison.OrdinalIgnoreCase)))
                    return null;

                var asm = typeof(CustomMusicMod).Assembly;
                // Resource name built as default namespace plus folder plus file, for example
                // "CustomMusic.libs.NVorbis.dll".
                var resourceName = "CustomMusic.libs." + requested + ".dll";

                // Serve the embedded bytes first, then fall back to probing on disk.
                using (Stream stream = asm.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // Stream.Read may return fewer bytes than asked for, so the loop repeats
                        // until the buffer is full or the stream returns 0.
                        var bytes = new byte[stream.Length];
                        int offset = 0;
                        while (offset < bytes.Length)
                        {
                            int read = stream.Read(bytes, offset, bytes.Length - offset);
                            if (read <= 0) break;
                            offset += read;
                        }
                        MelonLogger.Msg($"{Tag} successfully loaded embedded '{requested}' ({bytes.Length} bytes)");
                        // Loading from a byte array gives the assembly no file location on disk.
                        return Assembly.Load(bytes);
                    }
                }

                // Probe order is UserLibs, then the mod's own folder, then UserLibs and Mods two
                // levels above the game music directory; the first existing file wins.
                var probeDirs = new List<string>();
                // Each source sits in its own try, so one throwing property does not stop the
                // remaining directories from being added.
                try
                {
                    if (!string.IsNullOrEmpty(MelonEnvironment.UserLibsDirectory))
                        probeDirs.Add(MelonEnvironment.UserLibsDirectory);
                }
                catch { }
                try
                {
                    var modDir = Path.GetDirectoryName(asm.Location);
                    if (!string.IsNullOrEmpty(modDir)) probeDirs.Add(modDir);
                }
                catch { }
                var gameDir = TrackLibrary.GetGameMusicDirectory();
                if (!string.IsNullOrEmpty(gameDir))
                {
                    // Two levels up from the music directory: for a gameDir of X/A/B, GetParent
                    // gives X/A and its Parent gives X, so X/UserLibs and X/Mods are probed.
                    var gameParent = Directory.GetParent(gameDir);
                    if (gameParent != null && gameParent.Parent != null)
                    {
                        probeDirs.Add(Path.Combine(gameParent.Parent.FullName, "UserLibs"));
                        probeDirs.Add(Path.Combine(gameParent.Parent.FullName, "Mods"));
                    }
                }

                foreach (var dir in probeDirs)
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                    var path = Path.Combine(dir, requested + ".dll");
                    if (File.Exists(path))
                    {
                        MelonLogger.Msg($"{Tag} loaded '{requested}' from disk: {path}");
                        return Assembly.LoadFrom(path);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and null is returned, so the assembly load fails through
                // the runtime's usual path.
                MelonLogger.Warning($"{Tag} ResolveEmbeddedDependency for {args.Name} failed: {ex.Message}");
            }
            return null;
        }

        public override void OnInitializeMelon()
        {
            RegisterAssemblyResolver();
            // Cfg must be initialised before anything below reads its values, including the
            // patched prefix and the log line at the end.
            Cfg.Init();

            // Root has to be set before EnsureStarterFiles and Scan, which both work inside this
            // folder.
            TrackLibrary.Root = Path.Combine(MelonEnvironment.UserDataDirectory, "CustomMusic");
            TrackLibrary.EnsureStarterFiles();
            TrackLibrary.Scan();

            MelonLogger.Msg("[CustomMusic] folder: " + TrackLibrary.Root);
            MelonLogger.Msg($"{Tag} tracks: {TrackLibrary.Files.Count}");
            foreach (var f in TrackLibrary.Files)
                MelonLogger.Msg("[CustomMusic]   " + Path.GetFileName(f));

            // Each patch has its own try/catch, so one failing to install leaves the other two in
            // place.
            PatchStock();
            PatchTabs();
            PatchClicks();
            MelonLogger.Msg($"{Tag} ready (replaceStock={Cfg.ReplaceStock.Value}, shuffle={Cfg.Shuffle.Value})");
        }

        private void PatchTabs()
        {
            try
            {
                // Looked up by reflection at runtime, so if the method is absent only the
                // panel-hiding hook is lost.
                var target = typeof(MenuUIManager).GetMethod("ChangeActiveTab",
                    BindingFlags.Instance | BindingFlags.Public);
                if (target == null)
                {
                    MelonLogger.Warning("[CustomMusic] MenuUIManager.ChangeActiveTab not found - settings plate will still work through pointer handlers");
                    return;
                }
                HarmonyInstance.Patch(target,
                    postfix: new HarmonyMethod(typeof(CustomMusicMod).GetMethod("ChangeActiveTabPostfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                MelonLogger.Msg("[CustomMusic] patched MenuUIManager.ChangeActiveTab");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CustomMusic] ChangeActiveTab patch failed (plate will use pointer handlers only): " + ex.Message);
            }
        }

        /// <summary>
        /// The tab index is ignored; any tab change hides the music panel.
        /// </summary>
        private static void ChangeActiveTabPostfix(int tabIndex)
        {
            MusicPanel.Hide();
        }

        private void PatchClicks()
        {
            try
            {
                // Requests the exact overload that takes a PointerEventData, matching the
                // postfix's Button instance parameter.
                var target = typeof(Button).GetMethod("OnPointerClick",
                    BindingFlags.Instance | BindingFlags.Public, null,
                    new Type[] { typeof(PointerEventData) }, null);
                if (target == null)
                {
                    MelonLogger.Warning("[CustomMusic] Button.OnPointerClick not found - settings plate buttons will not respond");
                    return;
                }
                HarmonyInstance.Patch(target,
                    postfix: new HarmonyMethod(typeof(CustomMusicMod).GetMethod("OnPointerClickPostfix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                MelonLogger.Msg("[CustomMusic] patched Button.OnPointerClick");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CustomMusic] Button.OnPointerClick patch failed: " + ex.Message);
            }
        }

        // Every Button click in the game runs through this and is handed to the Music panel.
        private static void OnPointerClickPostfix(Button __instance)
        {
            // Exceptions are caught here so an error in the panel does not reach the game's own
            // click handling.
            try { MusicPanel.OnButtonClicked(__instance); }
            catch (Exception ex) { MelonLogger.Warning("[CustomMusic] click dispatch failed: " + ex.Message); }
        }

        private void PatchStock()
        {
            try
            {
                var target = typeof(MusicManager).GetMethod("StartMusic",
                    BindingFlags.Instance | BindingFlags.Public);
                if (target == null)
                {
                    MelonLogger.Warning("[CustomMusic] MusicManager.StartMusic not found - stock music will keep playing");
                    return;
                }
                HarmonyInstance.Patch(target,
                    prefix: new HarmonyMethod(typeof(CustomMusicMod).GetMethod("StartMusicPrefix",
                        BindingFlags.Static | BindingFlags.NonPublic)));
                MelonLogger.Msg("[CustomMusic] patched MusicManager.StartMusic");
            }
            catch (Exception ex)
            {
                // Logged as an error with the full exception text, stack trace included, unlike
                // the warnings of the other two patches.
                MelonLogger.Error($"{Tag} patch failed: {ex}");
            }
        }

        // Return false skips the game's StartMusic entirely - stock music never starts.
        private static bool StartMusicPrefix(bool __0)
        {
            // __0 is Harmony's positional name for the first argument of StartMusic; returning
            // true lets the game's method run.
            if (!Cfg.Enabled.Value || !Cfg.ReplaceStock.Value) return true;
            if (TrackLibrary.Files.Count == 0) return true; // nothing of ours to play - keep stock
            if (Cfg.Verbose.Value) MelonLogger.Msg($"{Tag} blocked stock StartMusic(isMainMenu={__0})");
            return false;
        }

        public override void OnUpdate()
        {
            // unscaledTime keeps advancing when Time.timeScale is 0, so this throttle and the
            // panel keep working while the game is paused.
            if (UnityEngine.Time.unscaledTime >= _nextEnsure)
            {
                _nextEnsure = UnityEngine.Time.unscaledTime + 1f;
                MusicPanel.Ensure();
            }
            // Tick runs every frame, unlike Ensure and the game-volume refresh, which each run
            // once per second.
            MusicPanel.Tick();
            if (UnityEngine.Time.unscaledTime >= _nextGameVolume)
            {
                _nextGameVolume = UnityEngine.Time.unscaledTime + 1f;
                MusicPanel.UpdateGameVolume();
            }

            // Polled every frame before the enabled check, so it runs even while the mod is
            // disabled.
            MciPlayer.Poll();

            // Disabling closes the device through Stop once; later frames find nothing open and
            // return straight away.
            if (!Cfg.Enabled.Value)
            {
                if (MciPlayer.IsOpen) Stop();
                return;
            }

            // The fade advances every enabled frame, even when paused or loading, because the
            // early returns come after it.
            UpdateFade();

            if (Cfg.Verbose.Value && MciPlayer.IsOpen &&
                UnityEngine.Time.unscaledTime >= _nextStatusLog)
            {
                _nextStatusLog = UnityEngine.Time.unscaledTime + 10f;
                MelonLogger.Msg(
                    $"{Tag} mci mode={MciPlayer.Mode} pos={MciPlayer.PositionMs}ms len={MciPlayer.LengthMs}ms"
                );
            }

            // Don't touch anything while the play/pause coroutine is mid-flight.
            if (!WantPlay || _loading || _waitingForInsert || Paused) return;

            // After a failed load this holds off Next for 0.75 s, so broken files are not retried
            // every frame.
            if (UnityEngine.Time.unscaledTime < _retryAt) return;

            // Play is wanted but nothing is open, for example after a failed load, so the next
            // playable track is chosen.
            if (!MciPlayer.IsOpen)
            {
                Next();
                return;
            }

            if (_playbackActive && MciPlayer.Mode == "stopped")
            {
                // Within 2 s of Play a "stopped" mode is not treated as the end unless the
                // position check below also passes.
                bool passedGrace =
                    (UnityEngine.Time.unscaledTime - _playStartedAt) > 2.0f;

                // Allows a 1.5 s margin: with a length of 180000 ms, any position from 178500 ms
                // counts as the end.
                bool reachedEnd =
                    (MciPlayer.LengthMs > 0 &&
                     MciPlayer.PositionMs >= MciPlayer.LengthMs - 1500);

                bool noLengthEnded =
                    (MciPlayer.LengthMs <= 0 && passedGrace);

                // A device found stopped at position 0 after the grace period also counts as
                // finished.
                bool likelyAutoStopped =
                    (passedGrace && MciPlayer.PositionMs == 0);

                if (reachedEnd || noLengthEnded || likelyAutoStopped)
                {
                    _playbackActive = false;
                    MelonLogger.Msg(
                        $"{Tag} track reached end (pos={MciPlayer.PositionMs}ms, len={MciPlayer.LengthMs}ms), moving to next");
                    OnTrackFinished();
                }
            }
        }

        public override void OnApplicationQuit()
        {
            // Releases the MCI device when the game exits.
            MciPlayer.Close();
        }

        private static void UpdateFade()
        {
            // Each frame the fade moves by deltaTime/fadeTime: with a fade time of 0.5 s at 60 fps
            // the step is about 0.033, so 0 reaches 1 in about 30 frames; Max(0.01) avoids
            // dividing by zero.
            _fade = Mathf.MoveTowards(_fade, _fadeTarget,
                UnityEngine.Time.unscaledDeltaTime / Mathf.Max(0.01f, _fadeTime));

            if (!MciPlayer.IsOpen) return;
            if (UnityEngine.Time.unscaledTime < _nextVolume) return;
            // The volume is pushed at most every 0.05 s, about 20 times a second; the play paths
            // reset _nextVolume to 0 so the first push happens at once.
            _nextVolume = UnityEngine.Time.unscaledTime + 0.05f;

            // own volume x in-game music volume x fade
            MciPlayer.SetVolume(Mathf.Clamp01(Cfg.Volume.Value) *
                                MusicPanel.GameMusicVolume * _fade);
        }

        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            MelonLogger.Msg("[CustomMusic] scene '" + sceneName + "'");

            // Boot runs once, on the first scene while enabled. Without autoplay the first track
            // is still loaded, but paused, so play works at once.
            if (!_booted && Cfg.Enabled.Value)
            {
                _booted = true;
                if (TrackLibrary.Files.Count > 0)
                {
                    // With shuffle on, the first track is a random index; otherwise it is the
                    // first file in the list.
                    int first = Cfg.Shuffle.Value ? Rng.Next(TrackLibrary.Files.Count) : 0;
                    
                    if (Cfg.Autoplay.Value)
                    {
                        WantPlay = true;
                        MelonCoroutines.Start(LoadAndPlay(first, true));
                    }
                    else
                    {
                        // Without autoplay, WantPlay is false and Paused is true, so OnUpdate
                        // stays idle until Resume or TogglePlay is called.
                        WantPlay = false;
                        Paused = true;
                        MelonCoroutines.Start(LoadAndPlay(first, false));
                    }
                }
            }

            // On later scene loads, this restarts playback if play is wanted but no device is open
            // and no load is running.
            if (WantPlay && !_loading && !MciPlayer.IsOpen) Next();

            // The UI may not exist yet on a cold boot - one delayed probe.
            if (!_uiProbed) MelonCoroutines.Start(ProbeLater(6f));
        }

        private static IEnumerator ProbeLater(float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            // The flag is set only after the delay, so every scene initialised before then starts
            // another probe.
            _uiProbed = true;
            MusicPanel.Ensure();
        }

        // ===================== playback control ============================

        /// <summary>Pick the next track and switch to it.</summary>
        public static void Next()
        {
            // PickNext returns -1 when no playable track remains, and in that case nothing
            // changes.
            int nextIndex = PickNext();
            if (nextIndex >= 0) SwitchTrack(nextIndex);
        }

        /// <summary>Pick the previous track and switch to it.</summary>
        public static void Prev()
        {
            int prevIndex = PickPrev();
            if (prevIndex >= 0) SwitchTrack(prevIndex);
        }

        /// <summary>Select a track by index - ejects and loads it paused.</summary>
        public static void SelectTrack(int idx)
        {
            // The same bounds check as SwitchTrack, repeated here as the public entry point for a
            // chosen index.
            if (idx < 0 || idx >= TrackLibrary.Files.Count) return;
            SwitchTrack(idx);
        }

        /// <summary>
        /// Core track-switch: pause, eject if audible, load the new track paused (or playing, when
        /// play is wanted with nothing open).
        /// </summary>
        public static void SwitchTrack(int idx)
        {
            if (idx < 0 || idx >= TrackLibrary.Files.Count) return;
            // A switch requested during a load is dropped, not queued.
            if (_loading) return;

            // Counts the insert-sound window and wanted play as playing; this decides only whether
            // the eject sound plays.
            bool playingOrWaiting = (MciPlayer.IsOpen && MciPlayer.Mode == "playing") ||
                                    _waitingForInsert ||
                                    (WantPlay && !Paused);
            // Play wanted with no device open (a failed load, a new scene, a rescan) goes on with
            // the new track.
            bool keepPlaying = WantPlay && !Paused && !MciPlayer.IsOpen;
            _waitingForInsert = false;
            _playbackActive = false;
            WantPlay = keepPlaying;
            Paused = !keepPlaying;

            // Pausing first silences the old track at once; LoadAndPlay closes it only when the
            // coroutine starts.
            if (MciPlayer.IsOpen) MciPlayer.Pause();

            if (playingOrWaiting)
                CassetteSfx.PlayEject();

            // Otherwise a switched-to track is loaded paused, so play has to be pressed again.
            MelonCoroutines.Start(LoadAndPlay(idx, keepPlaying));
        }

        /// <summary>Cassette button toggle: if playing - stop, if paused - start from where left off.</summary>
        public static void TogglePlay()
        {
            // With nothing open, Resume loads the current index, or the next pick, through
            // PlayIndex.
            if (!MciPlayer.IsOpen)
            {
                Resume();
                return;
            }

            // Pressing during the insert delay counts as playing, so it cancels the pending start.
            bool playing = MciPlayer.Mode == "playing" || _waitingForInsert || (WantPlay && !Paused);
            if (playing)
            {
                _waitingForInsert = false;
                _playbackActive = false;
                MciPlayer.Pause();
                Paused = true;
                WantPlay = false;
                // The eject sound plays on every pause through this path.
                CassetteSfx.PlayEject();
                MelonLogger.Msg("[CustomMusic] paused");
                return;
            }

            Paused = false;
            WantPlay = true;
            _waitingForInsert = true; // Block all track changes until insert sound finishes
            _playbackActive = false;
            CassetteSfx.PlayInsert();

            // The sound's length decides how long DelayedPlay waits before audio starts.
            float delay = CassetteSfx.GetInsertDuration();

            MelonCoroutines.Start(DelayedPlay(delay));
            MelonLogger.Msg($"{Tag} starting: waiting {delay:F3}s for tape_insert sfx");
        }

        // Starts or resumes the open track once the insert sound has finished.
        private static IEnumerator DelayedPlay(float delay)
        {
            _waitingForInsert = true; // Re-assert in case of any race
            _playbackActive = false;

            yield return new WaitForSecondsRealtime(delay);

            _waitingForInsert = false;

            // State is rechecked after the wait, because a pause, a stop or a track switch may
            // have happened in between; if any did, nothing starts.
            if (WantPlay && !Paused && MciPlayer.IsOpen)
            {
                // Starts silent and fades in over the configured crossfade time through
                // UpdateFade.
                _fade = 0f;
                _fadeTarget = 1f;
                _fadeTime = Mathf.Max(0.01f, Cfg.Crossfade.Value);
                _nextVolume = 0f;

                MciPlayer.SetVolume(0f);

                // A paused device resumes from its position; any other mode, such as stopped after
                // a paused load, starts with Play.
                if (MciPlayer.Mode == "paused")
                    MciPlayer.Resume();
                else
                    MciPlayer.Play();

                _playStartedAt = UnityEngine.Time.unscaledTime;
                _playbackActive = true;

                MelonLogger.Msg("[CustomMusic] track playing after tape insert finished");
            }
        }

        private static void OnTrackFinished()
        {
            // Loop value 1 (ONE) replays the same index; if that track is marked bad, it falls
            // through to picking the next one.
            if (Cfg.Loop.Value == 1)
            {
                if (_index >= 0 && _index < TrackLibrary.Files.Count && !Bad.Contains(TrackLibrary.Files[_index]))
                {
                    MelonCoroutines.Start(LoadAndPlay(_index, true));
                    return;
                }
            }
            else if (Cfg.Loop.Value == 2 && !Cfg.Shuffle.Value && _index >= TrackLibrary.Files.Count - 1)
            {
                Stop();
                MelonLogger.Msg("[CustomMusic] playlist finished (Loop OFF)");
                return;
            }

            // Loop value 0 (ALL) and the bad-track fallthrough both land here; -1 means nothing is
            // playable, so playback stops.
            int nextIndex = PickNext();
            if (nextIndex >= 0)
                MelonCoroutines.Start(LoadAndPlay(nextIndex, true));
            else
                Stop();
        }

        /// <summary>Cycle loop mode: ALL -> ONE -> OFF.</summary>
        public static void CycleLoop()
        {
            // Cycles 0 to 1 to 2 and back to 0, and saves to preferences at once.
            var mode = (Cfg.Loop.Value + 1) % 3;
            Cfg.Loop.Value = mode;
            MelonPreferences.Save();
            MelonLogger.Msg("[CustomMusic] loop=" + LoopModeName(mode));
        }

        public static string LoopModeName(int mode)
        {
            // Any value other than 1 or 2, including out-of-range ones, is named ALL.
            return mode == 1 ? "ONE" : mode == 2 ? "OFF" : "ALL";
        }

        /// <summary>Toggle shuffle on/off and persist.</summary>
        public static void ToggleShuffle()
        {
            Cfg.Shuffle.Value = !Cfg.Shuffle.Value;
            MelonPreferences.Save();
            MelonLogger.Msg("[CustomMusic] shuffle=" + (Cfg.Shuffle.Value ? "on" : "off"));
        }

        /// <summary>Rescan the folder for new/removed tracks; start playback if idle.</summary>
        public static void ReloadLibrary()
        {
            TrackLibrary.Scan();
            // Clearing Bad lets previously failed files be tried again after a rescan.
            Bad.Clear();
            // Invalidates CassetteSfx's cache as part of every rescan.
            CassetteSfx.InvalidateCache();
            MelonLogger.Msg($"{Tag} rescan: {TrackLibrary.Files.Count} track(s)");
            if (WantPlay && !_loading && !MciPlayer.IsOpen) Next();
        }

        /// <summary>True while a track is being loaded and prepared (blocks overlapping loads).</summary>
        public static bool IsLoading => _loading;

        /// <summary>Number of tracks marked bad (failed to load/play and skipped).</summary>
        public static int BadCount => Bad.Count;

        // ===================== playback core ===============================

        public static void Stop()
        {
            // Measured before the flags are cleared, so the eject sound plays only if something
            // was audible or about to be.
            bool wasAudible = (MciPlayer.IsOpen && MciPlayer.Mode == "playing") ||
                              _waitingForInsert ||
                              (WantPlay && !Paused);

            _waitingForInsert = false;
            _playbackActive = false;
            WantPlay = false;
            Paused = true;

            // Fade and target both go to 0, so the next track begins silent until a play path
            // raises the target.
            _fade = 0f; _fadeTarget = 0f;
            MciPlayer.Stop();
            MciPlayer.Close();

            if (wasAudible)
                CassetteSfx.PlayEject();

            // Cleared after Close, so nothing reports a track that is no longer open.
            Current = null; CurrentName = null;

            MelonLogger.Msg("[CustomMusic] stopped");
        }

        /// <summary>Resume the current track - like pressing Play on a tape deck.</summary>
        public static void Resume()
        {
            WantPlay = true;
            Paused = false;

            if (!MciPlayer.IsOpen)
            {
                if (!_loading)
                {
                    // Reuses the last opened index when there is one, otherwise asks PickNext.
                    int idx = (_index >= 0) ? _index : PickNext();
                    if (idx >= 0) PlayIndex(idx);
                }
                return;
            }

            _waitingForInsert = true;
            _playbackActive = false;
            CassetteSfx.PlayInsert();

            float delay = CassetteSfx.GetInsertDuration();
            // Setting the start time here keeps the 2 s grace in OnUpdate measured from this
            // resume request.
            _playStartedAt = UnityEngine.Time.unscaledTime;

            MelonCoroutines.Start(DelayedPlay(delay));
        }

        private static int PickPrev()
        {
            int n = TrackLibrary.Files.Count;
            if (n == 0 || Bad.Count >= n) return -1;
            // With no track yet, starting from n makes the first candidate n-1, the last file.
            int from = _index < 0 ? n : _index;
            for (int step = 1; step <= n; step++)
            {
                // The double modulo keeps the result non-negative: from index 0 with step 1, (-1 %
                // n + n) % n gives n-1.
                int cand = ((from - step) % n + n) % n;
                if (!Bad.Contains(TrackLibrary.Files[cand])) return cand;
            }
            return -1;
        }

        // Only skips tracks that previously failed to decode; untouched ones are retried later.
        private static int PickNext()
        {
            int n = TrackLibrary.Files.Count;
            if (n == 0 || Bad.Count >= n) return -1; // no files, or every file already known broken
            // With one file, it returns that file even if it is the current track, unless it is
            // marked bad.
            if (n == 1) return Bad.Contains(TrackLibrary.Files[0]) ? -1 : 0;

            if (!Cfg.Shuffle.Value)
            {
                for (int step = 1; step <= n; step++)
                {
                    // With _index at -1, step 1 gives 0, the first file; from the last index n-1
                    // it wraps to 0.
                    int cand = (_index + step) % n;
                    if (!Bad.Contains(TrackLibrary.Files[cand])) return cand;
                }
            }
            else
            {
                // Up to 2n random draws that avoid both the current index and bad files before
                // falling back.
                for (int tries = 0; tries < n * 2; tries++)
                {
                    int cand = Rng.Next(n);
                    if (cand != _index || n <= 1)
                        if (!Bad.Contains(TrackLibrary.Files[cand])) return cand;
                }
            }
            // The fallback returns the lowest non-bad index, which may be the current track.
            for (int i = 0; i < n; i++)
                if (!Bad.Contains(TrackLibrary.Files[i])) return i;
            return -1;
        }

        /// <summary>Load a track and play it once the insert sound has finished.</summary>
        public static void PlayIndex(int idx)
        {
            if (idx < 0 || idx >= TrackLibrary.Files.Count || _loading) return;

            WantPlay = true;
            Paused = false;
            // Set before the coroutine starts, so OnUpdate does not call Next while the insert
            // sound plays.
            _waitingForInsert = true;
            _playbackActive = false;

            CassetteSfx.PlayInsert();
            float delay = CassetteSfx.GetInsertDuration();

            MelonCoroutines.Start(LoadAndPlayDelayed(idx, delay));
        }

        private static IEnumerator LoadAndPlayDelayed(int idx, float delay)
        {
            _loading = true;
            _waitingForInsert = true;
            _playbackActive = false;

            float startTime = UnityEngine.Time.unscaledTime;
            string path = TrackLibrary.Files[idx];

            MelonLogger.Msg($"{Tag} loading '{Path.GetFileName(path)}' (waiting for tape_insert {delay:F2}s)");

            // The previous track is closed before preparing, so nothing plays while the new file
            // is prepared.
            MciPlayer.Close();

            PreparedTrack prepared = null;
            // Prepare is itself a coroutine that reports its result through the callback; a null
            // result means failure.
            yield return TrackLibrary.Prepare(path, delegate (PreparedTrack p) { prepared = p; });

            _loading = false;

            // A failure only marks the path bad; WantPlay stays true, so OnUpdate's no-device
            // branch picks another track on a later frame.
            if (prepared == null)
            {
                _waitingForInsert = false;
                Bad.Add(path);
                yield break;
            }

            if (!MciPlayer.Open(prepared.PlayPath, prepared.DeviceType))
            {
                _waitingForInsert = false;
                Bad.Add(path);
                yield break;
            }

            _index = idx;
            Current = prepared;
            CurrentName = Path.GetFileNameWithoutExtension(path);

            // Load time counts toward the insert delay: with a delay of 1.2 s and a 0.5 s load it
            // waits 0.7 s more, and with a 1.5 s load it waits no longer.
            float loadTime = UnityEngine.Time.unscaledTime - startTime;
            float remainingDelay = delay - loadTime;

            if (remainingDelay > 0f)
                yield return new WaitForSecondsRealtime(remainingDelay);

            _waitingForInsert = false;

            // Rechecked after the wait, because a pause or stop during the insert sound must keep
            // the track silent.
            if (WantPlay && !Paused && MciPlayer.IsOpen)
            {
                _fade = 0f;
                _fadeTarget = 1f;
                _fadeTime = Mathf.Max(0.01f, Cfg.Crossfade.Value);
                _nextVolume = 0f;
                MciPlayer.SetVolume(0f);

                MciPlayer.Play();
                _playStartedAt = UnityEngine.Time.unscaledTime;
                _playbackActive = true;

                MelonLogger.Msg($"{Tag} playing '{CurrentName}' after tape insert ({MciPlayer.LengthMs / 1000.0:F1}s)");
            }
        }

        /// <summary>Prepares a track, then opens it and (optionally) plays it.</summary>
        private static IEnumerator LoadAndPlay(int idx, bool startPlaying)
        {
            _loading = true;
            // This path plays no insert sound, so the insert window is cleared rather than set.
            _waitingForInsert = false;
            _playbackActive = false;
            string path = TrackLibrary.Files[idx];
            MelonLogger.Msg($"{Tag} loading '{Path.GetFileName(path)}' (startPlaying={startPlaying})");

            // Closing first means that on failure no device is left open, which OnUpdate's
            // no-device branch relies on.
            MciPlayer.Close();

            PreparedTrack prepared = null;
            yield return TrackLibrary.Prepare(path, delegate (PreparedTrack p) { prepared = p; });

            _loading = false;

            if (prepared == null)
            {
                Bad.Add(path);
                // Every file failed: playback has nothing left to try - stop instead of hammering in a tight loop.
                if (Bad.Count >= TrackLibrary.Files.Count)
                {
                    WantPlay = false;
                    MelonLogger.Warning($"{Tag} all {TrackLibrary.Files.Count} track(s) failed to load - playback stopped");
                }
                else
                {
                    MelonLogger.Warning("[CustomMusic] '" + Path.GetFileName(path) + "' skipped, trying next in 0.75s");
                    // OnUpdate then calls Next once this time has passed, as WantPlay is still
                    // set.
                    _retryAt = UnityEngine.Time.unscaledTime + 0.75f;
                }
                yield break;
            }

            if (!MciPlayer.Open(prepared.PlayPath, prepared.DeviceType))
            {
                Bad.Add(path);
                if (Bad.Count >= TrackLibrary.Files.Count)
                {
                    WantPlay = false;
                    MelonLogger.Warning($"{Tag} all {TrackLibrary.Files.Count} track(s) failed to play - playback stopped");
                }
                else
                {
                    MelonLogger.Warning("[CustomMusic] '" + Path.GetFileName(path) + "' skipped, trying next in 0.75s");
                    _retryAt = UnityEngine.Time.unscaledTime + 0.75f;
                }
                yield break;
            }

            _index = idx;
            Current = prepared;
            CurrentName = Path.GetFileNameWithoutExtension(path);

            // startPlaying also forces WantPlay and Paused, so an auto-advance from
            // OnTrackFinished keeps playing.
            if (startPlaying)
            {
                Paused = false;
                WantPlay = true;
                _fade = 0f;
                _fadeTarget = 1f;
                _fadeTime = Mathf.Max(0.01f, Cfg.Crossfade.Value);
                _nextVolume = 0f;
                MciPlayer.SetVolume(0f);

                MciPlayer.Play();
                _playStartedAt = UnityEngine.Time.unscaledTime;
                _playbackActive = true;

                MelonLogger.Msg($"{Tag} playing '{CurrentName}' ({MciPlayer.LengthMs / 1000.0:F1}s, {MciPlayer.DeviceType})");
            }
            else
            {
                // The paused load sets full volume without a fade, since nothing is audible yet.
                Paused = true;
                WantPlay = false;
                _playbackActive = false;
                _fade = 1f;
                _fadeTarget = 1f;

                MciPlayer.SetVolume(Mathf.Clamp01(Cfg.Volume.Value) * MusicPanel.GameMusicVolume);
                // The device stays open after Stop, so a later TogglePlay or Resume goes through
                // DelayedPlay, which calls Play unless the mode reports "paused".
                MciPlayer.Stop();

                MelonLogger.Msg($"{Tag} loaded '{CurrentName}' on pause ({MciPlayer.LengthMs / 1000.0:F1}s)");
            }
        }
    }
}

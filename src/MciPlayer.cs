/*
 * Plays one audio file at a time through the Windows MCI string interface, holding a single device
 * under a fixed alias. Open closes any previous device, tries device types in turn and records the
 * track length. Play, Pause, Resume and Stop send commands and update the cached Mode and
 * PositionMs. Poll refreshes those values from MCI at most every 0.2 s of unscaled time. SetVolume
 * sets both the alias volume and the process-wide waveform volume, which Close restores to full.
 */
using MelonLoader;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace CustomMusic
{
    internal static class MciPlayer
    {
        private const string Tag = "[CustomMusic]";
        private const string Alias = "cm_track";
        /// <summary>
        /// Unscaled time before which Poll skips querying. Open, Play and Resume reset it to 0 so
        /// that the next Poll queries at once.
        /// </summary>
        private static float _nextPoll;

        [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
        private static extern int mciSendStringW(string command, StringBuilder ret, int retLen, IntPtr hwnd);

        [DllImport("winmm.dll", EntryPoint = "mciGetErrorStringW", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorStringW(int error, StringBuilder buf, int len);

        // Process-wide waveform-playback volume.
        [DllImport("winmm.dll", EntryPoint = "waveOutSetVolume")]
        private static extern int waveOutSetVolume(IntPtr hwo, uint dwVolume);

        // Cleared once an mpegvideo device rejects the setaudio volume command.
        public static bool VolumeSupported { get; private set; } = true;

        [DllImport("kernel32.dll", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode)]
        private static extern int GetShortPathNameW(string longPath, StringBuilder shortPath, int size);

        // Open by the 8.3 short path when one exists, otherwise by the full path.
        private static string MciPath(string path)
        {
            // The API returns 0 on failure and the required size when the buffer is too small, so
            // the short path is used only when n is positive and below the capacity. Every other
            // case falls back to the long path.
            try
            {
                var sb = new StringBuilder(1024);
                int n = GetShortPathNameW(path, sb, sb.Capacity);
                if (n > 0 && n < sb.Capacity && sb.Length > 0) return sb.ToString();
            }
            catch { }
            return path;
        }

        public static bool IsOpen { get; private set; }
        public static string Mode { get; private set; } = "stopped";
        public static string CurrentPath { get; private set; }
        public static string DeviceType { get; private set; }   // waveaudio | mpegvideo | auto
        public static int LengthMs { get; private set; }
        public static int PositionMs { get; private set; }

        public static bool Open(string path, string preferredType)
        {
            Close();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                MelonLogger.Warning(Tag + " MCI: file not found: " + path);
                return false;
            }

            // The quotes keep a path with spaces as one argument. A null or empty preferredType
            // means waveaudio.
            string quotedPath = "\"" + MciPath(path) + "\"";
            string pref = string.IsNullOrEmpty(preferredType) ? "waveaudio" : preferredType;

            // open by the preferred type first, then by the other declared type, then let MCI
            // auto-detect as a last resort.
            int rc = Send($"open {quotedPath} type {pref} alias {Alias}");
            // lastErr holds only the most recent failure, and that is the one logged when every
            // attempt fails.
            string lastErr = rc == 0 ? null : Describe(rc);
            // Example: if pref "mpegvideo" fails, waveaudio is tried next. If that also fails,
            // pref is still "mpegvideo", so the mpegvideo step is skipped and auto-detect follows.
            // Each retry first closes the alias so that it is free.
            if (rc != 0 && pref != "waveaudio")
            {
                Send("close cm_track");
                rc = Send("open " + quotedPath + " type waveaudio alias cm_track");
                if (rc != 0) lastErr = Describe(rc); else pref = "waveaudio";
            }
            if (rc != 0 && pref != "mpegvideo")
            {
                Send("close cm_track");
                rc = Send("open " + quotedPath + " type mpegvideo alias cm_track");
                if (rc != 0) lastErr = Describe(rc); else pref = "mpegvideo";
            }
            if (rc != 0)
            {
                Send("close cm_track");
                rc = Send("open " + quotedPath + " alias cm_track");
                if (rc != 0) lastErr = Describe(rc); else pref = "auto";
            }
            if (rc != 0)
            {
                MelonLogger.Warning($"{Tag} MCI open failed for '{Path.GetFileName(path)}': {lastErr}");
                return false;
            }

            // _lastVolume of -1 can never equal a level from 0 to 1000, so the first SetVolume on
            // the new device always applies.
            IsOpen = true;
            CurrentPath = path;
            DeviceType = pref;
            Mode = "stopped";
            PositionMs = 0;
            LengthMs = 0;
            VolumeSupported = true;
            _lastVolume = -1;
            _nextPoll = 0f;

            // This must come before the length query so that the length is reported in
            // milliseconds. A failed or unparsable reply leaves LengthMs at 0.
            Send("set cm_track time format milliseconds");
            LengthMs = ParseInt(SendWithRet("status cm_track length"));
            MelonLogger.Msg($"{Tag} MCI open '{Path.GetFileName(path)}' type={pref} length={LengthMs}ms");
            return true;
        }

        public static void Play()
        {
            if (!IsOpen) return;
            // Rewinding only from the stopped mode lets Play after Pause continue from where it
            // paused.
            if (Mode == "stopped") Send("seek cm_track to start");
            int rc = Send("play cm_track");
            if (rc != 0)
            {
                MelonLogger.Warning($"{Tag} MCI play failed: {Describe(rc)}");
                return;
            }
            // Only a rewound track starts at 0; a paused one keeps its position.
            if (Mode == "stopped") PositionMs = 0;
            Mode = "playing";
            _nextPoll = 0f;
        }

        public static void Pause()
        {
            if (!IsOpen) return;
            if (Send("pause cm_track") == 0) Mode = "paused";
        }

        public static void Resume()
        {
            if (!IsOpen) return;
            int rc = Send("resume cm_track");
            // If resume is refused, a plain play is sent instead, which continues from the current
            // position.
            if (rc != 0) rc = Send("play cm_track");
            if (rc == 0) { Mode = "playing"; _nextPoll = 0f; }
        }

        public static void Stop()
        {
            if (!IsOpen) return;
            // Setting Mode to stopped makes the next Play seek to start again.
            Send("stop cm_track");
            Send("seek cm_track to start");
            Mode = "stopped";
            PositionMs = 0;
        }

        public static void Close()
        {
            // Open calls this first, so every cached field and the waveform volume are reset
            // before a new track. When nothing is open, no MCI command is sent.
            if (IsOpen) Send("close cm_track");
            IsOpen = false;
            CurrentPath = null;
            DeviceType = null;
            LengthMs = 0;
            PositionMs = 0;
            Mode = "stopped";
            _lastVolume = -1;
            // restore the process-wide waveform volume to full
            try { waveOutSetVolume(IntPtr.Zero, 0xFFFFFFFFu); } catch { }
        }

        // rate-limited to one status query every 0.2 s
        public static void Poll()
        {
            if (!IsOpen) return;
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 0.2f;

            string m;
            // A failed status query is treated as the track having ended: Mode becomes stopped and
            // the position is set to LengthMs.
            if (Send("status cm_track mode", out m) != 0)
            {
                Mode = "stopped";
                PositionMs = LengthMs;
                return;
            }
            m = (m ?? "").Trim();
            // An empty reply keeps the previous Mode. Otherwise Mode takes MCI's own word, and
            // Play compares it against "stopped".
            if (m.Length > 0) Mode = m;
            PositionMs = ParseInt(SendWithRet("status cm_track position"));
        }

        // ── MCI volume ──────────────────────────────────────────────────────
        // Applied to our alias via setaudio, and to the process-wide waveform volume as well.
        private static int _lastVolume = -1;

        public static void SetVolume(float volume01)
        {
            if (!IsOpen) return;
            float g = Mathf.Clamp01(volume01);
            // 0..1 maps to the setaudio range 0..1000, so 0.5 gives 500. Repeated calls with an
            // unchanged level send nothing.
            int level = (int)Math.Round(g * 1000f);
            if (level == _lastVolume) return;
            _lastVolume = level;

            int rc = Send($"setaudio {Alias} volume to {level}");
            // Only an mpegvideo failure clears VolumeSupported and logs, at most once per open.
            // Failures on other device types are ignored, and the waveform volume below is set in
            // every case.
            if (rc != 0 && VolumeSupported && DeviceType == "mpegvideo")
            {
                VolumeSupported = false;
                MelonLogger.Warning($"{Tag} MCI setaudio volume unavailable: {Describe(rc)}");
            }

            // same level for the left (low word) and right (high word) channels
            uint raw = (uint)Math.Round(g * 65535f);
            // Example: 0.5 gives raw 32768 (Math.Round rounds 32767.5 to even), so word is
            // 0x80008000. raw never exceeds 65535, so the mask does not change it.
            uint word = (raw & 0xFFFFu) | (raw << 16);
            try { waveOutSetVolume(IntPtr.Zero, word); } catch { }
        }

        private static int Send(string command)
        {
            string ret;
            return Send(command, out ret);
        }

        private static int Send(string command, out string ret)
        {
            // ret is whatever MCI wrote into the 512-character buffer, and it is set even when rc
            // reports an error.
            var sb = new StringBuilder(512);
            int rc = mciSendStringW(command, sb, sb.Capacity, IntPtr.Zero);
            ret = sb.ToString();
            return rc;
        }

        private static string SendWithRet(string command)
        {
            string r;
            // A failed command and an empty reply both yield "", which ParseInt turns into 0.
            if (Send(command, out r) != 0) return "";
            return (r ?? "").Trim();
        }

        private static int ParseInt(string s)
        {
            int v;
            return int.TryParse((s ?? "").Trim(), out v) ? v : 0;
        }

        private static string Describe(int rc)
        {
            var sb = new StringBuilder(256);
            try { mciGetErrorStringW(rc, sb, sb.Capacity); } catch { }
            var msg = sb.ToString();
            // The error code always appears; the text is appended only when the lookup returned
            // some.
            return $"MCI error {rc}{(msg.Length > 0 ? ": " + msg : "")}";
        }
    }
}

using MelonLoader;

namespace CustomMusic
{
    // ==================================================================
    //  CONFIG — editable at UserData/MelonPreferences.cfg ([CustomMusic])
    // ==================================================================

    public static class Cfg
    {
        public const string Category = "CustomMusic";
        private const int Schema = 2;

        public static MelonPreferences_Category Prefs;
        public static MelonPreferences_Entry<bool> Enabled;
        public static MelonPreferences_Entry<bool> ReplaceStock;
        public static MelonPreferences_Entry<bool> Autoplay;
        public static MelonPreferences_Entry<bool> Shuffle;
        public static MelonPreferences_Entry<int> Loop;
        public static MelonPreferences_Entry<bool> CassetteSfx;
        public static MelonPreferences_Entry<float> Crossfade;
        public static MelonPreferences_Entry<float> Volume;
        public static MelonPreferences_Entry<bool> Verbose;
        public static MelonPreferences_Entry<int> ConfigSchema;

        public static void Init()
        {
            Prefs = MelonPreferences.CreateCategory(Category, "Custom Music");

            ConfigSchema = Prefs.CreateEntry("Schema", Schema, "Config schema (do not edit)");

            Enabled = Prefs.CreateEntry("Enabled", true, "Mod enabled");
            ReplaceStock = Prefs.CreateEntry("ReplaceStock", true,
                "Silence the game's own music (menu, hub, missions)");
            Autoplay = Prefs.CreateEntry("Autoplay", true,
                "Start the playlist automatically once the game reaches the first scene " +
                "(false = start paused)");
            Shuffle = Prefs.CreateEntry("Shuffle", true,
                "Shuffle the playlist instead of playing it in file-name order");
            Loop = Prefs.CreateEntry("Loop", 0,
                "Loop mode: 0 = Loop All (playlist), 1 = Loop Single (repeat track), 2 = Loop Off");
            CassetteSfx = Prefs.CreateEntry("CassetteSfx", true,
                "Play retro VHS cassette mechanical sounds on play, pause and stop");
            Crossfade = Prefs.CreateEntry("Crossfade", 1.0f,
                "Fade time in seconds between tracks (0 = hard cut)");
            Volume = Prefs.CreateEntry("Volume", 1.0f,
                "Extra volume multiplier on top of the game's Music slider (0..1)");
            Verbose = Prefs.CreateEntry("Verbose", true,
                "Log every track change and every blocked stock-music call");

            if (ConfigSchema.Value != Schema)
            {
                MelonLogger.Msg("[CustomMusic] config schema changed, rewriting defaults");
                ConfigSchema.Value = Schema;
            }

            MelonPreferences.Save();
        }
    }
}

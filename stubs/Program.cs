// Stand-in game: loads the mods in GAMEDIR/Mods the way MelonLoader does, builds the main menu
// with its settings plate, and runs frames while it reads typed commands, one a line:
//   scene NAME | click NAME | tab N | slider V | wait S | show | quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandInGame
{
    internal static class Program
    {
        private static readonly List<MelonMod> Mods = new List<MelonMod>();
        private static MenuUIManager _menu;
        private static MusicManager _music;
        private static int _scenes;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: StandInGame GAMEDIR");
                return 2;
            }
            // winmm.dll is a system library on Windows, found from anywhere; here it sits beside
            // the game as libwinmm.dll.so.
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (asm, name) =>
                NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "lib" + name + ".so"), out IntPtr lib) ? lib : IntPtr.Zero;

            MelonEnvironment.GameRootDirectory = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(MelonEnvironment.ModsDirectory);
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            Directory.CreateDirectory(MelonEnvironment.UserLibsDirectory);

            LoadMods();
            ForEachMod(m => m.OnEarlyInitializeMelon());
            ForEachMod(m => m.OnInitializeMelon());

            _music = new GameObject("MusicManager").AddComponent<MusicManager>();
            _menu = BuildMainMenu();
            RunFrames();

            ForEachMod(m => m.OnApplicationQuit());
            return 0;
        }

        private static void LoadMods()
        {
            string[] files = Directory.GetFiles(MelonEnvironment.ModsDirectory, "*.dll");
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                try
                {
                    Assembly asm = Assembly.LoadFrom(file);
                    var info = asm.GetCustomAttribute<MelonInfoAttribute>();
                    if (info == null) continue;   // a library beside the mods, not a mod
                    var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                    // MelonLoader also applies the mod assembly's Harmony patches through this
                    // instance on its own unless the mod opts out. Nothing is patched here, so
                    // only the patches the mod applies itself take effect.
                    mod.HarmonyInstance = new HarmonyLib.Harmony(asm.GetName().Name);
                    Mods.Add(mod);
                    Console.WriteLine($"[Game] loaded mod {info.Name} v{info.Version} by {info.Author}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Game] could not load {Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }

        private static void ForEachMod(Action<MelonMod> call)
        {
            foreach (MelonMod mod in Mods)
            {
                try { call(mod); }
                catch (Exception ex) { MelonLogger.Error("[Game] mod callback failed: " + ex); }
            }
        }

        // The settings plate: a header, three stock tab buttons with their panels, and the
        // Music slider on the Audio panel. The Game tab is open.
        private static MenuUIManager BuildMainMenu()
        {
            var menu = new GameObject("MainMenu").AddComponent<MenuUIManager>();
            GameObject plate = Ui("SettingsPlate", menu.transform);
            Text(Ui("SettingsLabel", plate.transform), "SettingsText", "Settings");

            string[] names = { "Game", "Video", "Audio" };
            var panels = new GameObject[names.Length];
            var buttons = new Button[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                GameObject tab = Ui(names[i] + "TabButton", plate.transform);
                tab.AddComponent<Image>();
                buttons[i] = tab.AddComponent<Button>();
                Text(tab, "Text", names[i]);
                int index = i;
                buttons[i].onClick.AddListener(() => menu.ChangeActiveTab(index));

                panels[i] = Ui(names[i] + "Panel", plate.transform);
                panels[i].AddComponent<Image>();
                Text(panels[i], "Text", names[i] + " settings");
            }
            GameObject slider = Ui("MusicSlider", panels[2].transform);
            menu.musicVolumeSlider = slider.AddComponent<Slider>();

            menu.settingsTab = plate;
            menu.settingsTabs = new Il2CppReferenceArray<GameObject>(panels);
            menu.settingsTabButtons = new Il2CppReferenceArray<Button>(buttons);
            menu.ChangeActiveTab(0);
            return menu;
        }

        private static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name, new RectTransform());
            go.transform.SetParent(parent);
            return go;
        }

        private static void Text(GameObject parent, string name, string text)
        {
            Ui(name, parent.transform).AddComponent<TextMeshProUGUI>().text = text;
        }

        // About 60 frames a second: the clock, every mod's OnUpdate, then coroutines; between
        // frames, the next typed command once any wait has passed.
        private static void RunFrames()
        {
            var input = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) input.Add(line);
                input.CompleteAdding();
            });
            reader.IsBackground = true;
            reader.Start();

            var clock = Stopwatch.StartNew();
            float waitUntil = 0f;
            while (true)
            {
                UnityEngine.Time.Advance((float)clock.Elapsed.TotalSeconds);
                ForEachMod(m => m.OnUpdate());
                MelonCoroutines.RunFrame();

                if (UnityEngine.Time.unscaledTime >= waitUntil)
                {
                    if (input.TryTake(out string line))
                    {
                        if (!Command(line.Trim(), ref waitUntil)) return;
                    }
                    else if (input.IsCompleted)
                        return;
                }
                Thread.Sleep(16);
            }
        }

        // Carries out one typed command; false for quit.
        private static bool Command(string line, ref float waitUntil)
        {
            string[] parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "quit":
                    return false;
                case "scene":
                    Console.WriteLine($"[Game] scene {arg} loaded");
                    // index counts the scenes loaded so far, starting at 0, and is not a build
                    // index as MelonLoader passes to OnSceneWasInitialized.
                    int index = _scenes++;
                    ForEachMod(m => m.OnSceneWasInitialized(index, arg));
                    _music.StartMusic(arg == "MainMenu");
                    break;
                case "click":
                    Button button = FindActiveButton(arg);
                    if (button == null) Console.WriteLine($"[Game] no active button '{arg}'");
                    else button.OnPointerClick(new PointerEventData());
                    break;
                case "tab" when int.TryParse(arg, out int tab) && tab >= 0 && tab < _menu.settingsTabs.Length:
                    _menu.ChangeActiveTab(tab);
                    break;
                case "slider" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float v):
                    _menu.musicVolumeSlider.normalizedValue = Mathf.Clamp01(v);
                    break;
                case "wait" when float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float s):
                    waitUntil = UnityEngine.Time.unscaledTime + s;
                    break;
                case "show":
                    Show(_menu.settingsTab.transform, "");
                    break;
                default:
                    Console.WriteLine($"[Game] unknown command '{line}'");
                    break;
            }
            return true;
        }

        private static Button FindActiveButton(string name)
        {
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (go.name != name || !go.activeInHierarchy) continue;
                Button b = go.GetComponent<Button>();
                if (b != null) return b;
            }
            return null;
        }

        // The screen: each active text under the settings plate, by its path below the plate.
        private static void Show(Transform at, string path)
        {
            for (int i = 0; i < at.childCount; i++)
            {
                GameObject child = at.GetChild(i).gameObject;
                if (!child.activeSelf) continue;
                string childPath = path + child.name;
                TextMeshProUGUI text = child.GetComponent<TextMeshProUGUI>();
                if (text != null) Console.WriteLine($"{childPath}: {text.text}");
                Show(child.transform, childPath + "/");
            }
        }
    }
}

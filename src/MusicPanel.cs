/*
 * Builds and runs a music-control panel inside the game's settings plate. Ensure returns early
 * until the menu's settings objects exist. Build then clones the first stock settings panel and
 * tab button as templates to make a panel with a player view and a paged playlist view, plus a
 * Music tab button. Each control button is keyed by its GameObject instance id, and
 * OnButtonClicked routes clicks by that id: the Music tab shows the panel, control buttons go
 * through Dispatch to CustomMusicMod and Cfg, and stock tabs hide it. While the panel is active,
 * Tick hides it when a stock tab opens and otherwise calls Refresh at most every 0.25 s, which
 * rewrites the labels from playback, library and config state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Il2Cpp;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace CustomMusic;

/// <summary>
/// Music panel injected into the game's settings plate. We add our own tab
/// button next to the stock settings tabs (with an onClick listener) plus a
/// panel parented to the settings plate, and hide it whenever another tab is
/// opened.
/// </summary>
public static class MusicPanel
{
    /// <summary>
    /// Prefix for every log line from this class.
    /// </summary>
    const string Tag = "[CustomMusic]";

    /// <summary>
    /// Root of the built panel. It stays null until Build finishes, and Ensure, Tick, Show and
    /// OnButtonClicked treat null as "not built".
    /// </summary>
    public static GameObject Panel;

    /// <summary>
    /// Menu manager captured by Build. It supplies the stock tabs, the active tab colour and the
    /// game's music slider.
    /// </summary>
    static MenuUIManager _ui;
    static Button _tabButton;
    static Image _tabImage;
    /// <summary>
    /// Instance id of the Music tab button, compared in OnButtonClicked. Build sets it to 0 before
    /// the button exists.
    /// </summary>
    static int _tabId;
    /// <summary>
    /// Colour of an unselected tab. Build copies it from the last stock tab image, and Show and
    /// Hide restore tabs to it.
    /// </summary>
    static Color _tabNormalColor = Color.white;
    /// <summary>
    /// Limits the missing-listener warning to a single log line.
    /// </summary>
    static bool _listenerErrorLogged;

    /// <summary>
    /// Maps the instance id of each created control button to one of the Kind constants below. The
    /// Music tab is not in it.
    /// </summary>
    static readonly Dictionary<int, int> ButtonKinds = new Dictionary<int, int>();
    /// <summary>
    /// Ids of the game's own tab buttons; a click on one of these hides the panel. Their images are
    /// reset to the normal colour on Show.
    /// </summary>
    static readonly HashSet<int> StockTabIds = new HashSet<int>();
    static readonly List<Image> StockTabImages = new List<Image>();
    /// <summary>
    /// Time of the last accepted click for each button id, used for the 0.35 s debounce in
    /// OnButtonClicked.
    /// </summary>
    static readonly Dictionary<int, float> LastClick = new Dictionary<int, float>();

    // Texts/buttons refreshed while our panel is open.
    static GameObject _playerView;
    /// <summary>
    /// Together with _showingPlaylist, selects which of the two child views under Panel is active.
    /// </summary>
    static GameObject _playlistView;
    static bool _showingPlaylist;
    /// <summary>
    /// Zero-based playlist page. Dispatch and Refresh keep it within the pages the current track
    /// count allows.
    /// </summary>
    static int _playlistPage;
    static TextMeshProUGUI _trackText;
    static TextMeshProUGUI _statusText;
    static TextMeshProUGUI _shuffleText;
    static TextMeshProUGUI _loopText;
    static TextMeshProUGUI _playText;
    static TextMeshProUGUI _volText;
    static TextMeshProUGUI _viewPlaylistBtnText;
    static TextMeshProUGUI _playlistTitle;
    static readonly Button[] _slotButtons = new Button[SlotsPerPage];
    static readonly TextMeshProUGUI[] _slotTexts = new TextMeshProUGUI[SlotsPerPage];
    static Button _pagePrevBtn;
    static Button _pageNextBtn;
    /// <summary>
    /// Unscaled time before which Tick skips Refresh.
    /// </summary>
    static float _nextRefresh;
    /// <summary>
    /// Earliest unscaled time at which Ensure may try Build again after a failure.
    /// </summary>
    static float _nextAttempt;
    static bool _buildErrorLogged;
    /// <summary>
    /// Holds the panel root while Build runs, so DestroyPartial can remove it if Build throws.
    /// Build clears it on success.
    /// </summary>
    static GameObject _buildingPanel;
    static GameObject _buildingTab;

    /// <summary>
    /// Last normalized value read from the game's music slider, in the range 0 to 1. It is 1 until
    /// a slider has been read.
    /// </summary>
    public static float GameMusicVolume { get; private set; } = 1f;

    /// <summary>
    /// Click kinds stored in ButtonKinds. Slot buttons use KindSlotBase plus the slot index, so
    /// they occupy kinds 20 through 24 and no other kind may fall in that range.
    /// </summary>
    const int KindPlayPause = 0;
    const int KindNext = 1;
    const int KindPrev = 2;
    const int KindShuffle = 3;
    const int KindStop = 4;
    const int KindReload = 5;
    const int KindLoop = 6;
    const int KindToggleView = 7;
    const int KindPagePrev = 8;
    const int KindPageNext = 9;
    const int KindVolDown = 10;
    const int KindVolUp = 11;
    const int KindVolReset = 12;
    const int KindSlotBase = 20;
    /// <summary>
    /// Also sizes the slot arrays above, and slotYs in Build must hold this many entries.
    /// </summary>
    const int SlotsPerPage = 5;

    /// <summary>
    /// Reads the slider's normalized value, not its raw value, clamped to 0 to 1. It logs only when
    /// the value moves by more than 0.01, so repeated calls stay quiet. Any exception is swallowed,
    /// and the previous GameMusicVolume is kept.
    /// </summary>
    public static void UpdateGameVolume()
    {
        try
        {
            var ui = _ui;
            var s = (ui != null) ? ui.musicVolumeSlider : null;
            if (s != null)
            {
                float v = Mathf.Clamp01(s.normalizedValue);
                if (Mathf.Abs(v - GameMusicVolume) > 0.01f)
                {
                    MelonLogger.Msg($"{Tag} game music slider: {v:F2}");
                }
                GameMusicVolume = v;
            }
        }
        catch { }
    }

    /// <summary>
    /// Build uses settingsTabs[0] and settingsTabButtons[0] as templates, so both arrays must be
    /// non-empty before it runs.
    /// </summary>
    public static void Ensure()
    {
        if (Panel != null) return;
        if (Time.unscaledTime < _nextAttempt) return;
        var ui = UiProbe.FindMenu();
        if (ui == null) return;
        if (ui.settingsTab == null) return;
        if (ui.settingsTabs == null || ui.settingsTabs.Length == 0) return;
        if (ui.settingsTabButtons == null || ui.settingsTabButtons.Length == 0) return;
        try
        {
            Build(ui);
            _buildErrorLogged = false;
        }
        catch (Exception e)
        {
            // DestroyPartial removes whatever Build already created and clears every registry. The
            // next attempt waits 10 s, and the error is logged once until a build succeeds.
            DestroyPartial();
            Panel = null;
            _nextAttempt = Time.unscaledTime + 10f;
            if (!_buildErrorLogged)
            {
                _buildErrorLogged = true;
                MelonLogger.Error($"{Tag} settings plate build failed: {e}");
            }
        }
    }

    /// <summary>
    /// The stock-tab check runs before the throttle, so an opened stock tab hides the panel on the
    /// first call instead of after up to 0.25 s.
    /// </summary>
    public static void Tick()
    {
        if (Panel == null || !Panel.activeInHierarchy) return;
        if (AnyStockPanelActive())
        {
            Hide();
            return;
        }
        if (Time.unscaledTime < _nextRefresh) return;
        _nextRefresh = Time.unscaledTime + 0.25f;
        Refresh();
    }

    /// <summary>
    /// Deactivates every stock settings panel and resets the stock tab colours. It always opens on
    /// the player view, highlights the Music tab with the menu's active colour, and refreshes at
    /// once so no stale text shows.
    /// </summary>
    public static void Show()
    {
        if (Panel == null || _ui == null) return;

        // Close the game's open settings tabs
        if (_ui.settingsTabs != null)
        {
            for (int i = 0; i < _ui.settingsTabs.Length; i++)
            {
                var t = _ui.settingsTabs[i];
                if (t != null) t.SetActive(false);
            }
        }
        for (int i = 0; i < StockTabImages.Count; i++)
        {
            var img = StockTabImages[i];
            if (img != null) img.color = _tabNormalColor;
        }
        _showingPlaylist = false;
        UpdateViewVisibility();
        Panel.SetActive(true);
        if (_tabImage != null) _tabImage.color = _ui.activeColor;
        Refresh();
    }

    static void UpdateViewVisibility()
    {
        if (_playerView != null) _playerView.SetActive(!_showingPlaylist);
        if (_playlistView != null) _playlistView.SetActive(_showingPlaylist);
    }

    /// <summary>
    /// Only hides the panel and un-highlights the Music tab. It leaves the view and the page as
    /// they were.
    /// </summary>
    public static void Hide()
    {
        if (Panel != null) Panel.SetActive(false);
        if (_tabImage != null) _tabImage.color = _tabNormalColor;
    }

    /// <summary>
    /// A second call for the same button within 0.35 s is ignored; for example, calls at 10.0 s and
    /// 10.2 s run once. The Music tab is checked first, then the control buttons, then the stock
    /// tabs. Any other button is recorded in LastClick but does nothing.
    /// </summary>
    public static void OnButtonClicked(Button btn)
    {
        if (btn == null || Panel == null) return;
        var go = btn.gameObject;
        if (go == null) return;
        int id = go.GetInstanceID();

        float now = Time.unscaledTime;
        if (LastClick.TryGetValue(id, out float last) && now - last < 0.35f) return;
        LastClick[id] = now;

        if (id == _tabId) { Show(); return; }
        int kind;
        if (ButtonKinds.TryGetValue(id, out kind))
        {
            Dispatch(kind);
            return;
        }
        if (StockTabIds.Contains(id)) Hide();
    }

    /// <summary>
    /// Runs the action for a click kind, then always calls Refresh so the labels show the result
    /// straight away.
    /// </summary>
    static void Dispatch(int kind)
    {
        switch (kind)
        {
            case KindPlayPause: CustomMusicMod.TogglePlay(); break;
            case KindNext: CustomMusicMod.Next(); break;
            case KindPrev: CustomMusicMod.Prev(); break;
            case KindShuffle: CustomMusicMod.ToggleShuffle(); break;
            case KindLoop: CustomMusicMod.CycleLoop(); break;
            case KindStop: CustomMusicMod.Stop(); break;
            case KindReload:
                CustomMusicMod.ReloadLibrary();
                {
                    // Computes the last page index; with 12 files (12-1)/5 = 2, so pages 0 to 2
                    // exist. With 0 files, -1/5 truncates to 0. After a reload shrinks the
                    // library, the current page is pulled back into that range.
                    int pages = Math.Max(0, (TrackLibrary.Files.Count - 1) / SlotsPerPage);
                    if (_playlistPage > pages) _playlistPage = pages;
                }
                break;
            case KindToggleView:
                _showingPlaylist = !_showingPlaylist;
                UpdateViewVisibility();
                break;
            case KindPagePrev:
                if (_playlistPage > 0) _playlistPage--;
                break;
            case KindPageNext:
                {
                    int pages = Math.Max(0, (TrackLibrary.Files.Count - 1) / SlotsPerPage);
                    if (_playlistPage < pages) _playlistPage++;
                }
                break;
            case KindVolDown:
                // Volume steps by 0.1 and is clamped to 0 to 1. The preferences are saved on every
                // click.
                Cfg.Volume.Value = Mathf.Clamp(Cfg.Volume.Value - 0.1f, 0f, 1f);
                MelonPreferences.Save();
                MelonLogger.Msg($"{Tag} volume={Mathf.RoundToInt(Cfg.Volume.Value * 100f)}%");
                break;
            case KindVolUp:
                Cfg.Volume.Value = Mathf.Clamp(Cfg.Volume.Value + 0.1f, 0f, 1f);
                MelonPreferences.Save();
                MelonLogger.Msg($"{Tag} volume={Mathf.RoundToInt(Cfg.Volume.Value * 100f)}%");
                break;
            case KindVolReset:
                // The centre volume button acts as a mute toggle: any volume above 0.05 becomes 0,
                // and 0.05 or less becomes 1.
                Cfg.Volume.Value = (Cfg.Volume.Value > 0.05f) ? 0f : 1f;
                MelonPreferences.Save();
                MelonLogger.Msg($"{Tag} volume={Mathf.RoundToInt(Cfg.Volume.Value * 100f)}%");
                break;
            default:
                // Slot kinds map to a global track index. For example, page 2, slot 3 gives 2*5+3
                // = 13, and an index past the end of TrackLibrary.Files is ignored.
                if (kind >= KindSlotBase && kind < KindSlotBase + SlotsPerPage)
                {
                    int slot = kind - KindSlotBase;
                    int globalIdx = _playlistPage * SlotsPerPage + slot;
                    if (globalIdx >= 0 && globalIdx < TrackLibrary.Files.Count)
                        CustomMusicMod.SelectTrack(globalIdx);
                }
                break;
        }
        Refresh();
    }

    /// <summary>
    /// Checks activeSelf, so a stock panel counts as open even if one of its parents is inactive.
    /// </summary>
    static bool AnyStockPanelActive()
    {
        var tabs = (_ui != null) ? _ui.settingsTabs : null;
        if (tabs == null) return false;
        for (int i = 0; i < tabs.Length; i++)
        {
            var t = tabs[i];
            if (t != null && t.activeSelf) return true;
        }
        return false;
    }

    /// <summary>
    /// Clones the stock panel and tab button as templates, builds both views and the Music tab, and
    /// publishes Panel only at the end. Objects created before an exception are removed by
    /// DestroyPartial in Ensure.
    /// </summary>
    static void Build(MenuUIManager ui)
    {
        _ui = ui;
        var settings = ui.settingsTab;
        var panelTpl = ui.settingsTabs[0].gameObject;
        var btnTpl = ui.settingsTabButtons[0].gameObject;

        // Ids from any earlier build refer to objects that no longer exist, so every registry
        // starts empty.
        ButtonKinds.Clear();
        StockTabIds.Clear();
        StockTabImages.Clear();
        LastClick.Clear();
        _tabId = 0;

        // The panel is cloned from the first stock settings panel so it inherits that panel's
        // look. Its size and position are then fixed values inside the plate.
        var mp = UnityEngine.Object.Instantiate(panelTpl, settings.transform, false);
        _buildingPanel = mp;
        mp.name = "CustomMusicSettings";
        var tplRt = panelTpl.GetComponent<RectTransform>();
        var panelRt = mp.GetComponent<RectTransform>();
        panelRt.anchorMin = tplRt.anchorMin;
        panelRt.anchorMax = tplRt.anchorMax;
        panelRt.pivot = tplRt.pivot;
        panelRt.sizeDelta = new Vector2(340.16f, 433.31f);
        panelRt.anchoredPosition = new Vector2(-2.98f, 1.32f);

        // Strips the cloned children, walking from the end. DestroyImmediate removes each child at
        // once, so the indices ahead stay valid.
        for (int i = mp.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(mp.transform.GetChild(i).gameObject);

        // The label template is the settings header text, or else the first text component under
        // the plate, including inactive ones. If neither exists, no labels are made, the text
        // fields stay null and Refresh skips them.
        var headerLabel = settings.transform.Find("SettingsLabel/SettingsText");
        var labelTpl = (headerLabel != null) ? headerLabel.gameObject : null;
        if (labelTpl == null)
        {
            var tmp = settings.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null) labelTpl = tmp.gameObject;
        }

        // The player view is another stripped clone of the panel template. Its background Image is
        // removed and its anchors stretch it over the whole panel.
        var playerGo = UnityEngine.Object.Instantiate(panelTpl, mp.transform, false);
        playerGo.name = "PlayerView";
        for (int i = playerGo.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(playerGo.transform.GetChild(i).gameObject);
        var playerBg = playerGo.GetComponent<Image>();
        if (playerBg != null) UnityEngine.Object.DestroyImmediate(playerBg);
        var playerRt = playerGo.GetComponent<RectTransform>();
        playerRt.anchorMin = Vector2.zero;
        playerRt.anchorMax = Vector2.one;
        playerRt.pivot = new Vector2(0.5f, 0.5f);
        playerRt.sizeDelta = Vector2.zero;
        playerRt.anchoredPosition = Vector2.zero;
        _playerView = playerGo;

        // The playlist view is built the same way as the player view and overlaps it exactly.
        // UpdateViewVisibility shows only one of them at a time.
        var playlistGo = UnityEngine.Object.Instantiate(panelTpl, mp.transform, false);
        playlistGo.name = "PlaylistView";
        for (int i = playlistGo.transform.childCount - 1; i >= 0; i--)
            UnityEngine.Object.DestroyImmediate(playlistGo.transform.GetChild(i).gameObject);
        var playlistBg = playlistGo.GetComponent<Image>();
        if (playlistBg != null) UnityEngine.Object.DestroyImmediate(playlistBg);
        var playlistRt = playlistGo.GetComponent<RectTransform>();
        playlistRt.anchorMin = Vector2.zero;
        playlistRt.anchorMax = Vector2.one;
        playlistRt.pivot = new Vector2(0.5f, 0.5f);
        playlistRt.sizeDelta = Vector2.zero;
        playlistRt.anchoredPosition = Vector2.zero;
        _playlistView = playlistGo;

        if (labelTpl != null)
        {
            CreateLabel(playerGo.transform, labelTpl, "CustomMusicTitle", "Custom Music",
                new Vector2(0f, 160f), new Vector2(320f, 32f), 24f, TextAlignmentOptions.Center);
            _trackText = CreateLabel(playerGo.transform, labelTpl, "TrackLabel", "Track: —",
                new Vector2(0f, 126f), new Vector2(320f, 30f), 17f, TextAlignmentOptions.Center);
            _statusText = CreateLabel(playerGo.transform, labelTpl, "StatusLabel", "Stopped",
                new Vector2(0f, 96f), new Vector2(320f, 26f), 14f, TextAlignmentOptions.Center);
            CreateLabel(playerGo.transform, labelTpl, "HintLabel", "UserData\\CustomMusic  (mp3 / ogg / wav)",
                new Vector2(0f, -182f), new Vector2(330f, 26f), 11f, TextAlignmentOptions.Center);
        }

        // Positions are relative to the view's centre. The text components of buttons whose
        // captions change are kept for Refresh.
        CreateButton(playerGo.transform, btnTpl, "PrevButton", "<< Prev",
            new Vector2(-105f, 50f), new Vector2(90f, 40f), KindPrev);
        var bPlay = CreateButton(playerGo.transform, btnTpl, "PlayPauseButton", "Play",
            new Vector2(0f, 50f), new Vector2(100f, 40f), KindPlayPause);
        _playText = (bPlay != null) ? bPlay.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        CreateButton(playerGo.transform, btnTpl, "NextButton", "Next >>",
            new Vector2(105f, 50f), new Vector2(90f, 40f), KindNext);
        var bShuffle = CreateButton(playerGo.transform, btnTpl, "ShuffleButton", "Shuffle: ON",
            new Vector2(-80f, 4f), new Vector2(145f, 40f), KindShuffle);
        _shuffleText = (bShuffle != null) ? bShuffle.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        var bLoop = CreateButton(playerGo.transform, btnTpl, "LoopButton", "Loop: ALL",
            new Vector2(80f, 4f), new Vector2(145f, 40f), KindLoop);
        _loopText = (bLoop != null) ? bLoop.GetComponentInChildren<TextMeshProUGUI>(true) : null;

        CreateButton(playerGo.transform, btnTpl, "VolDownButton", "Vol -",
            new Vector2(-105f, -42f), new Vector2(90f, 38f), KindVolDown);
        var bVol = CreateButton(playerGo.transform, btnTpl, "VolButton", "Vol: 100%",
            new Vector2(0f, -42f), new Vector2(100f, 38f), KindVolReset);
        _volText = (bVol != null) ? bVol.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        CreateButton(playerGo.transform, btnTpl, "VolUpButton", "Vol +",
            new Vector2(105f, -42f), new Vector2(90f, 38f), KindVolUp);

        CreateButton(playerGo.transform, btnTpl, "StopButton", "Stop",
            new Vector2(-80f, -88f), new Vector2(145f, 38f), KindStop);
        CreateButton(playerGo.transform, btnTpl, "ReloadButton", "Reload folder",
            new Vector2(80f, -88f), new Vector2(145f, 38f), KindReload);
        var viewBtn = CreateButton(playerGo.transform, btnTpl, "ViewPlaylistButton", "Playlist >>",
            new Vector2(0f, -134f), new Vector2(295f, 42f), KindToggleView);
        _viewPlaylistBtnText = (viewBtn != null) ? viewBtn.GetComponentInChildren<TextMeshProUGUI>(true) : null;

        if (labelTpl != null)
        {
            _playlistTitle = CreateLabel(playlistGo.transform, labelTpl, "PlaylistTitle", "Playlist",
                new Vector2(0f, 165f), new Vector2(320f, 34f), 20f, TextAlignmentOptions.Center);
            CreateLabel(playlistGo.transform, labelTpl, "PlaylistHint", "Click a track to play it immediately",
                new Vector2(0f, -192f), new Vector2(330f, 26f), 11f, TextAlignmentOptions.Center);
        }

        // Five y positions, 52 units apart, one per slot; there must be SlotsPerPage of them.
        float[] slotYs = new float[] { 112f, 60f, 8f, -44f, -96f };
        for (int i = 0; i < SlotsPerPage; i++)
        {
            var btn = CreateButton(playlistGo.transform, btnTpl, "SlotButton_" + i,
                "Track " + (i + 1), new Vector2(0f, slotYs[i]), new Vector2(305f, 42f), KindSlotBase + i);
            _slotButtons[i] = btn;
            if (btn != null)
            {
                var txt = btn.GetComponentInChildren<TextMeshProUGUI>(true);
                if (txt != null)
                {
                    // Track names read better left-aligned, with a 12-unit margin on each side.
                    txt.alignment = TextAlignmentOptions.Left;
                    txt.margin = new Vector4(12f, 0f, 12f, 0f);
                }
                _slotTexts[i] = txt;
            }
        }

        _pagePrevBtn = CreateButton(playlistGo.transform, btnTpl, "PagePrevButton", "<< Page",
            new Vector2(-105f, -148f), new Vector2(90f, 42f), KindPagePrev);
        CreateButton(playlistGo.transform, btnTpl, "BackToPlayerButton", "Player",
            new Vector2(0f, -148f), new Vector2(100f, 42f), KindToggleView);
        _pageNextBtn = CreateButton(playlistGo.transform, btnTpl, "PageNextButton", "Page >>",
            new Vector2(105f, -148f), new Vector2(90f, 42f), KindPageNext);

        // Re-lays out the stock tabs at 110 wide, with x = -180 + i*115, to make room for the
        // Music tab. With three stock tabs they sit at -180, -65 and 50, and 165 is the next slot.
        var tabs = ui.settingsTabButtons;
        for (int i = 0; i < tabs.Length; i++)
        {
            var b = tabs[i];
            if (b == null) continue;
            var rt = b.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.sizeDelta = new Vector2(110f, 35.30f);
                rt.anchoredPosition = new Vector2(-180f + (i * 115f), 194.55f);
            }

            var tmp = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null)
            {
                tmp.enableAutoSizing = true;
                tmp.fontSizeMin = 9;
                tmp.fontSizeMax = 20;
            }

            StockTabIds.Add(b.gameObject.GetInstanceID());
            var img = b.GetComponent<Image>();
            if (img != null) StockTabImages.Add(img);
            // The last stock tab's colour becomes the normal colour, which all tabs are reset to.
            if (i == tabs.Length - 1 && img != null) _tabNormalColor = img.color;
        }

        // Kind -1 keeps the Music tab out of ButtonKinds; OnButtonClicked identifies it by _tabId
        // instead.
        var mb = CreateButton(settings.transform, btnTpl, "MusicTabButton", "Music",
            new Vector2(165f, 194.55f), new Vector2(110f, 35.30f), -1);
        if (mb != null)
        {
            // Turns off the button's own state transition so it does not act alongside the colours
            // Show and Hide set on its image.
            mb.transition = Selectable.Transition.None;
            _tabButton = mb;
            _tabId = mb.gameObject.GetInstanceID();
            _tabImage = mb.GetComponent<Image>();
            if (_tabImage != null) _tabImage.color = _tabNormalColor;
        }

        _buildingTab = (mb != null) ? mb.gameObject : null;
        _buildingPanel = null;
        _buildingTab = null;

        // Panel is assigned only after every step above has succeeded. The panel starts hidden, on
        // the player view.
        Panel = mp;
        _showingPlaylist = false;
        UpdateViewVisibility();
        mp.SetActive(false);
        MelonLogger.Msg($"{Tag} settings plate built under '{settings.name}'");
    }

    /// <summary>
    /// Clones a stock tab button, centres its anchors and registers the kind under the clone's
    /// instance id. Replacing onClick with a fresh event discards any listeners the clone inherited
    /// from the stock tab. If adding the listener throws, a warning is logged once and the button
    /// is still returned.
    /// </summary>
    static Button CreateButton(Transform parent, GameObject template, string name, string label, Vector2 pos, Vector2 size, int kind)
    {
        var go = UnityEngine.Object.Instantiate(template, parent, false);
        if (go == null) return null;
        go.name = name;
        go.SetActive(true);

        var rt = go.GetComponent<RectTransform>();
        if (rt != null)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }

        var btn = go.GetComponent<Button>();
        if (btn == null) btn = go.AddComponent<Button>();
        btn.onClick = new Button.ButtonClickedEvent();
        try
        {
            btn.onClick.AddListener((Action)(() => OnButtonClicked(btn)));
        }
        catch (Exception e)
        {
            if (!_listenerErrorLogged)
            {
                _listenerErrorLogged = true;
                MelonLogger.Warning($"{Tag} onClick listener unavailable ({e.Message}); using Harmony clicks only");
            }
        }

        var tmp = go.GetComponentInChildren<TextMeshProUGUI>(true);
        if (tmp != null)
        {
            tmp.text = label;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 10;
            tmp.fontSizeMax = 20;
            // The label ignores raycasts so that clicks on the text reach the button.
            tmp.raycastTarget = false;
        }

        if (kind >= 0) ButtonKinds[go.GetInstanceID()] = kind;
        return btn;
    }

    /// <summary>
    /// Clones the label template with centred anchors and a fixed font size, with auto-sizing off.
    /// It returns the text component on the clone's root, or null if the clone has none.
    /// </summary>
    static TextMeshProUGUI CreateLabel(Transform parent, GameObject template, string name, string text,
        Vector2 pos, Vector2 size, float fontSize, TextAlignmentOptions align)
    {
        var go = UnityEngine.Object.Instantiate(template, parent, false);
        if (go == null) return null;
        go.name = name;
        go.SetActive(true);
        var rt = go.GetComponent<RectTransform>();
        if (rt != null)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            rt.anchoredPosition = pos;
        }
        var tmp = go.GetComponent<TextMeshProUGUI>();
        if (tmp != null)
        {
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.alignment = align;
            tmp.enableAutoSizing = false;
            tmp.raycastTarget = false;
        }
        return tmp;
    }

    /// <summary>
    /// Destroys the objects from an unfinished build and nulls every cached reference, so that no
    /// method touches destroyed objects. _ui and _tabId are left as they are; Build resets _tabId
    /// when it runs again.
    /// </summary>
    static void DestroyPartial()
    {
        if (_buildingTab != null) UnityEngine.Object.DestroyImmediate(_buildingTab);
        if (_buildingPanel != null) UnityEngine.Object.DestroyImmediate(_buildingPanel);
        _buildingTab = null;
        _buildingPanel = null;
        Panel = null;
        _playerView = null;
        _playlistView = null;
        _tabButton = null;
        _tabImage = null;
        _trackText = null;
        _statusText = null;
        _shuffleText = null;
        _loopText = null;
        _playText = null;
        _volText = null;
        _viewPlaylistBtnText = null;
        _playlistTitle = null;
        _pagePrevBtn = null;
        _pageNextBtn = null;
        for (int i = 0; i < SlotsPerPage; i++) { _slotButtons[i] = null; _slotTexts[i] = null; }
        ButtonKinds.Clear();
        StockTabIds.Clear();
        StockTabImages.Clear();
        LastClick.Clear();
    }

    /// <summary>
    /// Each widget is null-checked because Build may have run without a label template. The
    /// playlist section also clamps _playlistPage, since the library can shrink between refreshes.
    /// </summary>
    static void Refresh()
    {
        if (_trackText != null)
        {
            var cur = CustomMusicMod.Current;
            int idx = CustomMusicMod.CurrentIndex;
            int total = TrackLibrary.Files.Count;
            // For example, index 2 of 10 tracks shows "[3/10] name". A current track whose index
            // lies outside the library falls back to its name alone.
            if (cur != null && idx >= 0 && idx < total)
                _trackText.text = $"[{idx + 1}/{total}] {CustomMusicMod.CurrentName}";
            else if (cur != null)
                _trackText.text = "Track: " + CustomMusicMod.CurrentName;
            else
                _trackText.text = "Track: —";
        }
        if (_statusText != null)
        {
            // The status is chosen by first match: disabled, empty library, loading, playing,
            // paused, starting, then stopped.
            if (!Cfg.Enabled.Value) _statusText.text = "Mod disabled";
            else if (TrackLibrary.Files.Count == 0) _statusText.text = "No tracks in UserData\\CustomMusic";
            else if (CustomMusicMod.IsLoading) _statusText.text = "Loading...";
            else if (CustomMusicMod.WantPlay && CustomMusicMod.IsPlaying)
            {
                // Whole seconds are split into minutes and two-digit seconds; for example, 125000
                // ms shows as "2:05". The length part is dropped when the length is not known.
                int posSec = CustomMusicMod.PositionMs / 1000;
                int lenSec = CustomMusicMod.LengthMs / 1000;
                string time = lenSec > 0
                    ? $"{posSec / 60}:{posSec % 60:D2} / {lenSec / 60}:{lenSec % 60:D2}"
                    : $"{posSec / 60}:{posSec % 60:D2}";
                _statusText.text = "Playing  " + time;
            }
            else if (CustomMusicMod.WantPlay && CustomMusicMod.Paused) _statusText.text = "Paused";
            else if (CustomMusicMod.WantPlay) _statusText.text = "Starting...";
            else _statusText.text = "Stopped";
            // The count of bad tracks is appended to whichever status was chosen.
            if (CustomMusicMod.BadCount > 0) _statusText.text += $" (bad: {CustomMusicMod.BadCount})";
        }
        // Shows "Pause" while playing or while waiting for insert, since in both states the next
        // click on it would pause.
        if (_playText != null) _playText.text = (CustomMusicMod.IsPlaying || CustomMusicMod.IsWaitingForInsert) ? "Pause" : "Play";
        if (_volText != null) _volText.text = $"Vol: {Mathf.RoundToInt(Cfg.Volume.Value * 100f)}%";
        if (_shuffleText != null) _shuffleText.text = Cfg.Shuffle.Value ? "Shuffle: ON" : "Shuffle: OFF";
        if (_loopText != null) _loopText.text = "Loop: " + CustomMusicMod.LoopModeName(Cfg.Loop.Value);
        if (_viewPlaylistBtnText != null) _viewPlaylistBtnText.text = $"Playlist ({TrackLibrary.Files.Count} tracks) >>";
        if (_playlistTitle != null)
        {
            int total = TrackLibrary.Files.Count;
            // For example, with 6 tracks there are 2 pages, indices 0 and 1, and a stale page 3 is
            // pulled back to 1. The title shows 1-based numbers.
            int totalPages = Math.Max(0, (total - 1) / SlotsPerPage);
            if (_playlistPage > totalPages) _playlistPage = totalPages;
            if (_playlistPage < 0) _playlistPage = 0;
            _playlistTitle.text = total > 0 ? $"Playlist ({total}) — Page {_playlistPage + 1}/{totalPages + 1}" : "Playlist is empty";

            for (int i = 0; i < SlotsPerPage; i++)
            {
                int globalIdx = _playlistPage * SlotsPerPage + i;
                var btn = _slotButtons[i];
                var txt = _slotTexts[i];
                if (btn == null) continue;

                // Slots past the last track are hidden. The current track gets a marker and a
                // yellow colour, and the other tracks are white.
                if (globalIdx < total)
                {
                    btn.gameObject.SetActive(true);
                    string fileName = Path.GetFileNameWithoutExtension(TrackLibrary.Files[globalIdx]);
                    bool isCurrent = (globalIdx == CustomMusicMod.CurrentIndex);
                    if (txt != null)
                    {
                        txt.text = isCurrent ? ("▶ " + (globalIdx + 1) + ". " + fileName) : ("  " + (globalIdx + 1) + ". " + fileName);
                        txt.color = isCurrent ? new Color(1f, 0.85f, 0.2f) : Color.white;
                    }
                }
                else
                {
                    btn.gameObject.SetActive(false);
                }
            }

            // The page buttons are disabled at the first and last page, which matches the bounds
            // Dispatch enforces.
            if (_pagePrevBtn != null) _pagePrevBtn.interactable = _playlistPage > 0;
            if (_pageNextBtn != null) _pageNextBtn.interactable = _playlistPage < totalPages;
        }
    }
}

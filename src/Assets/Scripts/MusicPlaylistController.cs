/*
 * Plays a list of audio clips one after another on musicSource, skipping tracks that are switched
 * off, and can preview any single track. Per-track enabled flags are loaded from PlayerPrefs in
 * Awake, mirrored to optional toggles and label colours, and saved again whenever a toggle
 * changes. Playback state is kept in _currentIndex (the playlist position) and _uiTrackIndex (the
 * track whose details are shown), and _started decides whether Update auto-advances. Each frame
 * Update moves on when the music source has stopped and refreshes the now-playing texts and
 * progress slider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro; // optional labels

public class MusicPlaylistController : MonoBehaviour
{
    /// <summary>
    /// One playlist entry; it is playable only when it is enabled and has a clip, and null entries
    /// are skipped everywhere.
    /// </summary>
    [Serializable]
    public class Track
    {
        public string displayName;
        public string artist;
        public AudioClip clip;

        [Tooltip("Optional toggle to include/exclude this track from the playlist.")]
        public Toggle toggle;

        /// <summary>
        /// Runtime include flag, loaded from and saved to PlayerPrefs and kept in step with the
        /// toggle; hidden so the inspector doesn't set it.
        /// </summary>
        [HideInInspector] public bool enabled = true;
    }

    [Header("Playback")]
    public AudioSource musicSource;
    [Tooltip("Optional source for previews; if null, musicSource is used.")]
    public AudioSource previewSource;

    public bool autoplayOnStart = true;
    public bool loopPlaylist = true;

    [Header("Now Playing UI (optional)")]
    public TMP_Text trackTitleText;
    public TMP_Text artistText;
    public TMP_Text currentTimeText;
    public TMP_Text durationText;
    public Slider progressSlider;

    [Header("Tracks")]
    public List<Track> tracks = new List<Track>();

    [Tooltip("Optional labels matching the track list order. Leave empty if not needed.")]
    public TMP_Text[] trackLabels;
    public Color labelEnabledColor = Color.white;
    public Color labelDisabledColor = Color.gray;

    [Header("Persistence")]
    [Tooltip("PlayerPrefs key for enabled flags (1/0 per track). Leave empty to skip persistence.")]
    public string enabledPrefsKey = "MusicPlaylist_Enabled";

    /// <summary>
    /// Position FindNextEnabled searches from, -1 when stopped; _uiTrackIndex is the track shown in
    /// the UI and differs from it while a preview runs.
    /// </summary>
    int _currentIndex = -1;
    int _uiTrackIndex = -1;
    /// <summary>
    /// Set by PlayIndex and cleared by StopPlayback; while false, Update never auto-advances.
    /// </summary>
    bool _started;

    void Awake()
    {
        // Prefs load first so toggles and labels start from the saved flags rather than the
        // defaults.
        LoadEnabledPrefs();
        HookToggles();
        RefreshLabels();
    }

    void Start()
    {
        if (autoplayOnStart)
            PlayFirstEnabled();

        // Shows the playing track, or nothing (-1) when autoplay is off.
        _uiTrackIndex = _currentIndex;
        UpdateNowPlayingUI();
    }

    void Update()
    {
        // Auto-advance when a track finishes
        if (!_started || musicSource == null)
        {
            // Before playback starts or after it stops, only the UI is refreshed.
            UpdateNowPlayingUI();
            return;
        }

        // PlayIndex turns looping off, so the source stops at the end of each clip and this steps
        // to the next enabled track; when none is left, StopPlayback clears _started and advancing
        // ends.
        if (!musicSource.isPlaying)
            PlayNextEnabled();

        // A preview on its own source is over: back to the playlist's track
        if (previewSource != null && !previewSource.isPlaying)
            _uiTrackIndex = _currentIndex;

        UpdateNowPlayingUI();
    }

    // ---------- Toggles & persistence ----------
    void HookToggles()
    {
        // Each toggle is set from the current flag and then wired to OnToggleChanged.
        for (int i = 0; i < tracks.Count; i++)
        {
            // Copy of the loop variable so each listener captures its own index instead of the
            // shared i.
            int idx = i;
            var t = tracks[i];
            if (t != null && t.toggle != null)
            {
                // Set before the listener is added, so this first assignment doesn't call
                // OnToggleChanged and resave prefs.
                t.toggle.isOn = t.enabled;
                t.toggle.onValueChanged.AddListener(v => OnToggleChanged(idx, v));
            }
        }
    }

    /// <summary>
    /// Stores the flag, saves all flags at once, and skips away from the current track if it was
    /// switched off (or stops when no other is enabled).
    /// </summary>
    void OnToggleChanged(int index, bool value)
    {
        if (index < 0 || index >= tracks.Count) return;
        tracks[index].enabled = value;

        SaveEnabledPrefs();

        if (_currentIndex == index && !value)
            PlayNextEnabled();

        RefreshLabel(index);
    }

    // ---------- Playback controls ----------
    public void PlayFirstEnabled()
    {
        // Searching from -1 makes index 0 the first candidate.
        int idx = FindNextEnabled(-1);
        if (idx >= 0) PlayIndex(idx);
        else StopPlayback();
    }

    public void PlayNextEnabled()
    {
        int idx = FindNextEnabled(_currentIndex);
        if (idx >= 0) PlayIndex(idx);
        else StopPlayback();
    }

    /// <summary>
    /// Returns the first playable index after startFrom, or -1. With 4 tracks and startFrom 2,
    /// looping checks 3, 0, 1 and finally 2 itself; without looping it checks 3 and stops there,
    /// since nothing past the last index is considered.
    /// </summary>
    int FindNextEnabled(int startFrom)
    {
        if (tracks.Count == 0) return -1;

        int n = tracks.Count;

        for (int step = 1; step <= n; step++)
        {
            int idx = (startFrom + step) % n;

            // Without looping, wrapping to an index at or before the start ends the search.
            if (!loopPlaylist && idx <= startFrom)
                return -1;

            var t = tracks[idx];
            if (t != null && t.enabled && t.clip != null)
                return idx;

            if (!loopPlaylist && idx == n - 1)
                break;
        }

        return -1;
    }

    void PlayIndex(int idx)
    {
        // These checks repeat FindNextEnabled's, so a direct call with a bad or disabled index
        // does nothing.
        if (musicSource == null) return;
        if (idx < 0 || idx >= tracks.Count) return;

        var t = tracks[idx];
        if (t == null || t.clip == null || !t.enabled) return;

        _currentIndex = idx;
        _uiTrackIndex = idx;

        musicSource.clip = t.clip;
        musicSource.loop = false;
        musicSource.Play();
        _started = true;

        UpdateNowPlayingUI();
    }

    void StopPlayback()
    {
        if (musicSource != null)
            musicSource.Stop();

        _started = false;
        // _uiTrackIndex is left as it is, so the last title stays shown after playback ends.
        _currentIndex = -1;
        UpdateNowPlayingUI();
    }

    /// <summary>
    /// Plays one track once, ignoring its enabled flag, without moving _currentIndex; only the
    /// shown track changes. With no previewSource the preview replaces the clip on musicSource.
    /// </summary>
    public void PreviewTrack(int index)
    {
        if (tracks == null || index < 0 || index >= tracks.Count) return;
        var t = tracks[index];
        if (t == null || t.clip == null) return;

        AudioSource src = previewSource != null ? previewSource : musicSource;
        if (src == null) return;

        src.loop = false;
        src.clip = t.clip;
        src.Play();

        _uiTrackIndex = index;
        UpdateNowPlayingUI();
    }

    // ---------- Now playing UI ----------
    void UpdateNowPlayingUI()
    {
        // Title & artist
        if (trackTitleText != null)
        {
            // Title and artist follow _uiTrackIndex, so a preview's details show while it plays;
            // an out-of-range index or null entry shows empty text.
            string title = string.Empty;
            if (_uiTrackIndex >= 0 && _uiTrackIndex < tracks.Count && tracks[_uiTrackIndex] != null)
                title = tracks[_uiTrackIndex].displayName;

            trackTitleText.text = title ?? string.Empty;
        }

        if (artistText != null)
        {
            string artist = string.Empty;
            if (_uiTrackIndex >= 0 && _uiTrackIndex < tracks.Count && tracks[_uiTrackIndex] != null)
                artist = tracks[_uiTrackIndex].artist;

            artistText.text = artist ?? string.Empty;
        }

        // Times & progress (of the preview while it plays)
        AudioSource shown = previewSource != null && previewSource.isPlaying ? previewSource : musicSource;
        float current = 0f;
        float length = 0f;
        // Current time only counts while playing; a paused or stopped clip reads 00:00 but still
        // shows its length.
        bool isPlaying = shown != null && shown.clip != null && shown.isPlaying;

        if (shown != null && shown.clip != null)
        {
            current = isPlaying ? shown.time : 0f;
            length = shown.clip.length;
        }

        if (currentTimeText != null)
            currentTimeText.text = FormatTime(current);

        if (durationText != null)
            durationText.text = FormatTime(length);

        if (progressSlider != null)
        {
            progressSlider.minValue = 0f;
            // A fallback maximum of 1 keeps the slider range non-zero when no clip is loaded.
            progressSlider.maxValue = length > 0f ? length : 1f;
            progressSlider.value = Mathf.Clamp(current, 0f, progressSlider.maxValue);
        }
    }

    /// <summary>
    /// Whole minutes and seconds with no hour field: 125.7 becomes "02:05" and 3725 becomes
    /// "62:05"; values up to 0.01 read "00:00".
    /// </summary>
    static string FormatTime(float seconds)
    {
        if (seconds <= 0.01f)
            return "00:00";

        int totalSeconds = Mathf.FloorToInt(seconds);
        int minutes = totalSeconds / 60;
        int secs = totalSeconds % 60;
        return $"{minutes:00}:{secs:00}";
    }

    // ---------- Persistence & labels ----------
    void LoadEnabledPrefs()
    {
        // Saved flags are one character per track, '1' meaning enabled; a string whose length
        // differs from the track count, e.g. after tracks are added, is ignored and the defaults
        // stay.
        if (string.IsNullOrEmpty(enabledPrefsKey) || tracks == null || tracks.Count == 0)
            return;

        string s = PlayerPrefs.GetString(enabledPrefsKey, string.Empty);
        if (string.IsNullOrEmpty(s) || s.Length != tracks.Count)
            return;

        for (int i = 0; i < tracks.Count; i++)
        {
            if (tracks[i] != null)
                tracks[i].enabled = s[i] == '1';
        }
    }

    void SaveEnabledPrefs()
    {
        if (string.IsNullOrEmpty(enabledPrefsKey) || tracks == null || tracks.Count == 0)
            return;

        // Null entries are saved as '0', keeping the string length equal to the track count that
        // LoadEnabledPrefs checks.
        char[] arr = new char[tracks.Count];
        for (int i = 0; i < tracks.Count; i++)
            arr[i] = (tracks[i] != null && tracks[i].enabled) ? '1' : '0';

        PlayerPrefs.SetString(enabledPrefsKey, new string(arr));
        // Writes prefs to disk now rather than waiting for the application to quit.
        PlayerPrefs.Save();
    }

    void RefreshLabels()
    {
        if (trackLabels == null || trackLabels.Length == 0 || tracks == null) return;

        // Only indices present in both lists are refreshed, so lists of different lengths are
        // tolerated.
        int count = Mathf.Min(trackLabels.Length, tracks.Count);
        for (int i = 0; i < count; i++)
            RefreshLabel(i);
    }

    void RefreshLabel(int index)
    {
        if (trackLabels == null || tracks == null) return;
        if (index < 0 || index >= trackLabels.Length || index >= tracks.Count) return;

        var lbl = trackLabels[index];
        var t = tracks[index];

        if (lbl == null || t == null) return;

        lbl.color = t.enabled ? labelEnabledColor : labelDisabledColor;

        // Text is filled from displayName only when the label is empty, so text set in the scene
        // is kept.
        if (string.IsNullOrEmpty(lbl.text) && !string.IsNullOrEmpty(t.displayName))
            lbl.text = t.displayName;
    }
}

/*
 * Links three 0–1 sliders and three mute toggles to exposed AudioMixer parameters, converting
 * slider positions to decibels and optionally saving them in PlayerPrefs. Awake sets up the
 * sliders and restores saved values before OnEnable adds listeners, so restoring does not trigger
 * saves. OnEnable then sends every value to the mixer and sets the toggles to match. A shared
 * _suppress flag stops the slider and toggle handlers from reacting to the changes they make to
 * each other. Muting remembers the last audible level so that unmuting can restore it.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

public class AudioSettingsPanelController : MonoBehaviour
{
    [Header("Mixer")]
    public AudioMixer mixer;
    public string masterParam = "Master";
    public string musicParam = "Music";
    public string sfxParam = "Sfx";

    [Header("UI")]
    public Slider masterSlider;
    public Slider musicSlider;
    public Slider sfxSlider;

    public Toggle masterMuteToggle;
    public Toggle musicMuteToggle;
    public Toggle sfxMuteToggle;

    [Header("Debug")]
    public bool logWarnings = true;

    [Header("Persistence")]
    public bool saveToPlayerPrefs = true;
    public string prefsPrefix = "Audio_";

    /// <summary>
    /// Used as silence, both for muting and as the lower clamp in NormalizedToDb.
    /// </summary>
    private const float MIN_DB = -80f;

    /// <summary>
    /// Last audible slider level, restored on unmute; starts at full volume.
    /// </summary>
    private float _lastMaster = 1f;
    private float _lastMusic = 1f;
    private float _lastSfx = 1f;

    /// <summary>
    /// While true, the slider and toggle handlers return at once.
    /// </summary>
    private bool _suppress;

    private void Awake()
    {
        InitSlider(masterSlider);
        InitSlider(musicSlider);
        InitSlider(sfxSlider);

        LoadPrefs();
    }

    private void OnEnable()
    {
        HookEvents();
        ApplyAllToMixer();
        SyncMuteTogglesFromSliders();
    }

    private void OnDisable()
    {
        UnhookEvents();
    }

    private void InitSlider(Slider s)
    {
        if (!s) return;
        s.minValue = 0f;
        s.maxValue = 1f;
        s.wholeNumbers = false;
    }

    private void HookEvents()
    {
        if (masterSlider) masterSlider.onValueChanged.AddListener(OnMasterSlider);
        if (musicSlider) musicSlider.onValueChanged.AddListener(OnMusicSlider);
        if (sfxSlider) sfxSlider.onValueChanged.AddListener(OnSfxSlider);

        if (masterMuteToggle) masterMuteToggle.onValueChanged.AddListener(OnMasterMute);
        if (musicMuteToggle) musicMuteToggle.onValueChanged.AddListener(OnMusicMute);
        if (sfxMuteToggle) sfxMuteToggle.onValueChanged.AddListener(OnSfxMute);
    }

    private void UnhookEvents()
    {
        if (masterSlider) masterSlider.onValueChanged.RemoveListener(OnMasterSlider);
        if (musicSlider) musicSlider.onValueChanged.RemoveListener(OnMusicSlider);
        if (sfxSlider) sfxSlider.onValueChanged.RemoveListener(OnSfxSlider);

        if (masterMuteToggle) masterMuteToggle.onValueChanged.RemoveListener(OnMasterMute);
        if (musicMuteToggle) musicMuteToggle.onValueChanged.RemoveListener(OnMusicMute);
        if (sfxMuteToggle) sfxMuteToggle.onValueChanged.RemoveListener(OnSfxMute);
    }

    // ---------------- Slider events ----------------

    private void OnMasterSlider(float v)
    {
        if (_suppress) return;
        // Only levels above the 0.0001 silence threshold are remembered.
        if (v > 0.0001f) _lastMaster = v;

        SetParam(masterParam, NormalizedToDb(v), "Master");
        Save("Master", v);
        // Dragging to zero turns the mute toggle on; SyncToggle suppresses the toggle's own
        // handler.
        SyncToggle(masterMuteToggle, v);
    }

    private void OnMusicSlider(float v)
    {
        if (_suppress) return;
        if (v > 0.0001f) _lastMusic = v;

        SetParam(musicParam, NormalizedToDb(v), "Music");
        Save("Music", v);
        SyncToggle(musicMuteToggle, v);
    }

    private void OnSfxSlider(float v)
    {
        if (_suppress) return;
        if (v > 0.0001f) _lastSfx = v;

        SetParam(sfxParam, NormalizedToDb(v), "Sfx");
        Save("Sfx", v);
        SyncToggle(sfxMuteToggle, v);
    }

    // ---------------- Toggle events ----------------

    private void OnMasterMute(bool muted)
    {
        if (!masterSlider) return;
        SetMuted(masterSlider, muted, ref _lastMaster, masterParam, "Master", "Master");
    }

    private void OnMusicMute(bool muted)
    {
        if (!musicSlider) return;
        SetMuted(musicSlider, muted, ref _lastMusic, musicParam, "Music", "Music");
    }

    private void OnSfxMute(bool muted)
    {
        if (!sfxSlider) return;
        SetMuted(sfxSlider, muted, ref _lastSfx, sfxParam, "Sfx", "Sfx");
    }

    private void SetMuted(Slider slider, bool muted, ref float lastValue, string param, string label, string saveKey)
    {
        if (_suppress) return;

        // Set before changing slider.value, so the slider handler fired by that change returns
        // early; the mixer and pref writes are done here instead.
        _suppress = true;

        if (muted)
        {
            if (slider.value > 0.0001f) lastValue = slider.value;
            slider.value = 0f;

            SetParam(param, MIN_DB, label);
            Save(saveKey, 0f);
        }
        else
        {
            // Unmuting never restores below 0.05. Example: a remembered 0.02 becomes 0.05, about
            // -26 dB.
            float target = Mathf.Clamp(lastValue, 0.05f, 1f);
            slider.value = target;

            SetParam(param, NormalizedToDb(target), label);
            Save(saveKey, target);
        }

        _suppress = false;
    }

    // ---------------- Mixer ----------------

    private void ApplyAllToMixer()
    {
        if (masterSlider) SetParam(masterParam, NormalizedToDb(masterSlider.value), "Master");
        if (musicSlider) SetParam(musicParam, NormalizedToDb(musicSlider.value), "Music");
        if (sfxSlider) SetParam(sfxParam, NormalizedToDb(sfxSlider.value), "Sfx");
    }

    private void SyncMuteTogglesFromSliders()
    {
        // Setting isOn fires the toggle handlers; suppression keeps them from moving the sliders.
        _suppress = true;

        if (masterMuteToggle && masterSlider) masterMuteToggle.isOn = masterSlider.value <= 0.0001f;
        if (musicMuteToggle && musicSlider) musicMuteToggle.isOn = musicSlider.value <= 0.0001f;
        if (sfxMuteToggle && sfxSlider) sfxMuteToggle.isOn = sfxSlider.value <= 0.0001f;

        _suppress = false;
    }

    private void SyncToggle(Toggle t, float sliderValue)
    {
        if (!t) return;
        _suppress = true;
        t.isOn = sliderValue <= 0.0001f;
        _suppress = false;
    }

    private void SetParam(string param, float db, string label)
    {
        if (mixer == null)
        {
            if (logWarnings) Debug.LogWarning($"[AudioSettings] No mixer assigned ({label}).");
            return;
        }

        // GetFloat is used only to check that the parameter is exposed; a missing one logs a
        // warning and is skipped.
        if (!mixer.GetFloat(param, out _))
        {
            if (logWarnings)
                Debug.LogWarning($"[AudioSettings] Mixer parameter '{param}' not found for {label}. Check 'Expose to script' and the exact name.");
            return;
        }

        mixer.SetFloat(param, db);
    }

    private float NormalizedToDb(float v)
    {
        v = Mathf.Clamp01(v);
        if (v <= 0.0001f) return MIN_DB;
        // Example: 1 gives 0 dB, 0.5 about -6 dB, and 0.0001 gives exactly -80 dB, so the clamp
        // meets the silence threshold.
        return Mathf.Clamp(Mathf.Log10(v) * 20f, MIN_DB, 0f);
    }

    // ---------------- Persistence ----------------

    private void LoadPrefs()
    {
        if (!saveToPlayerPrefs) return;

        // When nothing has been saved, the slider keeps its current value.
        if (masterSlider) masterSlider.value = PlayerPrefs.GetFloat(prefsPrefix + "Master", masterSlider.value);
        if (musicSlider) musicSlider.value = PlayerPrefs.GetFloat(prefsPrefix + "Music", musicSlider.value);
        if (sfxSlider) sfxSlider.value = PlayerPrefs.GetFloat(prefsPrefix + "Sfx", sfxSlider.value);

        // A saved zero leaves the remembered level at full, so unmuting then restores 1.
        if (masterSlider && masterSlider.value > 0.0001f) _lastMaster = masterSlider.value;
        if (musicSlider && musicSlider.value > 0.0001f) _lastMusic = musicSlider.value;
        if (sfxSlider && sfxSlider.value > 0.0001f) _lastSfx = sfxSlider.value;
    }

    private void Save(string key, float value)
    {
        if (!saveToPlayerPrefs) return;
        PlayerPrefs.SetFloat(prefsPrefix + key, value);
        // Writes to disk on every change, including each step of a slider drag.
        PlayerPrefs.Save();
    }

    // ---------------- Optional panel toggle ----------------

    public void TogglePanel()
    {
        // Hiding the panel triggers OnDisable, which removes the listeners; showing it again adds
        // them back and sends the values to the mixer again.
        gameObject.SetActive(!gameObject.activeSelf);
    }
}

/*
 * Starts the main menu through Host and checks its pieces one test at a time: hover cards,
 * tooltip, button styling, the settings animator toggle, audio sliders and mixer, the music
 * playlist, the title marquee and the title's colour phase. Pointer enter, exit and click are
 * simulated through Host, and frames advance time. PlayerPrefs carries settings into the next
 * StartMenu when keepData is set, which is how the persistence checks work. Log callbacks collect
 * the errors or warnings some components emit and are always detached in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Xunit;

// The main menu's UI and audio as examples/Play builds it (J3, J4, J5, J6, J7, J8, J10, J11).
public class MenuTests
{
    /// <summary>
    /// Reads an exposed mixer parameter in decibels and fails the test if the name is not exposed.
    /// </summary>
    static float Db(AudioMixer mixer, string param)
    {
        Assert.True(mixer.GetFloat(param, out float db));
        return db;
    }

    /// <summary>
    /// Each hover card text is owned by the last button that entered it; only that owner's exit
    /// restores "Choose a size".
    /// </summary>
    [Fact]
    public void HoverCards_ShowSizeAndLimitsAndOnlyTheOwnerRestores()
    {
        var menu = Host.StartMenu();
        var m = menu.hoverManager;
        var moves = menu.modeButtons["Start_Core_Drop_Moves"];
        var timed = menu.modeButtons["Start_Core_Drop_Timed"];
        Assert.Equal("Choose a size", m.coreDropMoves.text.text);

        Host.Enter(moves);
        Assert.Equal("7x7x7 Cube · Moves: 60", m.coreDropMoves.text.text);
        // The timed button writes its own card, and exiting the moves button no longer resets its
        // card because ownership has moved.
        Host.Enter(timed);                                                  // a second button takes over
        Assert.Equal("7x7x7 Cube · Time: 05:00", m.coreDropTimed.text.text);
        Host.Exit(moves);                                                   // not the owner any more
        Assert.Equal("7x7x7 Cube · Moves: 60", m.coreDropMoves.text.text);
        Host.Exit(timed);
        Assert.Equal("Choose a size", m.coreDropTimed.text.text);

        // With no preset in the library for this entry, only the cube size is shown.
        Host.Enter(menu.modeButtons["Start_Coreless_Drop_Moves"]);          // no preset in the library: no limit shown
        Assert.Equal("7x7x7 Cube", m.corelessDropMoves.text.text);

        // A card found by its enums: Coreless + Drop, Moves, 5 is the library's "Sprint" with 40 moves.
        var card = new GameObject("SprintCard").AddComponent<DifficultyHoverButton>();
        card.library = menu.library;
        card.mode = DifficultyHoverManager.GameMode.CorelessDrop;
        card.card = DifficultyHoverManager.CardType.Moves;
        card.difficulty = DifficultyHoverManager.Difficulty.D5;
        Host.Enter(card);
        Assert.Equal("5x5x5 Cube · Moves: 40", m.corelessDropMoves.text.text);
        Host.Exit(card);
        Assert.Equal("Choose a size", m.corelessDropMoves.text.text);
    }

    [Fact]
    public void Tooltip_ShowsEscapedTextGrowsShrinksAndIsSuppressed()
    {
        var menu = Host.StartMenu();
        var text = Host.Get<TMP_Text>(menu.tooltip, "tooltipText");
        var background = Host.Get<Image>(menu.tooltip, "tooltipBackground").rectTransform;
        var frame = Host.Get<Image>(menu.tooltip, "tooltipFrame").rectTransform;
        var button = menu.modeButtons["Start_Core_Drop_Moves"];
        var hoverImage = button.GetComponent<TooltipOnHover>().hoverImage.gameObject;
        // The idle text is TMP rich-text markup that the tooltip shows whenever nothing is
        // hovered.
        const string idle = "<size=160%><i>Select Game Mode</i></size>";
        Host.Frame();
        Assert.Equal(idle, text.text);
        Assert.False(hoverImage.activeSelf);

        Host.Enter(button);
        // The description's angle brackets arrive escaped as &lt; and &gt;, so TMP prints them
        // literally instead of reading them as tags.
        Assert.Equal("<size=160%><i>Core · Drop · Moves</i></size>\n\nMoved gems drop away from you. Clear runs of &lt;3+&gt;.", text.text);
        // The background grows to 400 high for a description and returns to 160 for the idle
        // title; its width stays 1024 and the frame is 960 wide.
        Assert.Equal(new Vector2(1024f, 400f), background.sizeDelta);
        Assert.Equal(new Vector2(960f, 400f), frame.sizeDelta);
        Assert.True(hoverImage.activeSelf);
        Host.Exit(button);
        Assert.Equal(idle, text.text);
        Assert.Equal(new Vector2(1024f, 160f), background.sizeDelta);
        Assert.False(hoverImage.activeSelf);

        // While the stats reset confirmation panel is open, hovering changes neither the text nor
        // the hover image.
        menu.statsDisplay.resetConfirmPanel.SetActive(true);
        Host.Enter(button);
        Assert.Equal(idle, text.text);
        Assert.False(hoverImage.activeSelf);

        var errors = new List<string>();
        Application.LogCallback log = (message, stack, type) => { if (type == LogType.Error) errors.Add(message); };
        Application.logMessageReceived += log;
        try
        {
            // After EngineHost.Reset no TooltipController exists, so a lone TooltipOnHover logs
            // exactly one error when hovered.
            EngineHost.Reset();
            var lonely = new GameObject("Lonely").AddComponent<TooltipOnHover>();
            Host.Frame();
            Host.Enter(lonely);
            Assert.Equal(new[] { "TooltipController not found in scene." }, errors);
        }
        finally
        {
            Application.logMessageReceived -= log;
        }
    }

    /// <summary>
    /// Hover swaps the colour and material on the target image and on every extra image and plays
    /// the enter or exit clip; a selected styler ignores hover.
    /// </summary>
    [Fact]
    public void Styler_HoverExitAndSelectionColourImageAndExtras()
    {
        var menu = Host.StartMenu();
        var first = menu.modeButtons["Start_Core_Drop_Casual"].GetComponent<ButtonHoverStyler>();
        var second = menu.modeButtons["Start_Core_Global_Casual"].GetComponent<ButtonHoverStyler>();
        var image = first.targetImage;
        var extra = first.extraImages[0];
        Assert.Equal(Color.white, image.color);
        Assert.Same(first.normalMaterial, image.material);

        Host.Enter(first);
        Assert.Equal(first.hoverColor, image.color);
        Assert.Same(first.hoverMaterial, image.material);
        Assert.Equal(first.hoverColor, extra.color);
        Assert.Same(first.hoverMaterial, extra.material);
        Assert.Same(first.hoverEnterClip, menu.uiSource.played.Last());
        Host.Exit(first);
        Assert.Equal(Color.white, image.color);
        Assert.Same(first.normalMaterial, image.material);
        Assert.Same(first.normalMaterial, extra.material);
        Assert.Same(first.hoverExitClip, menu.uiSource.played.Last());

        // A click with null event data still selects the styler.
        first.OnPointerClick(null);
        Assert.Equal(first.selectedColor, image.color);
        Assert.Same(first.selectedMaterial, image.material);
        Assert.Equal(first.selectedColor, extra.color);
        Host.Enter(first);                                                    // a selected one keeps its selection look
        Assert.Equal(first.selectedColor, image.color);

        // Selecting a second styler deselects the first and returns it to white and its normal
        // material, so only one stays selected.
        second.OnPointerClick(null);
        Assert.True(second.selected);
        Assert.False(first.selected);
        Assert.Equal(Color.white, image.color);
        Assert.Same(first.normalMaterial, image.material);
        Assert.Equal(second.selectedColor, second.targetImage.color);
    }

    [Fact]
    public void AnimToggler_SetsAndTogglesTheBool()
    {
        // The settings button flips the animator bool "Open" on each click, while SetBoolOn and
        // SetBoolOff set it outright.
        var menu = Host.StartMenu();
        var animator = menu.settingsToggler.animator;
        Host.Click(menu.settingsButton);
        Assert.True(animator.GetBool("Open"));
        Host.Click(menu.settingsButton);
        Assert.False(animator.GetBool("Open"));
        menu.settingsToggler.SetBoolOn("Open");
        Assert.True(animator.GetBool("Open"));
        menu.settingsToggler.SetBoolOff("Open");
        Assert.False(animator.GetBool("Open"));
    }

    [Fact]
    public void AudioSettings_DecibelsMuteMemoryPersistenceAndWarnings()
    {
        var menu = Host.StartMenu();
        var a = menu.audioSettings;
        Assert.Equal(0f, Db(menu.mixer, "Music"));

        // Slider values are linear gain turned into decibels by 20 * log10, so 0.5 gives -6.0206
        // dB; the raw value is saved under Audio_Music.
        a.musicSlider.value = 0.5f;
        Assert.Equal(-6.0206f, Db(menu.mixer, "Music"), 3);
        Assert.Equal(0.5f, PlayerPrefs.GetFloat("Audio_Music", -1f));
        // Zero would be negative infinity in decibels, so it is floored at -80 dB, and reaching
        // zero turns the mute toggle on.
        a.musicSlider.value = 0f;
        Assert.Equal(-80f, Db(menu.mixer, "Music"));
        Assert.True(a.musicMuteToggle.isOn);                                  // toggles follow the sliders

        a.musicSlider.value = 0.3f;
        Assert.False(a.musicMuteToggle.isOn);
        // Muting drops the slider to 0 and remembers its level; unmuting restores 0.3 and the
        // matching decibels.
        a.musicMuteToggle.isOn = true;
        Assert.Equal(0f, a.musicSlider.value);
        Assert.Equal(-80f, Db(menu.mixer, "Music"));
        a.musicMuteToggle.isOn = false;
        Assert.Equal(0.3f, a.musicSlider.value);
        Assert.Equal(20f * Mathf.Log10(0.3f), Db(menu.mixer, "Music"), 3);

        // A remembered level of 0.01 comes back as 0.05 on unmute, the lowest restored level.
        a.sfxSlider.value = 0.01f;
        a.sfxMuteToggle.isOn = true;
        a.sfxMuteToggle.isOn = false;
        Assert.Equal(0.05f, a.sfxSlider.value);                               // unmute restores at least 0.05

        menu = Host.StartMenu(keepData: true);                                 // the next start loads the levels
        a = menu.audioSettings;
        Assert.Equal(0.3f, a.musicSlider.value);
        Assert.Equal(0.05f, a.sfxSlider.value);
        Assert.Equal(1f, a.masterSlider.value);
        Assert.Equal(20f * Mathf.Log10(0.05f), Db(menu.mixer, "Sfx"), 3);

        var warnings = new List<string>();
        Application.LogCallback log = (message, stack, type) => { if (type == LogType.Warning) warnings.Add(message); };
        Application.logMessageReceived += log;
        try
        {
            // A mixer with no exposed Master parameter and a missing mixer each log a different
            // warning; exactly two are expected.
            a.mixer = new AudioMixer();
            a.masterSlider.value = 0.7f;
            a.mixer = null;
            a.masterSlider.value = 0.6f;
        }
        finally
        {
            Application.logMessageReceived -= log;
        }
        Assert.Equal(2, warnings.Count);
        Assert.Contains("Mixer parameter 'Master' not found for Master", warnings[0]);
        Assert.Equal("[AudioSettings] No mixer assigned (Master).", warnings[1]);

        a.mixer = menu.mixer;
        // While the panel is hidden the sliders are unhooked, so setting music to 1 leaves the
        // mixer at the 0.3 level; showing it again applies 1, which is 0 dB.
        a.TogglePanel();
        Assert.False(a.gameObject.activeSelf);
        a.musicSlider.value = 1f;                                             // a hidden panel is unhooked
        Assert.Equal(20f * Mathf.Log10(0.3f), Db(menu.mixer, "Music"), 3);
        a.TogglePanel();
        Assert.Equal(0f, Db(menu.mixer, "Music"));
    }

    [Fact]
    public void Playlist_PlaysOnSkipsDisabledWrapsOrStopsAndRemembersToggles()
    {
        var menu = Host.StartMenu();
        var p = menu.playlist;
        var t = p.tracks;
        // One frame starts the first track; title, artist and mm:ss duration come from the track
        // data.
        Host.Frame();
        Assert.Same(t[0].clip, p.musicSource.clip);
        Assert.True(p.musicSource.isPlaying);
        Assert.Equal(("Core Drift", "Ana Lys", "00:03"), (p.trackTitleText.text, p.artistText.text, p.durationText.text));
        // At 1.5 s the elapsed text truncates to 00:01 and the progress slider runs from 0 to the
        // 3 s clip length.
        Host.Frames(1.5f);
        Assert.Equal("00:01", p.currentTimeText.text);
        Assert.Equal(3f, p.progressSlider.maxValue);
        Assert.InRange(p.progressSlider.value, 1.4f, 1.7f);

        // Enabled flags are saved as one character per track, 1 for on, so turning off the third
        // track gives "1101".
        t[2].toggle.isOn = false;
        Assert.Equal("1101", PlayerPrefs.GetString("MusicPlaylist_Enabled", ""));
        Assert.Equal(p.labelDisabledColor, p.trackLabels[2].color);
        // Playback moves to the next enabled track when a clip ends, skipping disabled ones.
        Assert.True(Host.RunUntil(() => p.musicSource.clip == t[1].clip, 3f));
        Assert.Equal("Facets", p.trackTitleText.text);
        Assert.True(Host.RunUntil(() => p.musicSource.clip == t[3].clip, 3f)); // track 2 is skipped

        // Disabling the playing track jumps straight to the next enabled one, wrapping from the
        // last to the first.
        t[3].toggle.isOn = false;                                              // the playing track: on to the next, wrapping
        Assert.Same(t[0].clip, p.musicSource.clip);
        Assert.Equal("1100", PlayerPrefs.GetString("MusicPlaylist_Enabled", ""));

        // With looping off, after track 1 ends no later enabled track remains, so playback stops
        // and does not restart.
        p.loopPlaylist = false;
        Assert.True(Host.RunUntil(() => p.musicSource.clip == t[1].clip, 4f));
        Assert.True(Host.RunUntil(() => !p.musicSource.isPlaying, 3f));         // the end of the list: it stops
        Host.Frames(1f);
        Assert.False(p.musicSource.isPlaying);

        // Previews play on a separate source yet still update the title text.
        p.PreviewTrack(2);
        Assert.Same(t[2].clip, p.previewSource.clip);
        Assert.True(p.previewSource.isPlaying);
        Assert.Equal("Gravity Well", p.trackTitleText.text);

        menu = Host.StartMenu(keepData: true);
        p = menu.playlist;
        // The saved "1100" string restores the toggles and label colours on the next start.
        Assert.Equal(new[] { true, true, false, false }, p.tracks.Select(x => x.toggle.isOn));
        Assert.Equal("Core Drift", p.trackLabels[0].text);
        Assert.Equal(p.labelEnabledColor, p.trackLabels[0].color);
        Assert.Equal(p.labelDisabledColor, p.trackLabels[3].color);
    }

    [Fact]
    public void Marquee_ScrollsALongTitleWrapsAndParksOneThatFits()
    {
        var menu = Host.StartMenu();
        // Autoplay is off, so no title is loaded and the marquee stays parked at 0.
        menu.playlist.autoplayOnStart = false;
        Host.Frame();
        var rt = menu.marquee.GetComponent<RectTransform>();
        Assert.Equal(0f, rt.anchoredPosition.x);                               // nothing to scroll: parked in view

        menu.playlist.PreviewTrack(3);                                         // 564 units wide in a 300 wide mask
        Host.Frames(1f);
        // A title wider than its mask starts at the mask's right edge (300) and moves left at
        // about 40 units a second, so after 1 s x is near 260.
        Assert.InRange(rt.anchoredPosition.x, 300f - 40f * 1.1f, 300f - 40f * 0.95f);
        Host.Frames(23f);                                                      // past the loop of 564 + 40 + 20 + 300
        // Distance scrolled in the current pass; a value under 100 shows the marquee wrapped back
        // to its starting edge.
        float offset = 300f - rt.anchoredPosition.x;
        Assert.InRange(offset, 0f, 100f);

        menu.playlist.PreviewTrack(1);                                         // "Facets" fits
        Host.Frames(1f);
        Assert.Equal(0f, rt.anchoredPosition.x);

        menu.playlist.PreviewTrack(3);
        Host.Frames(0.5f);
        // Widening the mask to 400 restarts the scroll from the new right edge.
        rt.parent.GetComponent<RectTransform>().sizeDelta = new Vector2(400f, 40f);
        Host.Frame();
        Assert.InRange(rt.anchoredPosition.x, 398f, 400f);                     // a resized mask starts over
    }

    [Fact]
    public void ColourPhase_TurnsTheComplementOfTheBackgroundWithTimeOnItsOwnMaterial()
    {
        // The underlay starts as black at half alpha before any frame changes it.
        var menu = Host.StartMenu();
        var text = menu.titlePhase.GetComponent<TMP_Text>();
        var underlay = Shader.PropertyToID("_UnderlayColor");
        Assert.Equal(new Color(0f, 0f, 0f, 0.5f), text.fontMaterial.GetColor(underlay));

        // The hue and saturation of this colour are the reference the text colour is compared
        // against.
        Color.RGBToHSV(new Color(0.9f, 0.1f, 0.4f), out float bgHue, out float bgSat, out _);
        // Also checks that saturation matches the background and brightness is 0.9, then returns
        // the circular hue distance from background hue + offset + 0.1 per second, so 0.98 against
        // 0.02 counts as 0.04.
        float HueError(float offset)
        {
            Color.RGBToHSV(text.color, out float h, out float s, out float v);
            Assert.Equal(bgSat, s, 1);
            Assert.Equal(0.9f, v, 1);
            float expected = Mathf.Repeat(bgHue + offset + 0.1f * Time.time, 1f);
            float d = Mathf.Abs(h - expected);
            return Mathf.Min(d, 1f - d);
        }

        Host.Frames(2f);
        // An offset of 0.5 is the complementary hue; checking again 2 s later shows the target
        // keeps turning with time.
        Assert.True(HueError(0.5f) < 0.03f);
        Host.Frames(2f);                                                         // the target turns with time
        Assert.True(HueError(0.5f) < 0.03f);
        Assert.True(HueError(0.3f) > 0.15f);

        Color glow = text.fontMaterial.GetColor(Shader.PropertyToID("_GlowColor"));
        Color under = text.fontMaterial.GetColor(underlay);
        Assert.Equal(0.5f, under.a, 2);
        // The underlay follows the text colour at 0.6 brightness while the glow copies it.
        Assert.Equal(text.color.g * 0.6f, under.g, 1);
        Assert.Equal(text.color.g, glow.g, 1);
        Assert.Equal("Title SDF", text.fontMaterial.name);

        // Both multipliers of 0.5 scale the starting alphas: the underlay goes from 0.5 to 0.25
        // and the glow ends at 0.4.
        Host.Set(menu.titlePhase, "underlayAlphaMultiplier", 0.5f);             // the multipliers scale the starting alphas once
        Host.Set(menu.titlePhase, "glowAlphaMultiplier", 0.5f);
        Host.Frames(2f);
        Assert.Equal(0.25f, text.fontMaterial.GetColor(underlay).a, 2);
        Assert.Equal(0.4f, text.fontMaterial.GetColor(Shader.PropertyToID("_GlowColor")).a, 2);

        // Contrasting mode uses a quarter-turn offset of 0.25 instead of the complement.
        Host.Set(menu.titlePhase, "hueMode", TMPVertexColorPhase.TextHueMode.Contrasting);
        Host.Frames(2f);
        Assert.True(HueError(0.25f) < 0.03f);
    }
}

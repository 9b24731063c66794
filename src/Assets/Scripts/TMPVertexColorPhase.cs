/*
 * Colours a TextMeshPro text with a hue derived from a fixed background colour that keeps rotating
 * over time, and drives the font material's underlay and glow colours from the same hue. Awake
 * gives the text its own copy of the font material, so the per-frame changes don't reach other
 * texts sharing that asset, and OnDestroy frees the copy. Each Update computes a target with
 * ComplementHSVPhased and eases the vertex colour, and the underlay and glow where the shader has
 * them, toward it at a rate independent of frame rate.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(TMP_Text))]
public class TMPVertexColorPhase : MonoBehaviour
{
    [Header("Background Reference")]
    [SerializeField] private Color backgroundColor = new Color(0.90f, 0.10f, 0.40f);

    [Header("Text Color Settings")]
    [SerializeField] private float lerpSpeed = 10f;
    [SerializeField] private float saturationBoost = 1f;
    /// <summary>
    /// Target brightness is clamped into minValue..maxValue; saturationBoost multiplies saturation
    /// before it is clamped to 0..1.
    /// </summary>
    [SerializeField] private float minValue = 0.75f;
    [SerializeField] private float maxValue = 1f;

    [Header("Phase Settings")]
    [SerializeField] private float phaseSpeed = 0.1f;
    [SerializeField] private bool phaseClockwise = true;

    [Header("Underlay / Glow")]
    [SerializeField] private bool phaseUnderlay = true;
    [SerializeField] private bool phaseGlow = true;
    [SerializeField] private float underlayRgbMultiplier = 0.6f;
    [SerializeField] private float glowRgbMultiplier = 1.0f;
    [SerializeField] private float underlayAlphaMultiplier = 1.0f;
    [SerializeField] private float glowAlphaMultiplier = 1.0f;

    /// <summary>
    /// Turns on the shader's underlay and glow keywords every frame, for materials that have them
    /// off.
    /// </summary>
    [SerializeField] private bool forceEnableKeywords = false;

    [Header("Hue Mode")]
    [SerializeField] private TextHueMode hueMode = TextHueMode.Complementary;
    [SerializeField] private float contrastHueOffset = 0.25f;

    public enum TextHueMode { Complementary, Contrasting }

    private TMP_Text tmp;
    private Material runtimeFontMat;
    /// <summary>
    /// These stay 0 when the material lacks the property, in which case the matching Update branch
    /// is skipped.
    /// </summary>
    private float underlayBaseAlpha;
    private float glowBaseAlpha;

    /// <summary>
    /// Cached shader property IDs avoid a string lookup each frame.
    /// </summary>
    private static readonly int UnderlayColor_ID = Shader.PropertyToID("_UnderlayColor");
    private static readonly int GlowColor_ID = Shader.PropertyToID("_GlowColor");

    private void Awake()
    {
        tmp = GetComponent<TMP_Text>();

        runtimeFontMat = new Material(tmp.fontSharedMaterial);
        tmp.fontMaterial = runtimeFontMat;

        // The alpha multipliers scale these starting alphas (so they don't compound each frame)
        if (runtimeFontMat.HasProperty(UnderlayColor_ID)) underlayBaseAlpha = runtimeFontMat.GetColor(UnderlayColor_ID).a;
        if (runtimeFontMat.HasProperty(GlowColor_ID)) glowBaseAlpha = runtimeFontMat.GetColor(GlowColor_ID).a;
    }

    private void OnDestroy()
    {
        if (runtimeFontMat != null)
        {
            Destroy(runtimeFontMat);
        }
    }

    private void Update()
    {
        if (runtimeFontMat == null || tmp == null) return;

        Color textTarget = ComplementHSVPhased(
            backgroundColor,
            saturationBoost, minValue, maxValue,
            phaseSpeed, phaseClockwise,
            hueMode, contrastHueOffset
        );

        // Exponential smoothing whose per-frame fraction scales with frame time; with lerpSpeed 10
        // at 60 fps, t is about 1 - e^(-0.167), roughly 0.15 per frame.
        float t = 1f - Mathf.Exp(-lerpSpeed * Time.deltaTime);
        tmp.color = Color.Lerp(tmp.color, textTarget, t);

        if (forceEnableKeywords)
        {
            if (phaseUnderlay) runtimeFontMat.EnableKeyword("UNDERLAY_ON");
            if (phaseGlow) runtimeFontMat.EnableKeyword("GLOW_ON");
        }

        if (phaseUnderlay && runtimeFontMat.HasProperty(UnderlayColor_ID))
        {
            Color cur = runtimeFontMat.GetColor(UnderlayColor_ID);
            // Underlay takes the target RGB scaled by its multiplier (0.6 darkens it), with alpha
            // from the stored base.
            Color phased = ScaleColor(textTarget, underlayRgbMultiplier, underlayBaseAlpha * underlayAlphaMultiplier);
            runtimeFontMat.SetColor(UnderlayColor_ID, Color.Lerp(cur, phased, t));
        }

        if (phaseGlow && runtimeFontMat.HasProperty(GlowColor_ID))
        {
            Color cur = runtimeFontMat.GetColor(GlowColor_ID);
            Color phased = ScaleColor(textTarget, glowRgbMultiplier, glowBaseAlpha * glowAlphaMultiplier);
            runtimeFontMat.SetColor(GlowColor_ID, Color.Lerp(cur, phased, t));
        }
    }

    /// <summary>
    /// Multiplies RGB and clamps every channel into 0..1, so multipliers above 1 top out at full
    /// intensity.
    /// </summary>
    private static Color ScaleColor(Color c, float rgbMul, float alpha)
    {
        return new Color(
            Mathf.Clamp01(c.r * rgbMul),
            Mathf.Clamp01(c.g * rgbMul),
            Mathf.Clamp01(c.b * rgbMul),
            Mathf.Clamp01(alpha)
        );
    }

    /// <summary>
    /// Same as ComplementHSVPhased in Complementary mode with no time phase: opposite hue, boosted
    /// saturation, clamped value, opaque.
    /// </summary>
    private static Color ComplementHSV(Color c, float satBoost, float minV, float maxV)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        h = Mathf.Repeat(h + 0.5f, 1f);
        s = Mathf.Clamp01(s * satBoost);
        v = Mathf.Clamp(v, minV, maxV);
        Color res = Color.HSVToRGB(h, s, v);
        res.a = 1f;
        return res;
    }

    private static Color ComplementHSVPhased(
        Color c, float satBoost, float minV, float maxV,
        float speed, bool clockwise,
        TextHueMode mode, float contrastOffset)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);

        // Complementary flips the hue halfway round; Contrasting shifts it by contrastHueOffset, a
        // quarter turn by default. For the default background (0.90, 0.10, 0.40) the hue is about
        // 0.9375, so complementary gives about 0.4375.
        float baseOffset = (mode == TextHueMode.Complementary) ? 0.5f : contrastOffset;
        h = Mathf.Repeat(h + baseOffset, 1f);

        s = Mathf.Clamp01(s * satBoost);
        v = Mathf.Clamp(v, minV, maxV);

        // Time.time makes the phase absolute, so instances with the same settings share the same
        // target hue; counterclockwise subtracts, and Mathf.Repeat wraps negatives back into 0..1.
        float phase = Time.time * speed * (clockwise ? 1f : -1f);
        float hFinal = Mathf.Repeat(h + phase, 1f);

        Color res = Color.HSVToRGB(hFinal, s, v);
        res.a = 1f;
        return res;
    }
}

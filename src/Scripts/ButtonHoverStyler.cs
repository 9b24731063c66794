/*
 * Tints an Image, and optionally extra Images, and swaps its materials as the pointer enters,
 * exits and clicks, with a persistent selected state. Awake caches the original colors and
 * materials. These act as fallbacks wherever a configured color equals default(Color) or a
 * material is unset. Pointer handling and ApplySelection do nothing unless Awake found a target
 * Image. Enter shows the hover look, or the selection look when selected; exit restores the normal
 * look and then reapplies selection. Clicking a selectable styler deselects the listed others
 * through SetSelected before selecting itself, which gives radio-button behaviour across a group.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ButtonHoverStyler : MonoBehaviour,
    IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [Header("Target")]
    public Image targetImage;

    [Header("Colors")]
    public Color normalColor   = Color.white;
    public Color hoverColor    = Color.white;
    public Color selectedColor = Color.white;

    [Header("Materials (optional)")]
    public Material normalMaterial;
    public Material hoverMaterial;

    [Header("Audio (optional)")]
    public AudioSource audioSource;
    public AudioClip hoverEnterClip;
    public AudioClip hoverExitClip;

    [Header("Selection (optional)")]
    public bool      isSelectable;
    /// <summary>
    /// This flag only changes the styling when isSelectable is also true.
    /// </summary>
    public bool      selected;
    public Material  selectedMaterial;

    [Tooltip("Other stylers to deselect when this one is selected.")]
    public ButtonHoverStyler[] deselectOthers;

    [Tooltip("Optional extra Images to style together with the main target.")]
    public Image[] extraImages;

    /// <summary>
    /// This flag also gates the restore of extras on exit, but ApplySelection always styles the
    /// extras.
    /// </summary>
    [Tooltip("If false, extraImages are only styled on selection (not on hover).")]
    public bool styleExtrasOnHover = true;

    /// <summary>
    /// Captured once in Awake; later changes to the Image are not re-cached, so exit restores the
    /// values from startup.
    /// </summary>
    Color   _cachedColor;
    Material _cachedMaterial;

    Color[]   _extraCachedColors;
    Material[] _extraCachedMaterials;

    /// <summary>
    /// Set only when Awake found a target Image; every pointer handler and ApplySelection check it
    /// before touching styles.
    /// </summary>
    bool _initialized;

    void Awake()
    {
        // Falls back to an Image on the same GameObject when none is assigned.
        if (targetImage == null)
            targetImage = GetComponent<Image>();

        if (targetImage != null)
        {
            _cachedColor    = targetImage.color;
            // The original values are cached before normalMaterial or normalColor overwrites them,
            // so they can be restored later.
            _cachedMaterial = targetImage.material;

            _initialized = true;

            if (normalMaterial != null)
                targetImage.material = normalMaterial;
            else
                targetImage.material = _cachedMaterial;

            targetImage.color = (normalColor != default) ? normalColor : _cachedColor;
        }

        // These arrays run parallel to extraImages, and null entries leave their slot at default.
        // If extraImages is null or empty, the arrays stay null and the later loops read each
        // extra's current color instead.
        if (extraImages != null && extraImages.Length > 0)
        {
            _extraCachedColors   = new Color[extraImages.Length];
            _extraCachedMaterials = new Material[extraImages.Length];

            for (int i = 0; i < extraImages.Length; i++)
            {
                if (extraImages[i] == null) continue;
                _extraCachedColors[i]    = extraImages[i].color;
                _extraCachedMaterials[i] = extraImages[i].material;
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!_initialized || targetImage == null) return;

        // A selected button keeps its selection look while hovered rather than taking the hover
        // color.
        if (isSelectable && selected)
        {
            ApplySelection();
        }
        else
        {
            targetImage.color = (hoverColor != default) ? hoverColor : _cachedColor;
            if (hoverMaterial != null)
                targetImage.material = hoverMaterial;

            if (styleExtrasOnHover && extraImages != null)
            {
                for (int i = 0; i < extraImages.Length; i++)
                {
                    if (extraImages[i] == null) continue;
                    // The current color is used when no cached slot exists for this index, for
                    // example if extraImages grew after Awake.
                    Color ec = (_extraCachedColors != null && i < _extraCachedColors.Length) ? _extraCachedColors[i] : extraImages[i].color;
                    extraImages[i].color = (hoverColor != default) ? hoverColor : ec;
                    if (hoverMaterial != null) extraImages[i].material = hoverMaterial;
                }
            }
        }

        // The enter sound plays whether or not the button is selected.
        if (audioSource != null && hoverEnterClip != null)
            audioSource.PlayOneShot(hoverEnterClip);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (!_initialized || targetImage == null) return;

        // The normal look is restored first, even for a selected button; ApplySelection at the end
        // then reinstates the selection look.
        targetImage.color = (normalColor != default) ? normalColor : _cachedColor;
        if (normalMaterial != null)
            targetImage.material = normalMaterial;
        else
            targetImage.material = _cachedMaterial;

        if (styleExtrasOnHover && extraImages != null)
        {
            for (int i = 0; i < extraImages.Length; i++)
            {
                if (extraImages[i] == null) continue;
                Color ec = (_extraCachedColors != null && i < _extraCachedColors.Length) ? _extraCachedColors[i] : extraImages[i].color;
                Material em = (_extraCachedMaterials != null && i < _extraCachedMaterials.Length) ? _extraCachedMaterials[i] : extraImages[i].material;
                extraImages[i].color = (normalColor != default) ? normalColor : ec;
                if (normalMaterial != null) extraImages[i].material = normalMaterial;
                else extraImages[i].material = em;
            }
        }

        if (audioSource != null && hoverExitClip != null)
            audioSource.PlayOneShot(hoverExitClip);

        // For a selected button this puts the selection look back after the normal restore. For an
        // unselected one it repeats the normal styling and also resets extras when
        // styleExtrasOnHover is false.
        ApplySelection();
    }

    public void SetSelected(bool value)
    {
        selected = value;
        ApplySelection();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Non-selectable stylers ignore clicks, and clicking an already-selected styler just keeps
        // it selected.
        if (!isSelectable) return;

        if (deselectOthers != null)
        {
            for (int i = 0; i < deselectOthers.Length; i++)
            {
                var other = deselectOthers[i];
                // Skipping itself means listing this styler in its own array does not immediately
                // deselect it.
                if (other != null && other != this)
                    other.SetSelected(false);
            }
        }

        SetSelected(true);
    }

    void ApplySelection()
    {
        if (!_initialized || targetImage == null) return;

        if (isSelectable && selected)
        {
            if (selectedMaterial != null) targetImage.material = selectedMaterial;
            // An unset selectedColor falls back to the cached color; if that is also
            // default(Color), it uses white so the image does not turn invisible.
            targetImage.color = (selectedColor != default) ? selectedColor : _cachedColor != default ? _cachedColor : Color.white;

            if (extraImages != null)
            {
                for (int i = 0; i < extraImages.Length; i++)
                {
                    if (extraImages[i] == null) continue;
                    // Unlike the target, extras keep their current color when selectedColor is
                    // unset, rather than their cached color.
                    extraImages[i].color = (selectedColor != default) ? selectedColor : extraImages[i].color;
                    if (selectedMaterial != null) extraImages[i].material = selectedMaterial;
                }
            }
        }
        else
        {
            targetImage.color = (normalColor != default) ? normalColor : _cachedColor;
            if (normalMaterial != null) targetImage.material = normalMaterial;
            else targetImage.material = _cachedMaterial;

            if (extraImages != null)
            {
                for (int i = 0; i < extraImages.Length; i++)
                {
                    if (extraImages[i] == null) continue;
                    Color ec = (_extraCachedColors != null && i < _extraCachedColors.Length) ? _extraCachedColors[i] : extraImages[i].color;
                    Material em = (_extraCachedMaterials != null && i < _extraCachedMaterials.Length) ? _extraCachedMaterials[i] : extraImages[i].material;
                    extraImages[i].color = (normalColor != default) ? normalColor : ec;
                    if (normalMaterial != null) extraImages[i].material = normalMaterial;
                    else extraImages[i].material = em;
                }
            }
        }
    }
}

using UnityEngine;
using TMPro;

[RequireComponent(typeof(RectTransform))]
[RequireComponent(typeof(TMP_Text))]
public class TMPMarquee : MonoBehaviour
{
    [Header("Scroll Settings")]
    [Tooltip("Units per second to scroll left (UI units).")]
    public float speed = 40f;        // Units/sec to scroll left.
    [Tooltip("Gap between loops.")]
    public float padding = 40f;      // Gap between loops.
    [Tooltip("Extra gap before looping (use to smooth long titles).")]
    public float loopPadding = 20f;  // Extra gap before looping (useful for long titles).

    RectTransform _rt;
    TMP_Text _tmp;
    RectTransform _parent;
    string _lastText = "";
    float _contentWidth;
    float _viewWidth;
    float _offset;

    Vector2 _lastParentSize;
    Vector2 _lastSelfSize;

    void Awake()
    {
        _rt = GetComponent<RectTransform>();
        _tmp = GetComponent<TMP_Text>();
        // The parent must be a RectTransform. Without one, Recalculate and LateUpdate do nothing.
        _parent = transform.parent as RectTransform; // The mask/viewport.
    }

    void OnEnable()
    {
        Recalculate();
        ResetPosition();
    }

    void OnRectTransformDimensionsChange()
    {
        Recalculate();
    }

    void LateUpdate()
    {
        if (_parent == null || _tmp == null) return;

        // If text changed OR mask resized, recalc.
        if (_tmp.text != _lastText || _parent.rect.size != _lastParentSize || _rt.rect.size != _lastSelfSize)
        {
            Recalculate();
            ResetPosition();
        }

        if (!NeedsScroll()) return;

        // Loop length = content width + gap + extra loopPadding + one view width (so it truly re-enters).
        float loopLength = _contentWidth + padding + loopPadding + _viewWidth;

        // Advance, and wrap seamlessly by subtracting loopLength instead of hard-resetting to 0.
        _offset += speed * Time.deltaTime;
        // Keeping the remainder avoids a jump when one frame overshoots the loop end.
        if (_offset > loopLength)
            _offset -= loopLength;

        Vector2 pos = _rt.anchoredPosition;
        pos.x = _viewWidth - _offset;
        _rt.anchoredPosition = pos;
    }

    void Recalculate()
    {
        if (_tmp == null || _parent == null) return;

        // Force layout so preferredWidth is current for the current text & font.
        _tmp.ForceMeshUpdate();

        _contentWidth = _tmp.preferredWidth;  // Unconstrained width of the text line.
        _viewWidth = _parent.rect.width;  // Visible width of the "mask"/container.

        _lastText = _tmp.text;
        _lastParentSize = _parent.rect.size;
        _lastSelfSize = _rt.rect.size;
    }

    bool NeedsScroll()
    {
        // Only drift when text is wider than view; else keep it parked.
        return _contentWidth > _viewWidth + 1f;
    }

    void ResetPosition()
    {
        _offset = 0f;
        Vector2 pos = _rt.anchoredPosition;
        pos.x = NeedsScroll() ? _viewWidth : 0f; // scrolling text enters from the right; text that fits parks in view
        _rt.anchoredPosition = pos;
    }
}

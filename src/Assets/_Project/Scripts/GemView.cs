/*
 * Controls the look of one gem: its cell, its type, and a material picked from an array indexed by
 * type. Renderer and collider toggles show empty, hidden and selected states. _baseScale is
 * captured in Init and is the scale that SetType, SetSelected and Pulse return to; until it is
 * set, SetSelected does nothing. PlayClear and Pulse are coroutines the caller must start, and
 * PlayClear destroys the object when it finishes.
 */
using System;
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class GemView : MonoBehaviour
{
    [SerializeField] private Renderer _renderer;
    [SerializeField] private Collider _collider;

    public Vector3Int Cell { get; private set; }
    public GemType Type { get; private set; }

    private Vector3 _baseScale;
    bool _initialized;
    /// <summary>
    /// Unity calls this when the component is added or reset in the editor, which fills the two
    /// serialized references.
    /// </summary>
    void Reset()
    {
        _renderer = GetComponentInChildren<Renderer>();
        _collider = GetComponent<Collider>();
    }

    public void Init(Vector3Int cell, GemType type, Material[] materials)
    {
        Cell = cell;
        SetType(type, materials);
        _baseScale = transform.localScale;
        _initialized = true;
    }

    public void SetCell(Vector3Int cell)
    {
        Cell = cell;
    }

    public void SetType(GemType type, Material[] materials)
    {
        Type = type;

        if (_renderer != null && materials != null)
        {
            // The enum value is used as the array index, so a type with value 2 uses materials[2].
            // A missing or null slot keeps the old material, but Type still changes.
            int idx = (int)type;
            if (idx >= 0 && idx < materials.Length && materials[idx] != null)
            {
                _renderer.sharedMaterial = materials[idx];
            }
        }

        // Setting a type always makes the gem visible and clickable again, undoing SetEmpty(true)
        // and SetExposed(false). Once initialized, it also drops any selection enlargement.
        if (_renderer != null) _renderer.enabled = true;
        if (_collider != null) _collider.enabled = true;

        if (_initialized) transform.localScale = _baseScale;
    }

    public void SetEmpty(bool empty)
    {
        if (_renderer != null) _renderer.enabled = !empty;
        if (_collider != null) _collider.enabled = !empty;
    }

    public void SetExposed(bool exposed)
    {
        // The collider is only gated while the renderer is on, so exposing an empty gem never
        // makes it clickable.
        if (_collider != null && _renderer != null && _renderer.enabled)
            _collider.enabled = exposed;
    }

    public void SetSelected(bool selected)
    {
        if (!_initialized) return;
        // Scaling works from _baseScale, not the current scale, so repeated calls don't compound.
        // For example, base 1 gives 1.1 when selected.
        transform.localScale = selected ? _baseScale * 1.1f : _baseScale;
    }

    /// <summary>
    /// Simple shrink-out clearing animation; destroys the gem when done.
    /// </summary>
    public IEnumerator PlayClear(float duration)
    {
        if (_renderer == null)
        {
            // Without a renderer there is nothing visible to shrink, so the gem is removed at
            // once.
            Destroy(gameObject);
            yield break;
        }

        var start = transform.localScale;
        float t = 0f;
        // The shrink starts from the scale at call time, so a selected gem shrinks from 1.1 times
        // its base. A duration of zero or less skips the loop and destroys immediately.
        while (t < duration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / duration);
            transform.localScale = Vector3.Lerp(start, Vector3.zero, k);
            yield return null;
        }

        Destroy(gameObject);
    }

    public IEnumerator Pulse(float duration = 0.9f, float scaleMultiplier = 1.25f)
    {
        // A gem that was never initialized adopts its current scale as base, which also enables
        // SetSelected afterwards.
        if (!_initialized)
        {
            _baseScale = transform.localScale;
            _initialized = true;
        }

        Vector3 start = transform.localScale;
        // The target is relative to base, not to start. A pulse begun while selected goes from 1.1
        // to 1.25 times base and ends at base, which drops the selection look.
        Vector3 target = _baseScale * scaleMultiplier;

        // Each leg takes half the duration, with a floor of 0.01 seconds so t / half never divides
        // by zero. The default 0.9 gives 0.45 up and 0.45 down.
        float half = Mathf.Max(0.01f, duration * 0.5f);
        float t = 0f;

        // Scale up
        while (t < half)
        {
            // Defensive: object may get destroyed / disabled mid-routine
            if (this == null || transform == null) yield break;

            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / half);
            transform.localScale = Vector3.Lerp(start, target, k);
            yield return null;
        }

        // Scale back down
        t = 0f;
        while (t < half)
        {
            if (this == null || transform == null) yield break;

            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / half);
            transform.localScale = Vector3.Lerp(target, _baseScale, k);
            yield return null;
        }

        // Only lock in _baseScale if object is still alive and has reasonable scale
        if (this != null && transform != null)
        {
            // The down leg ends at k = 1, which is already base. This only cleans up float residue
            // and leaves the scale alone if something else changed it in the meantime.
            if ((transform.localScale - _baseScale).sqrMagnitude < 0.0001f)
            {
                transform.localScale = _baseScale;
            }
        }
    }
}

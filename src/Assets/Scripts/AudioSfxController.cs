using UnityEngine;

public class AudioSfxController : MonoBehaviour
{
    [Header("Sources")]
    [Tooltip("Used for move / drop-move sounds.")]
    public AudioSource moveSource;
    [Tooltip("Used for clears (separate source so it can overlap move sounds).")]
    public AudioSource clearSource;

    [Header("Clips")]
    public AudioClip moveClip;
    public AudioClip moveWithDropClip;
    public AudioClip clearClip;   // used for any match clear (no tiers)

    [Header("Tuning")]
    [Range(0f, 1f)] public float moveVolume  = 0.9f;
    [Range(0f, 1f)] public float clearVolume = 0.9f;

    [Tooltip("Prevents clear SFX spam during rapid chain reactions.")]
    public float clearMinInterval = 0.05f;

    /// <summary>
    /// Set far in the past so the first clear always passes the gate.
    /// </summary>
    private float _lastClearTime = -999f;

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor. Two separate sources
    /// let clears overlap move sounds.
    /// </summary>
    private void Reset()
    {
        // Convenience: auto-wire if you add the script
        if (moveSource == null)  moveSource  = gameObject.AddComponent<AudioSource>();
        if (clearSource == null) clearSource = gameObject.AddComponent<AudioSource>();

        moveSource.playOnAwake  = false;
        clearSource.playOnAwake = false;
        moveSource.loop         = false;
        clearSource.loop        = false;

        // 2D audio by default. You can switch to 3D if you want spatial SFX.
        clearSource.spatialBlend = 0f;
        moveSource.spatialBlend  = 0f;
    }

    // ---------- Public API ----------

    public void PlayMove()
    {
        if (moveSource == null || moveClip == null) return;
        // PlayOneShot lets rapid moves overlap on one source instead of cutting each other off.
        moveSource.PlayOneShot(moveClip, moveVolume);
    }

    public void PlayMoveWithDrop()
    {
        if (moveSource == null || moveWithDropClip == null) return;
        moveSource.PlayOneShot(moveWithDropClip, moveVolume);
    }

    /// <summary>
    /// Plays the clear sound. Same clip for any match — no tier scaling.
    /// </summary>
    public void PlayClear(int matchCount = 0)
    {
        if (clearSource == null || clearClip == null) return;

        // Anti-spam gate (prevents double-playing if multiple increments happen in quick succession)
        if (Time.time - _lastClearTime < clearMinInterval) return;
        // Uses scaled time. With the default 0.05 s, at most one clear plays per 50 ms, and clears
        // inside that window are dropped, not queued.
        _lastClearTime = Time.time;

        clearSource.PlayOneShot(clearClip, clearVolume);
    }
}

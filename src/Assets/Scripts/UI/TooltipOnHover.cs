/*
 * Drives the scene's tooltip while the pointer is over this element. Entering fills it with title
 * and description, grows it and shows hoverImage. Leaving shrinks it and hides the image. The
 * _shown flag ties each Shrink to an earlier successful enter.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TooltipOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Tooltip Text")]
    public string title;
    [TextArea] public string description;

    [Header("Tooltip Image")]
    public Image hoverImage;

    [Header("Suppress When Active (optional)")]
    [Tooltip("If any of these GameObjects are active, tooltip will not show.")]
    public GameObject[] suppressIfActive;

    private TooltipController tooltip;
    private bool _shown;

    private void Start()
    {
        // If no controller exists, both pointer handlers return at once.
        tooltip = FindFirstObjectByType<TooltipController>();
        if (tooltip == null)
            Debug.LogError("TooltipController not found in scene.");

        // The image stays hidden until the first enter.
        if (hoverImage != null)
            hoverImage.gameObject.SetActive(false);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (tooltip == null) return;
        // A suppressed enter leaves _shown false, so the matching exit still hides the image but
        // skips Shrink.
        if (IsSuppressed()) return;

        tooltip.Show(title, description);
        tooltip.Grow();

        if (hoverImage != null)
            hoverImage.gameObject.SetActive(true);

        _shown = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (tooltip == null) return;

        // Only shrink if we actually populated the tooltip this hover
        if (_shown)
            tooltip.Shrink();

        if (hoverImage != null)
            hoverImage.gameObject.SetActive(false);

        _shown = false;
    }

    private bool IsSuppressed()
    {
        // Null entries are skipped, and a null or empty array never suppresses.
        if (suppressIfActive == null || suppressIfActive.Length == 0)
            return false;

        for (int i = 0; i < suppressIfActive.Length; i++)
        {
            var go = suppressIfActive[i];
            if (go != null && go.activeInHierarchy)
                return true;
        }
        return false;
    }
}

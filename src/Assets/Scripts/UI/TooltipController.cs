/*
 * Resizes and fills a single tooltip panel. Shrink sets a 160-unit-tall layout and resets the text
 * to a default heading. Grow raises both images to 400 units without touching the text. Show
 * writes the text and activates the root. Awake calls Shrink, so the panel starts compact.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TooltipController : MonoBehaviour
{
    [SerializeField] private Image tooltipBackground;
    [SerializeField] private Image tooltipFrame;
    [SerializeField] private RectTransform tooltipRoot;
    [SerializeField] private TMP_Text tooltipText;

    /// <summary>
    /// Scales the title font; with 1.6 the markup becomes &lt;size=160%&gt;.
    /// </summary>
    [SerializeField, Header("Formatting")]
    private float titleSizeMultiplier = 1.6f; // title vs body
    
    private float tooltipBackgroundX;
    private float tooltipBackgroundY;
    private float tooltipFrameX;
    private float tooltipFrameY;

    private void Awake()
    {
        if (tooltipRoot != null)
            tooltipRoot.gameObject.SetActive(true);

        Shrink();
    }

    public void Show(string title, string description)
    {
        // The title is italic at the scaled size, then a blank line, then the description; both
        // pass through Escape.
        tooltipText.text = $"<size={titleSizeMultiplier * 100}%><i>{Escape(title)}</i></size>\n\n{Escape(description)}";
        tooltipRoot.gameObject.SetActive(true);
    }

    public void Show(string message)
    {
        tooltipText.text = message;
        tooltipRoot.gameObject.SetActive(true);
    }

    private static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Turns < and > into &lt; and &gt; so caller text can't open rich-text tags; null or empty
        // input yields an empty string.
        return s.Replace("<", "&lt;").Replace(">", "&gt;");
    }

    public void Shrink()
    {
        tooltipBackgroundX = 1024f;
        tooltipBackgroundY = 160f;
        tooltipFrameX = 960f;
        tooltipFrameY = 160f;
        tooltipText.text = "<size=" + titleSizeMultiplier * 100 + "%><i>Select Game Mode</i></size>";
        tooltipBackground.rectTransform.sizeDelta = new Vector2(tooltipBackgroundX, tooltipBackgroundY);
        tooltipFrame.rectTransform.sizeDelta = new Vector2(tooltipFrameX, tooltipFrameY);
    }

    public void Grow()
    {
        tooltipBackgroundX = 1024f;
        tooltipBackgroundY = 400f;
        tooltipFrameX = 960f;
        tooltipFrameY = 400f;
        tooltipBackground.rectTransform.sizeDelta = new Vector2(tooltipBackgroundX, tooltipBackgroundY);
        tooltipFrame.rectTransform.sizeDelta = new Vector2(tooltipFrameX, tooltipFrameY);
    }
}

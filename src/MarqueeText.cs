using UnityEngine;
using TMPro;

/// <summary>
/// Scrolls the label left in a loop when its text is wider than the parent, otherwise centres it;
/// call UpdateScrollSetup after changing the text.
/// </summary>
public class MarqueeText : MonoBehaviour
{
    [SerializeField] TMP_Text tmpText;
    [SerializeField] RectTransform textRect;
    [SerializeField] RectTransform parentRect;

    private float startPosX, endPosX;
    private bool shouldScroll = false;

    void Update()
    {
        if (shouldScroll)
        {
            // Moves 50 units per second, so speed is independent of frame rate.
            textRect.anchoredPosition += Vector2.left * 50 * Time.deltaTime;
            // With text 300 wide, start is 150 and end is -150; passing end snaps back to start.
            if (textRect.anchoredPosition.x < endPosX)
            {
                textRect.anchoredPosition = new Vector2(startPosX, textRect.anchoredPosition.y);
            }
        }
    }

    // Call this method to set up scrolling based on text and parent width
    public void UpdateScrollSetup()
    {
        tmpText.ForceMeshUpdate();  // Ensures the most recent text data is available
        float textWidth = tmpText.preferredWidth;
        float parentWidth = parentRect.rect.width;

        // Equal widths count as fitting, so no scroll.
        if (textWidth > parentWidth)
        {
            shouldScroll = true;
            startPosX = textWidth / 2; // Start with text just outside to the right
            endPosX = -startPosX;      // End with text just outside to the left
            textRect.anchoredPosition = new Vector2(startPosX, 0);
        }
        else
        {
            shouldScroll = false;
            textRect.anchoredPosition = new Vector2(0, 0);  // Center if no scroll
        }
    }
}

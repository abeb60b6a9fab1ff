using TMPro;
using UnityEngine;

/// <summary>
/// One pointing hand: it sits on its anchor (following it unless told to stay), optionally with a
/// second hand on the other side and a label, and can wiggle to draw the eye.
/// </summary>
public class BattleFinger : MonoBehaviour
{
    private Transform anchor;
    private bool followAnchor = true;
    private Vector3 restPosition;
    private float wiggleAmplitude, wiggleSpeed, wiggleLeft, wiggleTime;

    /// <summary>True when the finger points at screen UI rather than at a unit.</summary>
    public bool OnScreenUi => anchor is RectTransform;

    public void Show(Transform anchor, bool twoHands, bool pointerSide, bool placeOnLeft, string label, Color color)
    {
        this.anchor = anchor;
        restPosition = anchor.position;
        transform.position = restPosition;
        // A hand on the pointer side points down from above; otherwise it points across from its side.
        string glyph = pointerSide ? "\u261F" : placeOnLeft ? "\u261B" : "\u261A";
        CodeUIBuilder.CreateText(transform, "Hand", glyph, 36f, color,
            placeOnLeft ? TextAlignmentOptions.Right : TextAlignmentOptions.Left);
        if (twoHands)
            CodeUIBuilder.CreateText(transform, "OtherHand", placeOnLeft ? "\u261A" : "\u261B", 36f, color,
                placeOnLeft ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
        if (!string.IsNullOrEmpty(label))
            CodeUIBuilder.CreateText(transform, "Label", label, 20f, color, TextAlignmentOptions.Center);
    }

    /// <summary>A finger that stops following keeps the spot it is at.</summary>
    public void SetFollowAnchor(bool follow)
    {
        followAnchor = follow;
        restPosition = transform.position;
    }

    /// <summary>Sways side to side for the duration (forever when infinite).</summary>
    public void StartWiggle(float amplitude, float speed, float duration)
    {
        wiggleAmplitude = amplitude;
        wiggleSpeed = speed;
        wiggleLeft = duration;
        wiggleTime = 0f;
    }

    private void LateUpdate()
    {
        if (followAnchor && anchor != null) restPosition = anchor.position;
        else if (!followAnchor && wiggleLeft <= 0f) restPosition = transform.position;
        float sway = 0f;
        if (wiggleLeft > 0f)
        {
            wiggleTime += Time.deltaTime;
            wiggleLeft -= Time.deltaTime;
            sway = wiggleLeft > 0f ? Mathf.Sin(wiggleTime * wiggleSpeed) * wiggleAmplitude : 0f;
        }
        transform.position = restPosition + new Vector3(sway, 0f, 0f);
    }
}

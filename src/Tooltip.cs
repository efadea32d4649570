/*
 * A single on-screen tooltip placed next to a given rect. Show sets the text and starts a
 * coroutine on the scene controller. That coroutine places the tooltip while it is fully
 * transparent, activates it, and waits for the end of the frame so its size is laid out. It then
 * makes the tooltip opaque and places it again. Placement either uses the requested side or tries
 * sides until the tooltip's corners fall inside the UI camera's viewport with a small margin, and
 * any touch or held mouse button hides it again.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Tooltip : MonoBehaviour
{
    public static Tooltip Instance { get; private set; }

    public Sprite leftSprite;
    public Sprite rightSprite;
    public Sprite upSprite;
    public Sprite downSprite;
    public Sprite downRightSprite;
    /// <summary>
    /// The text is written to both this child and a text component on the tooltip itself.
    /// </summary>
    private TextMeshProUGUI text1;
    private TextMeshProUGUI text2;
    private RectTransform rectTransform;
    private Image image;
    private Camera uiCamera;

    public enum Side
    {
        LEFT,
        RIGHT,
        UP,
        DOWN,
        DOWN_RIGHT,
        DOWN_LEFT
    }

    private void Awake()
    {
        Tooltip.Instance = this;
        this.text1 = this.transform.Find("Text").GetComponent<TextMeshProUGUI>();
        this.text2 = this.GetComponent<TextMeshProUGUI>();
        this.rectTransform = this.GetComponent<RectTransform>();
        this.image = this.transform.Find("Image").GetComponent<Image>();
        this.uiCamera = SceneController.Instance.transform.Find("Camera UI").GetComponent<Camera>();
    }

    private void Update()
    {
        // Any touch or held mouse button hides the tooltip and moves it back under CommonUi.
        if (Input.touchCount <= 0 && !Input.GetMouseButton(0) && (!Input.GetMouseButton(1) && !Input.GetMouseButton(2)))
            return;
        this.gameObject.SetActive(false);
        this.transform.SetParent(CommonUi.Instance.transform);
    }

    public void Show(RectTransform anchor, string localizedText, bool forceSide, Side side = Side.LEFT)
    {
        this.text1.text = localizedText;
        this.text2.text = this.text1.text;
        // Started on the scene controller because a coroutine cannot start on an inactive
        // GameObject, and the tooltip may be hidden.
        SceneController.Instance.StartCoroutine(this.showInternal(anchor, forceSide, side));
    }

    private IEnumerator showInternal(RectTransform anchor, bool forceSide, Side side)
    {
        // Kept transparent until laid out, so the first placement, made with the old size, is
        // never seen.
        Color color = new Color(1f, 1f, 1f, 0.0f);
        this.image.color = color;
        this.text1.color = color;
        this.text2.color = color;
        this.SetPosition(anchor, forceSide ? side : this.GetAutoSide(anchor));
        this.gameObject.SetActive(true);
        // After the frame ends, the layout has sized the tooltip to the new text, so the second
        // placement uses the real size.
        yield return (object) new WaitForEndOfFrame();
        color = new Color(1f, 1f, 1f, 1f);
        this.image.color = color;
        this.text1.color = color;
        this.text2.color = color;
        this.SetPosition(anchor, forceSide ? side : this.GetAutoSide(anchor));
    }

    private Side GetAutoSide(RectTransform anchor)
    {
        // Each probe really moves the tooltip; the caller then places it again on the chosen side.
        this.SetPosition(anchor, Tooltip.Side.UP);
        if (this.CornersValid())
            return Tooltip.Side.UP;
        // Tries sides in enum order (UP among them again) and takes the first that fits; if none
        // fits, it warns and uses UP.
        foreach (Side side in Enum.GetValues(typeof (Side)))
        {
            this.SetPosition(anchor, side);
            if (this.CornersValid())
                return side;
        }
        Debug.LogWarning((object) ("COULD NOT FIND GOOD SIDE FOR TOOLTIP, ANCHOR : " + anchor.name), (UnityEngine.Object) null);
        return Tooltip.Side.UP;
    }

    private bool CornersValid()
    {
        Vector3[] fourCornersArray = new Vector3[4];
        this.rectTransform.GetWorldCorners(fourCornersArray);
        // World corners run bottom-left, top-left, top-right, bottom-right, so index 2 is
        // top-right and 0 is bottom-left; both must sit inside a 1% margin of the viewport.
        Vector3 viewportPoint1 = this.uiCamera.WorldToViewportPoint(fourCornersArray[2]);
        Vector3 viewportPoint2 = this.uiCamera.WorldToViewportPoint(fourCornersArray[0]);
        return (double) viewportPoint2.x > 0.00999999977648258 && (double) viewportPoint2.y > 0.00999999977648258 && ((double) viewportPoint1.x < 0.990000009536743 && (double) viewportPoint1.y < 0.990000009536743);
    }

    private void SetPosition(RectTransform anchor, Side side)
    {
        Vector3[] fourCornersArray1 = new Vector3[4];
        anchor.GetWorldCorners(fourCornersArray1);
        Vector3[] fourCornersArray2 = new Vector3[4];
        this.rectTransform.GetWorldCorners(fourCornersArray2);
        // Half the tooltip's width and height, used to push its center clear of the anchor.
        Vector3 vector3_1 = new Vector3((float) (((double) fourCornersArray2[3].x - (double) fourCornersArray2[0].x) / 2.0), 0.0f, 0.0f);
        Vector3 vector3_2 = new Vector3(0.0f, (float) (((double) fourCornersArray2[1].y - (double) fourCornersArray2[0].y) / 2.0), 0.0f);
        // Reset on every call so the mirroring applied for DOWN_LEFT does not carry over to other
        // sides.
        this.image.transform.rotation = Quaternion.Euler(new Vector3(0.0f, 0.0f, 0.0f));
        switch (side)
        {
            case Side.LEFT:
                this.image.sprite = this.leftSprite;
                // LEFT centers on the midpoint of the anchor's left edge, moves half the width
                // out, then 30 units further; the arrow image is shifted 10 units the other way.
                this.rectTransform.position = (fourCornersArray1[0] + fourCornersArray1[1]) / 2f - vector3_1;
                this.rectTransform.anchoredPosition += new Vector2(-30f, 0.0f);
                this.image.rectTransform.anchoredPosition = new Vector2(10f, 0.0f);
                break;
            case Side.RIGHT:
                this.image.sprite = this.rightSprite;
                this.rectTransform.position = (fourCornersArray1[2] + fourCornersArray1[3]) / 2f + vector3_1;
                this.rectTransform.anchoredPosition += new Vector2(30f, 0.0f);
                this.image.rectTransform.anchoredPosition = new Vector2(-10f, 0.0f);
                break;
            case Side.UP:
                this.image.sprite = this.upSprite;
                this.rectTransform.position = (fourCornersArray1[1] + fourCornersArray1[2]) / 2f + vector3_2;
                this.rectTransform.anchoredPosition += new Vector2(0.0f, 30f);
                this.image.rectTransform.anchoredPosition = new Vector2(0.0f, -10f);
                break;
            case Side.DOWN:
                this.image.sprite = this.downSprite;
                this.rectTransform.position = (fourCornersArray1[0] + fourCornersArray1[3]) / 2f - vector3_2;
                this.rectTransform.anchoredPosition += new Vector2(0.0f, -30f);
                this.image.rectTransform.anchoredPosition = new Vector2(0.0f, 10f);
                break;
            case Side.DOWN_RIGHT:
                this.image.sprite = this.downRightSprite;
                // DOWN_RIGHT starts below the anchor's bottom edge, shifted right by half the
                // width, then nudged 30 left and 30 down.
                this.rectTransform.position = (fourCornersArray1[0] + fourCornersArray1[3]) / 2f - vector3_2 + vector3_1;
                this.rectTransform.anchoredPosition += new Vector2(-30f, -30f);
                this.image.rectTransform.anchoredPosition = new Vector2(0.0f, 10f);
                break;
            case Side.DOWN_LEFT:
                this.image.sprite = this.downRightSprite;
                // DOWN_LEFT reuses the down-right sprite, turned 180° around Y to mirror it.
                this.image.transform.rotation = Quaternion.Euler(new Vector3(0.0f, 180f, 0.0f));
                this.rectTransform.position = (fourCornersArray1[0] + fourCornersArray1[3]) / 2f - vector3_2 - vector3_1;
                this.rectTransform.anchoredPosition += new Vector2(30f, -30f);
                this.image.rectTransform.anchoredPosition = new Vector2(0.0f, 10f);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(side), (object) side, (string) null);
        }
        RectTransform rectTransform = this.rectTransform;
        // The -1000 local z offset is applied after every placement, whichever side was chosen.
        rectTransform.localPosition = rectTransform.localPosition + new Vector3(0.0f, 0.0f, -1000f);
    }
}

/*
 * Copies setColor onto the attached Image each frame, so animating that field tints the image.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorAnimator : MonoBehaviour
{
    public Color setColor;

    private Image image; 
    void Start()
    {
        image = GetComponent<Image>();
    }

    void Update()
    {
        image.color = setColor;
    }
}

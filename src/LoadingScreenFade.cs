using UnityEngine;

/// <summary>
/// Fades the loading screen's CanvasGroup in and out over fadeTime seconds. fadeOutDone turns true
/// once a fade-out has reached full transparency.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class LoadingScreenFade : MonoBehaviour
{
    public float fadeTime = 0.3f;

    public bool fadeOutDone { get; private set; }

    private CanvasGroup canvasGroup;
    private float targetAlpha = 1f;

    internal void Awake()
    {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    public void FadeIn()
    {
        fadeOutDone = false;
        targetAlpha = 1f;
    }

    public void FadeOut()
    {
        targetAlpha = 0f;
    }

    /// <summary>
    /// Runs only while the loading screen is active; a fade asked for while it is hidden goes on
    /// once it is shown again.
    /// </summary>
    internal void Update()
    {
        canvasGroup.alpha = fadeTime > 0f ? Mathf.MoveTowards(canvasGroup.alpha, targetAlpha, Time.deltaTime / fadeTime) : targetAlpha;
        if (targetAlpha == 0f && canvasGroup.alpha <= 0f)
        {
            fadeOutDone = true;
        }
    }
}

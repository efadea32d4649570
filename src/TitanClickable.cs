/*
 * A button that shows a tooltip with fixed or localized text when clicked; a button with neither
 * logs its hierarchy path as a warning, once at start and again on each click.
 */
using System;
using UnityEngine;

public class TitanClickable : TitanButton
{
    public string localizationKey;
    private string text;
    public bool forceSide;
    public Tooltip.Side side;
    private UnityEngine.Events.UnityAction action;

    protected override void Start()
    {
        base.Start();
        if (!Application.isPlaying)
            return;
        // Runs only in play mode; a localization key takes priority over text that is already set.
        if (string.IsNullOrEmpty(this.localizationKey) && string.IsNullOrEmpty(this.text))
            this.SetupDefaultOnClick();
        else
        {
            if (!string.IsNullOrEmpty(this.localizationKey))
                this.text = LocalizationController.instance.Localize(this.localizationKey);
            this.SetupOnClick();
        }
    }

    public void SetText(string textIn)
    {
        // Clearing the key means that, if Start has not run yet, it will use this text instead of
        // localizing the old key.
        this.localizationKey = string.Empty;
        this.text = textIn;
        this.SetupOnClick();
    }

    private void SetupOnClick()
    {
        // Removes the previous tooltip listener so repeated calls leave only one; null text leaves
        // no tooltip listener at all.
        if (this.action != null)
        {
            this.onClick.RemoveListener(this.action);
            this.action = (UnityEngine.Events.UnityAction) null;
        }
        if (this.text == null)
            return;
        this.action = (UnityEngine.Events.UnityAction) (() => Tooltip.Instance.Show(this.GetComponent<RectTransform>(), this.text, this.forceSide, this.side));
        this.onClick.AddListener(this.action);
    }

    private void SetupDefaultOnClick()
    {
        string hierarchy = TitanClickable.GetHierarchy(this.transform);
        Debug.LogWarning((object) ("TOOLTIP NOT SETUP : " + hierarchy), (UnityEngine.Object) null);
        this.action = (UnityEngine.Events.UnityAction) (() => Debug.LogWarning((object) ("TOOLTIP NOT SETUP : " + hierarchy), (UnityEngine.Object) null));
        this.onClick.AddListener(this.action);
    }

    /// <summary>
    /// Builds the path from the root down, for example Canvas/Panel/Button.
    /// </summary>
    private static string GetHierarchy(Transform t) => (UnityEngine.Object) t.parent == (UnityEngine.Object) null ? t.name : string.Format("{0}/{1}", (object) TitanClickable.GetHierarchy(t.parent), (object) t.name);
}

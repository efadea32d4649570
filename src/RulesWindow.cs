/*
 * Fills a dialog with numbered rule texts from localization and reuses row objects between calls.
 * Init must run before UpdateRules, because it captures and hides the template row and creates the
 * row list.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class RulesWindow : MonoBehaviour
{
    public static RulesWindow Instance { get; private set; }

    private GameObject rulePrefab;

    private Transform ruleContainer;
    private List<Transform> rulesList;
    private Transform bubbleLeft;

    internal void Awake()
    {
        Instance = this;
    }

    public void Init()
    {
        bubbleLeft = transform.Find("BubbleLeft");
        rulePrefab = bubbleLeft.Find("Grid/Rule").gameObject;
        rulePrefab.SetActive(false);
        rulesList = new List<Transform>();
    }

    /// <summary>
    /// Reads locaKey1, locaKey2 and onward until a key is missing. Existing rows are reused first,
    /// and more are instantiated from the template only when needed.
    /// </summary>
    public void UpdateRules(string locaKey, string title, UnityAction callbackOnClose)
    {
        GetComponent<DialogLikeWindow>().SetOnCloseCallback(callbackOnClose);
        ruleContainer = bubbleLeft.Find("Grid");

        Transform titleObj = bubbleLeft.Find("Title");
        titleObj.GetComponent<TextMeshProUGUI>().text = title;

        int drawnRules = 0;
        for (; LocalizationController.instance.Exists(locaKey + (drawnRules + 1)); drawnRules++)
        {
            Transform rule;
            if (rulesList.Count <= drawnRules)
            {
                rule = Instantiate(rulePrefab).transform;
                rule.gameObject.SetActive(true);
                rulesList.Add(rule);
            }
            else
            {
                rule = rulesList[drawnRules];
            }

            rule.SetParent(ruleContainer);
            rule.localScale = Vector3.one;
            rule.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(locaKey + (drawnRules + 1));
        }

        // Surplus rows are destroyed: after five rules were shown, a key set with three keeps rows
        // 0 to 2 and removes the other two.
        while (rulesList.Count > drawnRules)
        {
            Destroy(rulesList[drawnRules].gameObject);
            rulesList.RemoveAt(drawnRules);
        }
    }
}

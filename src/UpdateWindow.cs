/*
 * Shows the first pending update message from PlayerDataManager as a window of paragraphs with a
 * reward panel, and removes that message once it is claimed. Init must run first: it takes the
 * template's parent as the content panel and seeds the paragraph pool with the template itself.
 * UpdateUI reuses pooled paragraph objects, creates more when a message has extra paragraphs and
 * hides the surplus. ClaimGemsClicked claims the rewards, drops the message from the array by id,
 * and asks BuildUi to show the next one while any remain.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Linq;

public class UpdateWindow : MonoBehaviour
{
    public GameObject patchItemTemplate;

    private RectTransform contentPanel;
    private List<GameObject> paragraphs;
    public static UpdateWindow Instance { get; private set; }
    private LootDisplayContainer rewardPanel;
    private UpdateMessage message;

    public void Init()
    {
        Instance = this;
        // New paragraphs are parented here, next to the template.
        contentPanel = patchItemTemplate.transform.parent as RectTransform;
        paragraphs = new List<GameObject>();
        paragraphs.Add(patchItemTemplate);
        rewardPanel = transform.Find("Window/RewardsPanel/Content").GetComponent<LootDisplayContainer>();
    }

    public void UpdateUI()
    {
        if (PlayerDataManager.Instance.UpdateMessages == null || PlayerDataManager.Instance.UpdateMessages.Length == 0)
        {
            return;
        }
        // Only the first message is shown; ClaimGemsClicked removes it so the next call shows the
        // following one.
        message = PlayerDataManager.Instance.UpdateMessages[0];
        transform.Find("Window/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(message.title);

        int i = 0;

        foreach (var item in message.message)
        {
            GameObject template;
            // Example: the pool holds only the template and the message has 3 paragraphs, so two
            // copies are created; a later message with 1 paragraph reuses index 0 and the loop
            // below hides indexes 1 and 2.
            if (i >= paragraphs.Count)
            {
                template = Instantiate(patchItemTemplate);
                // SetParent keeps the world transform by default, so the local scale is reset
                // afterwards.
                template.transform.SetParent(contentPanel);
                template.transform.localScale = Vector3.one;
                paragraphs.Add(template);
            }
            else
            {
                template = paragraphs[i];
            }

            template.SetActive(true);
            var image = item.imagePath != null ?  ResourceLoader.Instance.Load<Sprite>(item.imagePath) : null;
            // With no path or no sprite found, a reused paragraph keeps the image it showed
            // before.
            if (image != null)
            {
                template.transform.Find("Icon/Image").GetComponent<Image>().sprite = image;
                // The fitter gets width over height, e.g. a 200x100 sprite gives 2.
                template.transform.Find("Icon/Image").GetComponent<AspectRatioFitter>().aspectRatio = image.rect.width / image.rect.height;        
            }
            template.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(item.title);
            template.GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(item.description);
            i++;
        }

        // Hides pooled paragraphs left over from a longer earlier message.
        for (int j = i; j < paragraphs.Count; j++)
        {
            paragraphs[j].SetActive(false);
        }
        rewardPanel.Clear();
        if (message.loot != null)
        {
            // The animation runs on SceneController, so its lifetime is not tied to this window's
            // GameObject.
            SceneController.Instance.StartCoroutine(rewardPanel.AnimateAllDisplays(message.loot.GetDisplays()));
        }
    }

    public void ClaimGemsClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
        // Uses the message stored by UpdateUI, so UpdateUI must have run first.
        PlayerDataManager.Instance.ClaimUpdateMessageRewards(message);

        List<UpdateMessage> list = PlayerDataManager.Instance.UpdateMessages.ToList();
        foreach (var item in list)
        {
            // Only the first entry with this id is removed; the break is needed because the list
            // must not change while foreach is still iterating it.
            if (item.messageId == this.message.messageId)
            {
                list.Remove(item);
                break;
            }
        }
        PlayerDataManager.Instance.UpdateMessages = list.ToArray();

        if (list.Count > 0)
        {
            BuildUi.Instance.ShowNextUpdateMessage();
        }
    }

    [Serializable]
    public struct PatchItemData
    {
        public string imagePath;
        public string title;
        public string description;

        public PatchItemData(string img, string t, string d)
        {
            imagePath = img;
            title = t;
            description = d;
        }
    }   

}

/*
 * Shows a short stack of on-screen text messages that stay opaque for durationBeforeFadeOut
 * seconds, fade over durationFadeOut, and are then destroyed. CreateNewMessage reuses an entry
 * with identical text or recycles the oldest one when maxMessages is reached, otherwise it
 * instantiates a new text with its own material copy. messages holds each text with the time it
 * was last shown, oldest first, and materials maps each text to the material whose alpha Update
 * changes every frame. Awake must run before any message is posted because it creates both
 * collections.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MessageSystem : MonoBehaviour
{
    private static MessageSystem instance;

    public float durationBeforeFadeOut;
    public float durationFadeOut;
    public int maxMessages;
    public Color messageColor;
    public Color infoMessageColor;
    public TextMeshProUGUI textPrefab;

    private Dictionary<TextMeshProUGUI, Material> materials;
    /// <summary>
    /// Pairs of (Time.time when shown, text), appended in order so index 0 is the oldest.
    /// </summary>
    private List<KeyValuePair<float, TextMeshProUGUI>> messages;

    public static MessageSystem Instance
    {
        get
        {
            if (instance == null)
                Debug.LogWarning("Accessing message system instance before it is initialized");
            return instance;
        }
    }


    internal void Awake()
    {
        instance = this;
        messages = new List<KeyValuePair<float, TextMeshProUGUI>>();
        materials = new Dictionary<TextMeshProUGUI, Material>();
    }

    internal void Update()
    {
        foreach (KeyValuePair<float, TextMeshProUGUI> message in messages)
        {
            // Example: with 3 s before fade and 1 s of fade, a message shown at t=10 is removed
            // once t passes 14.
            if (Time.time - message.Key > durationBeforeFadeOut + durationFadeOut)
            {
                Destroy(message.Value.gameObject);
                Destroy(materials[message.Value]);
                materials.Remove(message.Value);
                messages.Remove(message);
                // Leaving the loop right after Remove keeps the foreach enumerator from running
                // over a changed list; at most one expired message goes per frame, the rest on
                // later frames.
                break;
            }

            float alpha = 1;
            if (Time.time - message.Key > durationBeforeFadeOut)
            {
                // Continuing the example, at t=13.5 alpha is 1 - (13.5 - 3 - 10) / 1 = 0.5.
                alpha = 1 - ((Time.time - durationBeforeFadeOut - message.Key) / durationFadeOut);
            }
            Color color = materials[message.Value].color;
            color.a = alpha;
            materials[message.Value].color = color;
        }

    }

    public void InfoMessage(string message)
    {
        CreateNewMessage(message, true);
    }
    public void Message(string message)
    {
        CreateNewMessage(message, false);
    }
    private void CreateNewMessage(string message, bool isInfo)
    {
        if (Properties.instance.debugEnabled)
            Debug.Log(Time.time.ToString("0.00") + " - " + message);

        TextMeshProUGUI newTextMeshPro = null;
        // Posting text already on screen takes that entry out so it is re-added below with a fresh
        // timestamp, restarting its fade instead of showing a duplicate.
        for (int i = 0; i < messages.Count; i++)
        {
            if (messages[i].Value.text != message)
                continue;
            
            KeyValuePair<float, TextMeshProUGUI> entry = messages[i];

            messages.Remove(entry);
            newTextMeshPro = entry.Value;
        }

        if (newTextMeshPro == null)
        {
            // At capacity the oldest text object is reused as is; it keeps the color chosen when
            // it was created, info or normal.
            if (messages.Count >= maxMessages)
            {
                KeyValuePair<float, TextMeshProUGUI> entry = messages[0];
                messages.Remove(entry);
                newTextMeshPro = entry.Value;
            }
            else
            {
                newTextMeshPro = Instantiate(textPrefab);
                // Each text gets its own material copy so changing one message's alpha does not
                // fade others sharing the prefab's material.
                Material mat = new Material(newTextMeshPro.material);
                materials.Add(newTextMeshPro, mat);
                newTextMeshPro.material = mat;
                if (isInfo)
                {
                    newTextMeshPro.material.color = infoMessageColor;
                }
                else
                {
                    newTextMeshPro.material.color = messageColor;
                }
                newTextMeshPro.enableAutoSizing = true;
                newTextMeshPro.transform.SetParent(transform, false);
            }
        }
        newTextMeshPro.text = message;
        // The newest message moves to the first sibling position, ahead of older ones in the
        // parent's order.
        newTextMeshPro.transform.SetAsFirstSibling();
        messages.Add(new KeyValuePair<float, TextMeshProUGUI>(Time.time, newTextMeshPro));

        if (messages.Count > maxMessages)
        {
            KeyValuePair<float, TextMeshProUGUI> entry = messages[0];
            Destroy(entry.Value.gameObject);
            Destroy(materials[entry.Value]);
            materials.Remove(entry.Value);
            messages.Remove(entry);
        }
    }
    public void Clear()
    {
        foreach (KeyValuePair<float, TextMeshProUGUI> message in messages)
        {
            Destroy(message.Value.gameObject);
        }
        messages.Clear();
        materials.Clear();
    }
}

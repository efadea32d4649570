/*
 * Fetches achievement definitions from the server and keeps a separate table of player progress.
 * Awake publishes the singleton and clears IsReady; the Load coroutine waits for the request
 * through CommunicationUtils and, on failure, shows a localized message and throws. On success it
 * fills datas, refreshes MiscButtons when one exists, and only then sets IsReady. Start fills
 * progress with two fixed entries that do not depend on the server data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class AchievementsDataManager : MonoBehaviour
{
    public AchievementsData datas;
    public AchievementsProgress progress;

    public static AchievementsDataManager Instance { get; private set; }
    public bool IsReady { get; private set; }

    internal void Awake()
    {
        Instance = this;
        IsReady = false;
    }

    public IEnumerator Load()
    {
        // datas is replaced before the request, so its dictionary stays null during the wait;
        // callers should check IsReady first.
        datas = new AchievementsData();

        string url = Properties.instance.urls.client.data.getAchievements;

        var titanWww = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));
        if (!titanWww.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Achievements"));
            // The throw ends the coroutine, so IsReady stays false.
            throw new TitanException("Failed to load achievement data from server", titanWww.answer.statusCode);
        }

        // The response must be a JSON object whose property names become the dictionary keys, one
        // AchievementData per key.
        datas.achievements = JsonConvert.DeserializeObject<Dictionary<string, AchievementData>>(titanWww.answer.text);
        if (MiscButtons.Instance != null)
        {
            MiscButtons.Instance.UpdateButtons();
        }
        
        IsReady = true;
    }

    internal void Start()
    {
        progress = new AchievementsProgress()
        {
            progresses = new Dictionary<string, AchievementProgress>()
        };
        
        AchievementProgress ap1 = new AchievementProgress();
        ap1.current = 12345;
        ap1.collected = 1;
        progress.progresses.Add("COLLECTED_COINS", ap1);
        
        AchievementProgress ap2 = new AchievementProgress();
        ap2.current = 5;
        ap2.collected = 1;
        progress.progresses.Add("BRIDGE_LEVEL", ap2);
    }
}

[Serializable]
public class AchievementsData
{
    public Dictionary<string, AchievementData> achievements;
}

[Serializable]
public class AchievementData
{
    public string name;
    public int[] levels;
    public int[] rewards;
    public string[] achievementKeysGoogle;
    public string[] achievementKeysApple;
}

[Serializable]
public class AchievementsProgress
{
    public Dictionary<string, AchievementProgress> progresses;
}

[Serializable]
public class AchievementProgress
{
    public int collected;
    public int current;
}

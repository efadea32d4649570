/*
 * Fetches the game settings from the server and answers balance queries from them: storage caps,
 * fight values, skin prices, premium currency costs and defeat tips. Load must finish before any
 * getter is used, since every getter reads the GameSettings object it deserializes; IsReady
 * reports whether that has happened.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

public class GameSettingsManager : MonoBehaviour {
	private static GameSettingsManager instance;

	public static GameSettingsManager Instance {
		get { return instance; }
	}
		
	public GameSettings GameSettings { get; private set; }
    public bool IsReady { get; private set; }

	internal void Awake() {
		instance = this;
        IsReady = false;
	}

	/// <summary>
	/// A failed request shows a message and throws, leaving GameSettings unset and IsReady false.
	/// </summary>
	public IEnumerator Load() {
		string url = Properties.instance.urls.client.data.getGameSettings;
        TitanWWW titanWww = new TitanWWW(url);

        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww));

        if (!titanWww.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_GameSettings"));
			throw new TitanException("Failed to load game settings", titanWww.answer.statusCode);
		}
		
		GameSettings = JsonConvert.DeserializeObject<GameSettings>(titanWww.answer.text);
        IsReady = true;
	}
	
	public int GetBaseStorage(RoomType type) {
		switch (type) {
			case RoomType.VAULT:
				return GameSettings.baseCoinStorage;
				
			case RoomType.URANIUM_STORAGE:
				return GameSettings.baseUraniumStorage;

            case RoomType.TITANIUM_STORAGE:
                return GameSettings.baseTitaniumStorage;

            default:
				throw new TitanException("getting base storage for unknown room type: " + type);
		}
	}

	public float GetCritChance() {
		return GameSettings.fightSettings.critChance;
	}

	public float GetCritDamageFactor() {
		return GameSettings.fightSettings.critDamageFactor;
	}

	public int GetReviveBaseCost() {
		// The revive cost table is indexed by the player ship's bridge upgrade level, so it needs
		// an entry for every level the bridge can reach.
		return GameSettings.fightSettings.reviveBaseCost[SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel];
	}

	/// <summary>
	/// Returns the gem cost of the first offered skin with this ID, or 0 when none matches.
	/// </summary>
	public int GetSkinCostbyId(string skinId) {

		int price = 0;

		for(int i = 0; i < GameSettings.offeredShipSkins.Length; i++) {
			if(GameSettings.offeredShipSkins[i].shipSkinID == skinId) {
				price = GameSettings.offeredShipSkins[i].cost.gems;
				break;
			}
		}
		return price;
	}

	public int ConvertSecondsToPremium(int totalSeconds, int passedSeconds = 0, bool eligibleForFreeFinish = false) {
		// Also guards the division by fullHours below.
		if (totalSeconds == 0) {
			return 0;
		}

		// The free finish applies when the remaining seconds are at or below the threshold.
		if(eligibleForFreeFinish && (totalSeconds - passedSeconds) <= GameSettings.freeConstructionFinishThreshold) {
			return 0;
		}

		float fullHours = totalSeconds / 3600f;
		float hoursLeft = passedSeconds / 3600f;

		// Cost grows with total hours to the power 0.75 and shrinks with the fraction already
		// passed. With premiumFactor 1, 16 hours gives 20 * 8 = 160, and after 8 hours have passed
		// ceil(160 * 0.5) = 80.
		return Mathf.CeilToInt(GameSettings.premiumFactor * 20 * Mathf.Pow(fullHours, 0.75f) * ((fullHours-hoursLeft) / fullHours));
	}

	public int ConvertResourcesToPremium(int resourceAmount) {
		if (resourceAmount == 0) {
			return 0;
		}
		
		// With premiumFactor 1, 1000 resources give 0.03 * 1000^0.72 ≈ 4.34, rounded up to 5.
		return Mathf.CeilToInt(GameSettings.premiumFactor * 0.03f * Mathf.Pow(resourceAmount, 0.72f));
	}
	
	/// <summary>
	/// With uraniumToGemsFactor 1, 100 uranium gives 1.005^100 + 100 / 5.4 ≈ 1.65 + 18.52 = 20.17,
	/// rounded up to 21.
	/// </summary>
	public int ConvertUraniumToPremium(int uraniumAmount) {
		if (uraniumAmount == 0) {
			return 0;
		}
		
		// The 1.005^n term grows exponentially, so large amounts are capped at int.MaxValue.
		float price = GameSettings.uraniumToGemsFactor * (Mathf.Pow(1.005f, uraniumAmount) + uraniumAmount / 5.4f);
		if (price >= int.MaxValue) {
			return int.MaxValue;
		}
		return Mathf.CeilToInt(price);
	}

	/// <summary>
	/// A tip qualifies when its inclusive level range contains the player's level. If no more than
	/// count qualify, all of them are returned in settings order; otherwise count distinct tips are
	/// drawn at random.
	/// </summary>
	public List<GameSettings.DefeatTip> GetCurrentDefeatTips(int count = 2) {
		List<GameSettings.DefeatTip> tipsList = new List<GameSettings.DefeatTip>();

		int currentPlayerLevel = PlayerDataManager.Instance.Level;
		foreach (GameSettings.DefeatTip tip in GameSettings.defeatTips) {

			GameSettings.DefeatTip currentTip = tip;
			if(currentTip.minPlayerLevel <= currentPlayerLevel && currentTip.maxPlayerLevel >= currentPlayerLevel) {
				tipsList.Add(currentTip);
			}
		}

		if(tipsList.Count <= count) {
			return tipsList;
		}

		List<GameSettings.DefeatTip> randomizedTipsList = new List<GameSettings.DefeatTip>();
		while(randomizedTipsList.Count < count) {
			// Unity's integer Random.Range excludes the upper bound, so each drawn index is valid
			// for the shrinking list.
			int randomTipIndex = Random.Range(0, tipsList.Count);

			//get random tip
			randomizedTipsList.Add(tipsList[randomTipIndex]);

			//remove tip to get unmulible random sequence
			tipsList.RemoveAt(randomTipIndex);
		}

		return randomizedTipsList;
	}
}

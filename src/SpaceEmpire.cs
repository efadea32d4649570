/*
 * Serializable data shapes for leagues, discovered map locations, encounters, events, expeditions,
 * map resources, alliances and loot, plus a few helpers that read game settings, localization and
 * resources. EventState answers timing questions from its parallel availableAt and availableUntil
 * arrays, which it reads through PlayerDataManager's current event state. AllianceData turns its
 * logo indexes into sprites and rotated, colored backgrounds. Loot copies, merges and converts its
 * contents into display entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class League
{
	public string leagueId;
	public int level;
	public DateTime endDate;
	public LeaguePlayer[] players;
	public LeaguePlayer topPlayer;
	public bool joined;
	public int previousLeagueRank;
	public int previousLeagueHonorPoints;
	public int previousLeagueLevel;
	public bool previousLeagueHighScore;
}

[Serializable]
public class LeaguePlayer
{
	public string playerId;
	public int honorPoints;
	public int honorBadge;
	public AllianceData alliance;
	public EncounterData encounterData;
}

[Serializable]
public class DiscoveredLocationData
{
	public bool alert;
	public EncounterData encounter;
	public string locationId;
	public long occupiedSince;

	/// <summary>
	/// True when this location id appears in the expedition location ids from game settings.
	/// </summary>
	public bool IsExpedition()
	{
		return GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains(locationId);
	}
}

[Serializable]
public class EncounterData
{
	public int level;
	public int ranking;
	public bool isHuman;
	public string name;
	public Loot reward;
	public int rankingPointsReward;
	public string shipId;
	public int heroXp;
	public int power;

	public string GetLocalizedName()
	{
		// Human opponents show their name as is; other ship names are looked up under the
		// ShipName_ prefix.
		return isHuman ? name : LocalizationController.instance.Localize("ShipName_" + name);
	}
}

[Serializable]
public class EventState
{
	public int stage;
	public int stages;
	public EncounterData encounter;
	public float health;
	public int battleTime;
	/// <summary>
	/// Index i of availableAt and availableUntil together form one window, so availableUntil must
	/// be at least as long as availableAt.
	/// </summary>
	public DateTime[] availableAt;
	public DateTime[] availableUntil;

	public float battleCostFactor;

	/// <summary>
	/// Reads PlayerDataManager.Instance.EventState rather than this object's fields, and returns
	/// true as soon as any window has started and not yet ended.
	/// </summary>
	public bool IsCurrentlyActive()
	{
		int i = 0;
		foreach (var availableAt in PlayerDataManager.Instance.EventState.availableAt)
		{
			if (availableAt.ToUniversalTime() < TitanTime.TitanUtcNow() && PlayerDataManager.Instance.EventState.availableUntil[i].ToUniversalTime() > TitanTime.TitanUtcNow())
			{
				return true;
			}
			i++;
		}
		return false;
	}

	/// <summary>
	/// Returns the earliest start still in the future, or DateTime.MaxValue when there is none.
	/// </summary>
	public DateTime GetNextAvailableStartingTime()
	{
		var time = DateTime.MaxValue;
		foreach (var availableAt in PlayerDataManager.Instance.EventState.availableAt)
		{
			if (availableAt.ToUniversalTime() > TitanTime.TitanUtcNow() && availableAt < time)
			{
				time = availableAt;
			}
		}
		return time;
	}

	/// <summary>
	/// Returns whole seconds left in the first active window, truncated to int, or 0 when no window
	/// is active; with an end at 10:00:00 UTC and now 09:58:30, it returns 90.
	/// </summary>
	public int GetTotalSecondsStillAvailable()
	{
		int i = 0;
		foreach (var availableAt in PlayerDataManager.Instance.EventState.availableAt)
		{
			if (availableAt.ToUniversalTime() < TitanTime.TitanUtcNow() && PlayerDataManager.Instance.EventState.availableUntil[i].ToUniversalTime() > TitanTime.TitanUtcNow())
			{				
				return (int) PlayerDataManager.Instance.EventState.availableUntil[i].ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
			}
			i++;
		}
		return 0;
	}
}

[Serializable]
public class ExpeditionState
{
	public int stage;
	public EncounterData encounter;
	public Loot reward;
	public Loot previousPremiumReward;
	public int tier;
	public Dictionary<string, string> bossStages;
}

[Serializable]
public class MapState
{
	public Dictionary<string, DiscoveredLocationData[]> discoveredRegions;
	public int[] loyaltyStash;
	public EventState eventState;

	public Dictionary<string, ExpeditionState> multiExpeditionState;

	public MapResources mapResources;	
}

[Serializable]
public class MapResources
{
	public int capacity;

	public int coins;

	public int speed;

	public int titanium;

	public int uranium;
}


[Serializable]
public class AllianceData
{
	public string allianceId;

	public string name;

	public int logoSymbol;

	public int logoPattern;

	public int logoColor1;

	public int logoColor2;

	public string description;

	public int level;

	public int treasury;

	public AllianceType inviteType;

	public int territories;

	public int? rankingPoints;

	public int rank;

	public string language;

	public AllianceMemberData[] members;

	public AllianceMemberData[] memberRequests;
	
	public Dictionary<RoomType, DateTime> activeBoosts;

	public int? power;

	public AllianceData() { }

	/// <summary>
	/// Copies every field except memberRequests, activeBoosts and power. The members array is new,
	/// but it holds the same member objects.
	/// </summary>
	public AllianceData(AllianceData other)
	{
		logoColor1 = other.logoColor1;
		logoColor2 = other.logoColor2;
		logoSymbol = other.logoSymbol;
		logoPattern = other.logoPattern;
		name = other.name;
		allianceId = other.allianceId;
		description = other.description;
		level = other.level;
		treasury = other.treasury;
		inviteType = other.inviteType;
		territories = other.territories;
		rankingPoints = other.rankingPoints;
		rank = other.rank;
		language = other.language;
		members = other.members != null ? new List<AllianceMemberData>(other.members).ToArray() : null;
	}

	/// <summary>
	/// Linear search returning the first member with that id, or null when there are no members or
	/// no match.
	/// </summary>
	public AllianceMemberData GetPlayerById(string playerId)
	{
		if (members == null) return null;
		foreach (var member in members)
		{
			if (member.playerId == playerId)
			{
				return member;
			}
		}
		return null;
	}
	
	public Sprite GetSymbol()
	{
		// logoSymbol is an index into the alliance settings logo list, whose entry names the
		// texture under Alliances/Textures.
		return ResourceLoader.Instance.Load<Sprite>("Alliances/Textures/" + GameSettingsManager.Instance.GameSettings.allianceSettings.logos[logoSymbol]);
	}

	public Sprite GetFrame()
	{
		// Levels up to 5 use frame 1, 6 to 10 use frame 2 and above 10 frame 3; level 7 gives
		// frame 2.
		int indexOfFrame = 1;
		if(level > 5)
		{
			indexOfFrame = 2;
		}
		if(level > 10)	
		{
			indexOfFrame = 3;
		}
		return ResourceLoader.Instance.Load<Sprite>("Alliances/Textures/Alliance_Logo_Frame_" + indexOfFrame);
	}

	/// <summary>
	/// Needs children named Background1, Background2, Symbol and Frame, each with an Image; a
	/// missing child makes Find return null and the GetComponent call throw. logoPattern is a z
	/// rotation in degrees and the second background is turned 180 further, so 30 gives 30 and 210.
	/// </summary>
	public void FillCompleteIcon(Transform iconParent)
	{
		var bgImage1 = iconParent.Find("Background1").GetComponent<UnityEngine.UI.Image>();
		bgImage1.transform.eulerAngles = new Vector3(0f, 0f, logoPattern);
		bgImage1.color = GameSettings.AllianceSettings.GetColor(logoColor1);

		var bgImage2 = iconParent.Find("Background2").GetComponent<UnityEngine.UI.Image>();
		bgImage2.transform.eulerAngles = new Vector3(0f, 0f, logoPattern + 180);
		bgImage2.color = GameSettings.AllianceSettings.GetColor(logoColor2);

		var symbol = iconParent.Find("Symbol").GetComponent<UnityEngine.UI.Image>();
		symbol.sprite = GetSymbol();

		var logoFrame = iconParent.Find("Frame").GetComponent<UnityEngine.UI.Image>();
		logoFrame.sprite = GetFrame();

	}
}

[Serializable]
public class AllianceMemberData
{
	public string playerId;
	
	public string name;

	public int level;

	public int score;

	public int donations;

	public string shipId;

	public AllianceMemberType allianceRole;

	public bool recentlyDonated;

	public int power;
}

[Serializable]
public class Loot
{
	public CurrencyBag currency;
	public bool builder;
	public Hero.HeroData[] heroes;

	public Loot() { }

	/// <summary>
	/// Copies currency and each hero through their copy constructors and keeps builder; null parts
	/// stay null.
	/// </summary>
	public Loot(Loot toCopy)
	{
		builder = toCopy.builder;

		if (toCopy.currency != null)
		{
			currency = new CurrencyBag(toCopy.currency);
		}
		
		if (toCopy.heroes != null)
		{
			var heroesList = new List<Hero.HeroData>();
			foreach (var hero in toCopy.heroes)
			{
				heroesList.Add(new Hero.HeroData(hero));
			}
			heroes = heroesList.ToArray();
		}
	}

	/// <summary>
	/// Entries come in order: heroes, then the builder, then currency unless excludeCurrencyBag is
	/// set. Empty loot gives an empty array.
	/// </summary>
	public LootDisplay[] GetDisplays(bool excludeCurrencyBag = false)
	{
		List<LootDisplay> prints = new List<LootDisplay>();

		if (heroes != null)
		{
			foreach (var heroData in heroes)
			{
				LootDisplay display = heroData.GetDisplay();
				prints.Add(display);
			}
		}

		if (builder)
		{
			LootDisplay display = new LootDisplay();
			display.fieldName = "Builder";
			display.amount = 1;
			display.icon = ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Builder_1");
			display.localizedName = LocalizationController.instance.Localize("Shop_Builder");
			display.toolTip = LocalizationController.instance.Localize("Builder_Tooltip");
			display.displayString = display.localizedName;
			display.heroDisplay = null;
			prints.Add(display);
		}

		if (!excludeCurrencyBag && currency != null)
			prints.AddRange(currency.GetDisplays());
		
		return prints.ToArray();
	}

	/// <summary>
	/// otherLoot must not be null. Its currency is added into this bag, or copied when there is
	/// none. Its heroes are copied and appended into a new array. builder only ever turns on here.
	/// </summary>
	public void Add(Loot otherLoot)
	{
		if (otherLoot.currency != null)
		{
			if (currency != null)
			{
				currency.Add(otherLoot.currency);
			}
			else
			{
				currency = new CurrencyBag(otherLoot.currency);
			}
		}

		if (otherLoot.heroes != null)
		{
			var heroesList = new List<Hero.HeroData>();
			if (heroes != null) heroesList.AddRange(heroes);

			foreach (var hero in otherLoot.heroes)
			{
				heroesList.Add(new Hero.HeroData(hero));
			}
			heroes = heroesList.ToArray();
		}

		if (otherLoot.builder)
		{
			builder = true;
		}	
	}
}

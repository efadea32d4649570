/*
 * Serializable ship record holding identity, difficulty, rooms, research levels, crew and rebuild
 * state. It offers a deep-copy constructor and a lazily built view of the armory research levels.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;
using UpgradeValue;

[Serializable]
public class ShipData
{
	// For serialization
	public ShipCategory category;
	public int difficulty;
	public string name;
	public List<RoomData> rooms;
	public string shipId;
	public ShipType shipType;
	public string playerId;
	public Dictionary<string, int> researchLevels;
	/// <summary>
	/// Not public, so only ArmoryUpgrades and the copy constructor set it.
	/// </summary>
	Dictionary<ArmoryResearchType, int> armoryUpgrades;
	public DateTime? rebuildStartedAt;

	public Hero.HeroData[] activeHeroes;
	public float aiDifficultyFactor;
	public FightAi.AiDifficultyLevel? aiDifficultyLevel;
	public string skinId;

	public Dictionary<ArmoryResearchType, int> ArmoryUpgrades { 
		get {
			if (armoryUpgrades == null) {
				armoryUpgrades = new Dictionary<ArmoryResearchType, int> ();
				// Built once from researchLevels, with one entry per ArmoryResearchType keyed by
				// its name in lower camel case. A missing key throws KeyNotFoundException, and
				// later changes to researchLevels are not reflected.
				foreach (ArmoryResearchType armoryResearchType in Enum.GetValues(typeof(ArmoryResearchType))) {
					armoryUpgrades.Add (armoryResearchType, researchLevels [armoryResearchType.ToString().EnumNameToCamelCaseStartingLower()]);	
				}
			}
			return armoryUpgrades;
		}
	}

	// For default/invalid values.
	public ShipData () {}

	public ShipData (ShipData toCopy)
	{
		category = toCopy.category;
		difficulty = toCopy.difficulty;
		name = toCopy.name;
		// Rooms, research levels and heroes get new collections, each element copied through its
		// own copy constructor; toCopy's rooms, researchLevels and activeHeroes must not be null.
		rooms = new List<RoomData> ();
		foreach (RoomData data in toCopy.rooms) {
			rooms.Add (new RoomData (data));
		}
		shipId = toCopy.shipId;
		shipType = toCopy.shipType;
		playerId = toCopy.playerId;
		researchLevels = new Dictionary<string, int> ();
		foreach (KeyValuePair<string, int> entry in toCopy.researchLevels) {
			researchLevels.Add (entry.Key, entry.Value);
		}
		// This reads the source's field, not the ArmoryUpgrades property. A source whose cache was
		// never built has a null field here, and the copy builds its own cache lazily.
		if (toCopy.armoryUpgrades != null) {
			armoryUpgrades = new Dictionary<ArmoryResearchType, int> ();
			foreach (KeyValuePair<ArmoryResearchType, int> entry in toCopy.armoryUpgrades) {
				armoryUpgrades.Add (entry.Key, entry.Value);
			}
		}
		rebuildStartedAt = toCopy.rebuildStartedAt;
		activeHeroes = new Hero.HeroData[toCopy.activeHeroes.Length];
		for (int i = 0; i < toCopy.activeHeroes.Length; i++) {
			activeHeroes [i] = new Hero.HeroData(toCopy.activeHeroes[i]);
		}
		aiDifficultyFactor = toCopy.aiDifficultyFactor;
	}

	public override string ToString ()
	{
		var result = this.shipType.ToString ();
		if (rooms != null) {
			foreach (RoomData roomData in rooms) {
				// One line per room follows the ship type.
				result += "\n"+roomData;
			}
		}
		return result;
	}
}

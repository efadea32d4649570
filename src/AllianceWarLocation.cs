/*
 * Represents one player in the war formation: Init stores the member data, takes a world floater
 * from the pool showing the encounter's name, level and an icon, and scales it by camera zoom.
 * Clicked handles a tap routed from the world input, and Reset returns the floater to the pool
 * before the controller pools the location itself.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The collider lets the world input's raycast find this location.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public class AllianceWarLocation : MonoBehaviour
{
	public GameObject LocationFloaterPrefab;

	Transform floater;
	bool isFriendly;
	AllianceMemberWarData member;

	public void Init(AllianceMemberWarData memberData, bool isFriendly, int wave)
	{
		this.member = memberData;
		this.isFriendly = isFriendly;

		floater = ObjectPoolManager.Instance.Get(LocationFloaterPrefab).transform;
		CommonUi.Instance.AddWorldFloater(floater.gameObject);

		floater.transform.position = transform.position;
		floater.Find("Encounter/Name").GetComponent<TextMeshProUGUI>().text = member.encounter.name;
		floater.Find("Encounter/Level").GetComponent<TextMeshProUGUI>().text = member.encounter.level.ToString();

		string spritePath = null;

		// Friendly members get the own-player icon when their id matches the local player and the
		// ally icon otherwise; enemies get an icon whose path ends in the wave number passed in.
		if(isFriendly)
		{
			if (member.playerId == PlayerDataManager.Instance.playerUUID)
				spritePath = "AllianceWar/Floater_AllianceWar_Player";
			else
				spritePath = "AllianceWar/Floater_AllianceWar_Friendly";
		}
		else
		{
			int spriteWave = wave;
			spritePath = "AllianceWar/Floater_AllianceWar_Enemy_Wave" + spriteWave;
		}

		floater.Find("Encounter/Image").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>(spritePath);

		UpdateFloaterPosition();
	}

	public void UpdateFloaterPosition()
	{
		if (floater == null || AllianceWarUi.Instance == null) return;
		float zoom = CameraControl.Instance.GetCurrentZoom();
		// Blends linearly from floaterScaleMin at zoom 0 to floaterScaleMax at zoom 1, then
		// multiplies by 0.05; with min 1, max 3 and zoom 0.5 the scale is 0.05 * 2 = 0.1.
		float scale = .05f * ((zoom * (AllianceWarUi.Instance.floaterScaleMax - AllianceWarUi.Instance.floaterScaleMin)) + AllianceWarUi.Instance.floaterScaleMin);
		floater.localScale = new Vector3(scale, scale, scale);
	}

	public void Clicked()
	{
		Debug.Log("Click " + member.encounter.name);
		CommonUi.Instance.PlayButtonSound();

		// Only enemy members open the attack floater, fed a location record carrying the encounter
		// and the alliance war location id, and the camera centres 13 units right of the ship.
		if(!isFriendly)
		{
			DiscoveredLocationData locData = new DiscoveredLocationData();
			locData.encounter = member.encounter;
			locData.locationId = StarmapManager.Instance.allianceWarFakeLocationID;
			AttackFloater.Instance.gameObject.SetActive(true);
			AttackFloater.Instance.UpdateUI(locData, transform.position + new Vector3(3f, 0f, 0f));
			CameraControl.Instance.CenterOnPos(transform.position + new Vector3(13f, 0f, 0f));
		}
		else
		{

		}
	}

	public void Reset()
	{
		ObjectPoolManager.Instance.Reset(floater.gameObject);
	}
}

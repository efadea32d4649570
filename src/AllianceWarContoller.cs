/*
 * Builds the alliance war battlefield: once the scene container exists, it picks a background by
 * the friendly wave number and lays out one pooled location object per enemy and per friendly
 * player in two mirrored wedge formations. Enabling the component runs Init, which sets the static
 * Instance and starts the SetupScene coroutine. Locations holds every placed location so that a
 * later setup or destruction can return them and their floaters to the object pool.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class AllianceWarContoller : MonoBehaviour
{
	/// <summary>
	/// Indexed by the friendly wave; waves past the end reuse the last entry.
	/// </summary>
	public GameObject[] waveBackgrounds;
	public GameObject warLocationPrefab;

	/// <summary>
	/// Horizontal column spacing and vertical row spacing of the formation; even columns are
	/// shifted down by half a row.
	/// </summary>
	public float shipPositionsDeltaX;
	public float shipPositionsDeltaY;
	/// <summary>
	/// Caps how many ships one column holds; half of it, by integer division, plus one gives the
	/// starting row.
	/// </summary>
	public int maxRowsPerFleet;

	public List<AllianceWarLocation> Locations;

	GameObject currentBackground;

	public static AllianceWarContoller Instance { get; private set; }

	private void Init()
	{
		SceneController.Instance.CurrentLocation = null;
		Instance = this;
		StartCoroutine(SetupScene());
	}

	IEnumerator SetupScene()
	{
		// Polls every 0.1 seconds because the background is parented under the scene container,
		// which may not exist yet.
		while (SceneController.Instance.SceneContainer == null)
		{
			yield return new WaitForSeconds(0.1f);
		}

		AllianceWarState warState = AllianceButtons.Instance.WarState;

		if (currentBackground != null)
			GameObject.Destroy(currentBackground);

		currentBackground = GameObject.Instantiate(warState.friendlyWave >= waveBackgrounds.Length ? waveBackgrounds[waveBackgrounds.Length - 1] : waveBackgrounds[warState.friendlyWave]);
		currentBackground.transform.SetParent(SceneController.Instance.SceneContainer.transform.Find("BackgroundLocator"), false);
		
		// A repeated enable rebuilds the field, so the previous setup's floaters and locations are
		// pooled first.
		if (Locations != null)
		{
			foreach (var loc in Locations)
			{
				loc.Reset();
				ObjectPoolManager.Instance.Reset(loc.gameObject);
			}
		}

		Locations = new List<AllianceWarLocation>();

		int column = 1;
		int row = (maxRowsPerFleet / 2) + 1;
		int columnShipCount = 0;

		Transform shipContainer = transform.Find("EnemyShips");

		for (int i = 0; i < warState.enemyPlayers.Length; i++)
		{
			AllianceWarLocation location = ObjectPoolManager.Instance.Get(warLocationPrefab).GetComponent<AllianceWarLocation>();
			location.transform.SetParent(shipContainer);

			location.transform.localPosition = new Vector3(column * shipPositionsDeltaX, (row * -shipPositionsDeltaY) + (column % 2 == 0 ? shipPositionsDeltaY / 2 : 0) + ((maxRowsPerFleet * shipPositionsDeltaY) / 2), 0);

			location.Init(warState.enemyPlayers[i], false, warState.friendlyWave);
			Locations.Add(location);

			columnShipCount++;
			row++;

			// Column n fills after n ships, capped at maxRowsPerFleet, making a wedge; with
			// maxRowsPerFleet 5, column 1 uses row 3, column 2 rows 3-4, column 3 rows 2-4, column
			// 4 rows 2-5, column 5 rows 1-5.
			if (columnShipCount >= maxRowsPerFleet || columnShipCount >= column)
			{
				// The next column starts half the just-filled column number higher than the
				// initial row, never above row 1.
				row = (maxRowsPerFleet / 2) + 1 - (column / 2);

				if (row < 1)
				{
					row = 1;
				}

				column++;
				columnShipCount = 0;
			}
		}

		column = 1;
		row = (maxRowsPerFleet / 2) + 1;
		columnShipCount = 0;

		shipContainer = transform.Find("FriendlyShips");

		// Friendly ships mirror the enemy layout to negative x and are given the enemy wave.
		for (int i = 0; i < warState.friendlyPlayers.Length; i++)
		{
			AllianceWarLocation location = ObjectPoolManager.Instance.Get(warLocationPrefab).GetComponent<AllianceWarLocation>();
			location.transform.SetParent(shipContainer);

			location.transform.localPosition = new Vector3(column * -shipPositionsDeltaX, (row * -shipPositionsDeltaY) + (column % 2 == 0 ? shipPositionsDeltaY / 2 : 0) + ((maxRowsPerFleet * shipPositionsDeltaY) / 2), 0);

			location.Init(warState.friendlyPlayers[i], true, warState.enemyWave);
			Locations.Add(location);

			columnShipCount++;
			row++;

			if (columnShipCount >= maxRowsPerFleet || columnShipCount >= column)
			{
				row = (maxRowsPerFleet / 2) + 1 - (column / 2);

				if (row < 1)
				{
					row = 1;
				}

				column++;
				columnShipCount = 0;
			}
		}
	}

	void OnEnable()
	{
		Init();
	}

	internal void OnDestroy()
	{
		foreach(var loc in Locations)
		{
			loc.Reset();
			ObjectPoolManager.Instance.Reset(loc.gameObject);
		}
	}
}

/*
 * Applies cosmetic skins to a ship's body, roof and optional extra meshes. A skin index picks an
 * entry of skins, a color index picks matching entries of its material arrays, and -1 for both
 * means the default materials. Skin names map to index pairs, and the flat name list follows
 * skinIndex * 3 + colorIndex. A skin change outside shooting records the indices, updates the icon
 * renderer and raises UpdatePlayerShipIcons. A shooting change only swaps materials, so
 * SetCurrentSkin can restore the recorded choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class Skin
{
	// Array of Ship Materials
	public Material[] skinMaterials;
	/// <summary>
	/// Indexed by the same color index as skinMaterials.
	/// </summary>
	public Material[] roofMaterials;
	public Material weaponsMaterial;
	public SkinExtraMesh[] extraMeshes;

	public void SetMeshes(int colorSkinIndex)
	{
		// Null entries are skipped; every other mesh is enabled and given the material for its
		// color.
		foreach (SkinExtraMesh extraMesh in extraMeshes)
		{
			if (extraMesh != null)
			{
				extraMesh.extraMesh.gameObject.SetActive(true);
				extraMesh.SetExtraMeshMaterial(colorSkinIndex);
			}
		}
	}

	public void ResetMeshes()
	{
		foreach (SkinExtraMesh extraMesh in extraMeshes)
		{
			if (extraMesh != null)
			{
				extraMesh.extraMesh.gameObject.SetActive(false);
			}
		}
	}
}

[Serializable]
public class SkinExtraMesh
{
	public Renderer extraMesh;
	public Material[] extrameshMaterials;
	/// <summary>
	/// Only fadable meshes have their alpha changed by SetFade.
	/// </summary>
	public bool fadable;

	public void SetExtraMeshMaterial(int colorSchemeIndex)
	{
		// colorSchemeIndex must be within extrameshMaterials.
		extraMesh.material = extrameshMaterials[colorSchemeIndex];
	}
}

public class ShipSkin : MonoBehaviour 
{  
	/// <summary>
	/// Raised after a recorded skin change, but not for shooting-only swaps.
	/// </summary>
	public static event Action UpdatePlayerShipIcons;

	public Skin[] skins;

	// Default body and roof materials
	private Material defaultMaterial;
	private Material defaultRoofMaterial;
	// The renderer with skin
	private Renderer roofRenderer;
	private Renderer bodyRenderer;

	public Vector3 positionForRendering;

	/// <summary>
	/// -1 means no skin is recorded and the default materials are in use.
	/// </summary>
	private int currentSkinIndex = -1;
	private int currentColorSchemeIndex = -1;

	private Skin activeSkin;
	private string currentSkinName;

	private static Dictionary<string, int> art;

	void Awake ()
	{
		// Renderers are found by child path, so the ship must have Body and Ship_Top/Roof children
		// with renderers.
		bodyRenderer = gameObject.transform.Find ("Body").
			GetComponent <Renderer> ();
		roofRenderer = gameObject.transform.Find ("Ship_Top/Roof").
			GetComponent <Renderer> ();
		defaultMaterial = ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_B");
		defaultRoofMaterial = ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_B_top");
	}

	public void UseDefaultSkin(bool forShooting = false)
	{
		// Nothing happens unless a skin has been applied, and activeSkin itself is kept.
		if (activeSkin != null)
		{
			activeSkin.ResetMeshes();
			roofRenderer.material = defaultRoofMaterial;
			bodyRenderer.material = defaultMaterial;

			// A shooting-only reset leaves the recorded indices in place so SetCurrentSkin can
			// restore them.
			if (!forShooting)
			{
				currentSkinIndex = -1;
				currentColorSchemeIndex = -1;
				ShipIconRenderer.Instance.SetDefaulSkinIcon ();

				if (UpdatePlayerShipIcons != null)
					UpdatePlayerShipIcons ();
			}
		}
	}

	public void SetSkinWithName(string skinName, bool isPlayer = true)
	{
		// Unknown names give -1, -1, which SetSkin treats as the default skin; the name is stored
		// either way.
		int[] shipIndices = GetShipSkinIndices(skinName);
		SetSkin(shipIndices[0], shipIndices[1], isPlayer);
		this.currentSkinName = skinName;
	}

	public void SetSkin(int skinIndex, int colorIndex, bool isPlayer = true, bool forShooting = false)
	{
		// Both indices are range-checked against skins and the chosen skin's skinMaterials;
		// roofMaterials and the extra mesh arrays are indexed with the same color index.
		if (skinIndex >=0 && skinIndex < skins.Length && 
			colorIndex >= 0 && colorIndex < skins[skinIndex].skinMaterials.Length)
		{
			if (this.activeSkin != null)
			{
				// Extra meshes of the previous skin are hidden before the new skin's meshes are
				// shown.
				this.activeSkin.ResetMeshes();
			}
			this.activeSkin = skins[skinIndex];
			this.activeSkin.SetMeshes(colorIndex);

			this.roofRenderer.material = this.activeSkin.roofMaterials[colorIndex];
			this.bodyRenderer.material = this.activeSkin.skinMaterials[colorIndex];

			if (!forShooting)
			{
				this.currentSkinIndex = skinIndex;
				this.currentColorSchemeIndex = colorIndex;
				// Only player ships update the icon renderer.
				if (isPlayer)
					ShipIconRenderer.Instance.SetCurrentSkinIcon (skinIndex, colorIndex);
				
				if (UpdatePlayerShipIcons != null)
					UpdatePlayerShipIcons ();
			}
		}
		else if (skinIndex == -1 && colorIndex == -1)
		{
			UseDefaultSkin();
		}
		else 
		{
			Debug.LogError(
				string.Format ("Skin skinIndex {0} or colorIndex {1} is out of range", skinIndex, colorIndex));
		}
	}

	public void SetDefaultMaterial (bool isPlayer)
	{
		// Player ships get the B materials and others the R materials; the recorded skin is not
		// changed.
		Material skinMaterial = isPlayer ? ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_B") :
			ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_R");
		Material roofMaterial = isPlayer ? ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_B_top") :
			ResourceLoader.Instance.Load<Material>("Ships/Materials/Ships_R_top");
		this.roofRenderer.material = roofMaterial;
		this.bodyRenderer.material = skinMaterial;
	}

	public void SetCurrentSkin()
	{
		// Does nothing when no skin is recorded.
		if (currentSkinIndex > -1 && currentColorSchemeIndex > -1) {
			SetSkin(this.currentSkinIndex, this.currentColorSchemeIndex);
		}
	}

	public Material GetSkinMaterial()
	{
		if (this.currentColorSchemeIndex == -1)
		{
			return this.defaultMaterial;
		}
		else 
		{
			return this.activeSkin.skinMaterials[this.currentColorSchemeIndex];
		}
	}

	public Material GetWeaponsMaterial()
	{
		if (this.activeSkin == null || this.currentColorSchemeIndex == -1)
			return this.defaultMaterial;
		// Falls back to the body material of the current color when the skin defines no separate
		// weapons material.
		if(this.activeSkin.weaponsMaterial == null)
		{
			return this.activeSkin.skinMaterials[this.currentColorSchemeIndex];
		}
		else
		{
			return this.activeSkin.weaponsMaterial;
		}
	}

	public string GetCurrentSkinName ()
	{
		return this.currentSkinName;
	}

	// Receive value between 0(invisible) and 1(totally visible)
	public void SetFade(float fadeValue)
	{
		if (this.activeSkin == null || this.activeSkin.extraMeshes.Length == 0)
			return;
		foreach (var extraMesh in this.activeSkin.extraMeshes)
		{
			if (extraMesh.fadable)
			{
				// Reading renderer.material gives this renderer its own material instance, so the
				// alpha change does not touch the shared asset.
				var meshcolor = extraMesh.extraMesh.material.color;
				extraMesh.extraMesh.material.color = 
					new Color(meshcolor.r, meshcolor.g, meshcolor.b, fadeValue);
			}
		}
	}

	private static int[] GetShipSkinIndices (string skinName)
	{
		switch (skinName)
		{
		case "tron_blue":
			return new int[]{0,0};
		case "tron_orange": 
			return new int []{0,1};
		case "tron_green": 
			return new int[]{0,2};
		case "cute_blue": 
			return new int []{1,0};
		case "cute_orange": 
			return new int [] {1,1};
		case "cute_green": 
			return new int []{1,2};
		case "evil_blackwhite": 
			return new int []{2,0};
		case "evil_green": 
			return new int[]{2,1};
		case "evil_grey": 
			return new int []{2,2};
		default:
			return new int [] {-1,-1};
		}
	}

	public static int[] GetSkinIndicesbyName(string name)
	{
		return GetShipSkinIndices(name);
	}

	/// <summary>
	/// The flat index equals skinIndex * 3 + colorIndex from GetShipSkinIndices: evil_green is
	/// {2,1}, and 2 * 3 + 1 = 7. Out-of-range indices give an empty string.
	/// </summary>
	public static string GetSkinNameByIndex (int index)
	{
		// The dictionary is rebuilt on every call.
		Dictionary<int, string> artIndexToArtName = new Dictionary<int, string>() { 
			{0, "tron_blue" },
			{1, "tron_orange" },
			{2, "tron_green" },
			{3, "cute_blue" },
			{4, "cute_orange" },
			{5, "cute_green" },
			{6, "evil_blackwhite" },
			{7, "evil_green" },
			{8, "evil_grey" }
		};

		if (index < 0 || index >= artIndexToArtName.Count) 
		{
			return string.Empty;
		}

		return artIndexToArtName [index];
	}
}

/*
 * Builds and shows the starmap fog: pixels of revealed regions in the region map become
 * transparent and the rest stay opaque. The result is box-blurred into a soft-edged texture and
 * applied to the fog renderer. Awake registers the singleton and gathers the StarmapRegion
 * children. OnEnable initializes every region, may play a dialog, then builds the fog texture or
 * reuses the one cached on SceneController. Reveal re-initializes one region and forces a rebuild,
 * and GetRegionAt maps a world point back to a region id through the red channel of the same
 * region map.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Fog : MonoBehaviour
{
    /// <summary>
    /// Half-width in pixels of the square blur window; 2 gives a 5 by 5 window.
    /// </summary>
    public int filterSize;
    public MeshRenderer fogRenderer;
    public Color previewColor;
    /// <summary>
    /// Each pixel's red channel, scaled to 0..255 by ColorTo255, is compared with a region's
    /// data.color; GetPixel needs the texture to be readable.
    /// </summary>
    public Texture2D regionMap;
    AudioSource audioSource;

    public static Fog Instance { get; private set; }
    public StarmapRegion[] Regions { get; private set; }

    void Awake()
    {
        Instance = this;
        // Inactive children are included, so Regions holds every StarmapRegion under this object
        // whether or not it is active.
        Regions = GetComponentsInChildren<StarmapRegion>(true);
        audioSource = GetComponent<AudioSource>();
    }

    void OnEnable()
    {
        int radarLevel = SceneController.Instance.PlayerShip.GetRadarLevel();
        // Stays true only when no region's Init returns true.
        bool firstTimeScan = true;

        for (int i = 0; i < Regions.Length; i++)
        {
            if (Regions[i].Init(radarLevel, false))
            {
                firstTimeScan = false;
            }
        }

        // Dialogs are skipped while a tutorial controller exists or while the tutorial state is
        // before DONE.
        if (TutorialController.Instance == null && PlayerDataManager.Instance.TutorialState >= TutorialController.TutorialState.DONE)
        {
            if (SceneController.Instance.PlayerShip.GetRadarLevel() == 0 && PlayerDataManager.Instance.HasClearedMap())
            {
                DialogController.Instance.PlayDialog("DIALOG_STARMAP_FULLY_CLEARED", Properties.instance.characters.luna);
            }
            else if (firstTimeScan && PlayerPrefs.GetString("STARMAP_FULL_PLAYED", "") != "true" &&
                     SceneController.Instance.PlayerShip.GetRadarLevel() > 0 ||
                     PlayerDataManager.Instance.HasClearedMap() && firstTimeScan)
            {
                // && binds tighter than ||, so this plays when either (firstTimeScan, the flag is
                // not "true" and radar level is above 0) or (map cleared and firstTimeScan);
                // setting the flag keeps the first case from repeating until Reveal resets it.
                DialogController.Instance.PlayDialog("DIALOG_STARMAP_FULL_REVEALED",
                    Properties.instance.characters.luna);
                PlayerPrefs.SetString("STARMAP_FULL_PLAYED", "true");
            }
        }

        // Passing false reuses SceneController's cached texture if one exists, so only the
        // renderer binding is refreshed.
        BuildFog(false);
    }

    public void Reveal(string newRegion)
    {
        // Resetting the flag lets the full-revealed dialog play again on a later OnEnable.
        PlayerPrefs.SetString("STARMAP_FULL_PLAYED", "false");
        for (int i = 0; i < Regions.Length; i++)
        {
            // Only the first region with a matching id is re-initialized; an unknown id changes no
            // region, but the fog is still rebuilt and the sound still plays.
            if (Regions[i].data.regionId == newRegion)
            {
                Regions[i].Init(SceneController.Instance.PlayerShip.GetRadarLevel(), true);
                break;
            }
        }

        // Forced because the cached texture was built before this reveal.
        BuildFog(true);
        audioSource.Play();
    }

    public void HideRegionFloater(string regionId)
    {
        for (int i = 0; i < Regions.Length; i++)
        {
            if (Regions[i].data.regionId == regionId)
            {
                Regions[i].HideFloater();
                break;
            }
        }
    }

    public void UnhideRegionFloater(string regionId)
    {
        for (int i = 0; i < Regions.Length; i++)
        {
            if (Regions[i].data.regionId == regionId)
            {
                Regions[i].UnhideFloater();
                break;
            }
        }
    }

    void BuildFog(bool forceUpdate)
    {
        // The texture is built once and stored on SceneController, so it outlives this component;
        // later calls only rebind it unless forceUpdate is set.
        if (SceneController.Instance.FogTexture == null || forceUpdate)
        {
            Texture2D raw = GetRawFog();
            Texture2D filtered = Filter(raw);
            SceneController.Instance.FogTexture = filtered;
        }

        // A property block sets the texture on this renderer without changing the shared material.
        MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
        propertyBlock.SetTexture("_MainTex", SceneController.Instance.FogTexture);
        fogRenderer.SetPropertyBlock(propertyBlock);
    }

    Texture2D GetRawFog()
    {
        Texture2D tex = new Texture2D(regionMap.width, regionMap.height);

        List<int> revealedIndexes = new List<int>();
        for (int i = 0; i < Regions.Length; i++)
        {
            // Revealed state comes from PlayerDataManager, not from the region objects.
            if (!PlayerDataManager.Instance.IsRegionRevealed(Regions[i].data.regionId))
                continue;
            int thisColor = Regions[i].data.color;
            revealedIndexes.Add(thisColor);
        }

        // BinarySearch below needs the list sorted; it returns a non-negative index only when the
        // value is present.
        revealedIndexes.Sort();

        for (int x = 0; x < regionMap.width; x++)
        {
            for (int y = 0; y < regionMap.height; y++)
            {
                int regionIndex = ColorTo255(regionMap.GetPixel(x, y));

                if (revealedIndexes.BinarySearch(regionIndex) >= 0)
                {
                    // Revealed pixels get alpha 0 and all others alpha 1; Filter reads only alpha.
                    tex.SetPixel(x, y, new Color(0, 0, 0, 0));
                }
                else
                {
                    tex.SetPixel(x, y, new Color(0, 0, 0, 1));
                }
            }
        }

        // Point filtering keeps hard edges in the raw mask before blurring.
        tex.filterMode = FilterMode.Point;
        tex.Apply();
        return tex;
    }

    Texture2D Filter(Texture2D tex)
    {
        int width = tex.width;
        int height = tex.height;

        // Summed-area table: each entry holds the alpha sum over the rectangle from (0,0) to
        // (x,y), built from the left and lower sums minus their overlap, which would otherwise be
        // counted twice.
        float[,] integralTransform = new float[width, height];
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                float val = tex.GetPixel(x, y).a;
                if (x > 0) val += integralTransform[x - 1, y];
                if (y > 0) val += integralTransform[x, y - 1];
                if (x > 0 && y > 0) val -= integralTransform[x - 1, y - 1];
                integralTransform[x, y] = val;
            }
        }

        Texture2D ret = new Texture2D(width, height);

        // Full window area, e.g. 25 for filterSize 2; it is used unchanged at the borders, where
        // the clamped window covers fewer pixels.
        float count = Mathf.Pow(2 * filterSize + 1, 2);

        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                int x_min = Mathf.Max(x - filterSize, 0);
                int y_min = Mathf.Max(y - filterSize, 0);
                int x_max = Mathf.Min(x + filterSize, width - 1);
                int y_max = Mathf.Min(y + filterSize, height - 1);


                // Rectangle sum from four table lookups, with terms outside the texture counted as
                // 0; for columns 2..6 and rows 3..7 it is T[6,7] - T[1,7] - T[6,2] + T[1,2].
                float integral =
                    (x_min > 0 && y_min > 0 ? integralTransform[x_min - 1, y_min - 1] : 0) + integralTransform[x_max, y_max] - (x_min > 0 ? integralTransform[x_min - 1, y_max] : 0) -
                    (y_min > 0 ? integralTransform[x_max, y_min - 1] : 0);
                // The blurred pixel is black, with alpha equal to the window's summed opacity
                // divided by count.
                Color newColor = new Color(0, 0, 0, integral / count);


                ret.SetPixel(x, y, newColor);
            }
        }

        ret.Apply();
        return ret;
    }

    public string GetRegionAt(Vector3 worldPos)
    {
        Bounds b = fogRenderer.GetComponent<BoxCollider>().bounds;
        // Offset from the collider's minimum corner; u comes from z reversed and v from x, so
        // world z runs against the texture's x axis and world x along its y axis.
        Vector3 localish = worldPos - b.min;
        Vector2 uv = new Vector2(1 - localish.z / b.size.z, localish.x / b.size.x);
        // A point outside the bounds gives coordinates outside the map, which GetPixel handles
        // according to the texture's wrap mode.
        int x = Mathf.FloorToInt(uv.x * regionMap.width);
        int y = Mathf.FloorToInt(uv.y * regionMap.height);
        Color c = regionMap.GetPixel(x, y);
        for (int i = 0; i < Regions.Length; i++)
        {
            if (Regions[i].data.color == ColorTo255(c))
            {
                return Regions[i].data.regionId;
            }
        }

        // Empty string when the pixel's value matches no region.
        return string.Empty;
    }

    /// <summary>
    /// Only the red channel identifies a region; a red of 1.0 gives 255.
    /// </summary>
    static int ColorTo255(Color c)
    {
        return Mathf.FloorToInt(c.r * 255);
    }
}

/*
 * Builds a fog mask from a region texture and a list of revealed region indices, blurs it, and
 * sets it on the test plane's shared material, either at Start or whenever Go is called. Unlike
 * Fog, the blur averages a diamond-shaped window by direct summing rather than through a
 * summed-area table.
 */
using System.Linq;
using UnityEngine;
using System.Collections;

public class FogTester : MonoBehaviour
{
    public int filterSize;
    public Texture2D regionTexture;
    public int[] revealed;
    public Renderer testPlane;

    void Start()
    {
        Go();
    }

    public void Go()
    {
        Texture2D raw = BuildFog();
        Texture2D filtered = Filter(raw);
        testPlane.sharedMaterial.SetTexture("_MainTex", filtered);
    }

	Texture2D BuildFog()
	{
		Texture2D tex = new Texture2D(regionTexture.width, regionTexture.height);

		ArrayList indexes = new ArrayList();
		for (int x = 0; x < regionTexture.width; x++)
		{
			for (int y = 0; y < regionTexture.height; y++)
			{
				// The region index comes from the red channel, as in Fog.
				int i = Mathf.FloorToInt(regionTexture.GetPixel(x, y).r * 255);
				if (!indexes.Contains(i)) indexes.Add(i);
		
				if (revealed.Contains(i))
				{
					tex.SetPixel(x, y, new Color(1, 1, 1, 0));
				}
				else
				{
					tex.SetPixel(x, y, new Color(1, 1, 1, 1));
				}
			}
		}
		 
		tex.filterMode = FilterMode.Point;
		tex.Apply();
		return tex;
	}

	Texture2D Filter(Texture2D tex)
	{       
		Texture2D ret = new Texture2D(tex.width, tex.height);

		for (int x = 0; x < tex.width; x++)
		{
			for (int y = 0; y < tex.height; y++)
			{
				Color sum = new Color(0, 0, 0, 0);
				int count = 0;

				// For a column offset d, the row span shrinks to filterSize - |d|, which gives a
				// diamond; filterSize 1 covers 5 pixels.
				for (int i = x - filterSize; i <= x + filterSize; i++)
				{
					int offset = filterSize - Mathf.Abs(i - x);
					for (int j = y - offset; j <= y + offset; j++)
					{
						if (i < 0 || i >= tex.width) continue;
						if (j < 0 || j >= tex.height) continue;
						sum += tex.GetPixel(i, j);
						count++;
					}
				}
				// count includes only in-bounds pixels, so border pixels average over the clipped
				// window, and color and alpha are both averaged.
				sum /= count;

				ret.SetPixel(x, y, sum);
			}
		}

		ret.Apply();
		return ret;
	}
}

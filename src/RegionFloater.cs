/*
 * Forwards a click to its linked starmap region, which must be set first.
 */
using UnityEngine;

public class RegionFloater : MonoBehaviour
{
    public StarmapRegion LinkedRegion { set { linkedRegion = value; } }

    private StarmapRegion linkedRegion;

    public void Clicked()
    {
        linkedRegion.Clicked();
    }
}

using UnityEngine;

public class LocationFloater : MonoBehaviour
{
    public StarmapLocation LinkedLocation { set { linkedLocation = value; } }

    private StarmapLocation linkedLocation;

    /// <summary>
    /// Passes the click on to the linked location; returns whether it was handled.
    /// </summary>
    public bool Clicked()
    {
        return linkedLocation.Clicked();
    }
}

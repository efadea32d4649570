/*
 * Passes a tap on a cargo marker to its ship's BuildShip to collect that cargo.
 */
using UnityEngine;

public class CargoFloater : MonoBehaviour {

    Cargo linkedCargo;

    public Cargo LinkedCargo
    {
        set
        {
            linkedCargo = value;
        }
    }

    public bool Clicked()
    {
        return linkedCargo.ParentShip.BuildShip.CollectFrom(linkedCargo);
    }
}

/*
 * Plays the one-time conquest feedback when the starmap opens after a fight. Start looks up the
 * location that SceneController marks as current and spawns an explosion effect at the matching
 * StarmapLocation. For boss and event locations it also plays a defeat dialog.
 * MustPlayStarmapExplosion is cleared only when a match is found, while CurrentLocation is cleared
 * at the end of every Start.
 */
using UnityEngine;

public class StarmapController : MonoBehaviour
{
    //------------------------------------
    // Variables
    //------------------------------------

    public ParticleSystem conqueredLocationEffect;

    //------------------------------------
    // Event Functions / Coroutines
    //------------------------------------

    void Start()
    {
        if (SceneController.Instance.CurrentLocation != null && SceneController.Instance.MustPlayStarmapExplosion)
        {
            DiscoveredLocationData currentLocation = SceneController.Instance.CurrentLocation;
            StarmapLocation[] locations = StarmapUi.Instance.Locations;
            // Linear search over all starmap locations; the loop stops at the first location whose
            // id matches.
            for (int i = 0; i < locations.Length; i++)
            {
                if (locations[i].data.locationId != currentLocation.locationId)
                {
                    continue;
                }

                ParticleSystem explosion = Instantiate<ParticleSystem>(conqueredLocationEffect);
                explosion.transform.position = locations[i].transform.position;
                explosion.Play();
                Destroy(explosion, explosion.duration);

                if (locations[i].data.locationType == StarmapLocationType.BOSS)
                {
                    // Dialog keys carry the encounter level. Example: level 3 plays
                    // DIALOG_BOSS_DEFEATED_LEVEL3.
                    int level = SceneController.Instance.CurrentLocation.encounter.level;
                    DialogController.Instance.PlayDialog("DIALOG_BOSS_DEFEATED_LEVEL" + level, Properties.instance.characters.titanfist);
                }
                else if (locations[i].data.locationType == StarmapLocationType.EVENT)
                {
                    // The dialog number is normally the stage minus one. When the state is on the
                    // last stage with no encounter left, the stage count is used instead. Example:
                    // with 5 stages, stage 3 gives 2, while stage 5 with a null encounter gives 5.
                    int stage = PlayerDataManager.Instance.EventState.stage - 1;
                    if (PlayerDataManager.Instance.EventState.stage == PlayerDataManager.Instance.EventState.stages
                        && PlayerDataManager.Instance.EventState.encounter == null)
                    {
                        stage = PlayerDataManager.Instance.EventState.stages;
                    }
                    string dialog = string.Format("Dr_Chronos_{0}_Defeated", stage);
                    // A missing dialog key is only logged, so the explosion still plays for events
                    // without a defeat dialog.
                    if (DialogController.Instance.Exists(dialog))
                    {
                        DialogController.Instance.PlayDialog(dialog, Properties.instance.characters.molog);
                    }
                    else
                    {
                        Debug.Log("no event dialog for " + dialog);
                    }
                }
                // Cleared only once a matching location is found; if none matches, the flag stays
                // set.
                SceneController.Instance.MustPlayStarmapExplosion = false;
                break;
            }
        }
        SceneController.Instance.CurrentLocation = null;
    }
}

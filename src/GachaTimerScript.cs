/// <summary>
/// Refreshes the build UI's gacha notification each time the timer interval fires.
/// </summary>
public class GachaTimerScript : TimedScript {
    
    public override void TriggerAtInterval()
    {
        BuildUi.Instance.UpdateGachaNotification();
    }
}

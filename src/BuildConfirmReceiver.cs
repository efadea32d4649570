/// <summary>
/// Gets one call when a build is confirmed and another when it is canceled.
/// </summary>
public interface BuildConfirmReceiver
{
	void BuildConfirmed();

	void BuildCanceled();
}

/// <summary>
/// Holds a message id, title, patch-item body and attached loot.
/// </summary>
[System.Serializable]
public class UpdateMessage
{
	public string messageId;
	public string title;
	public UpdateWindow.PatchItemData[] message;
	public Loot loot;
}

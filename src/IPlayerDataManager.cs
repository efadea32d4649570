/// <summary>
/// Interface to an implementation of the player data manager.
/// </summary>
public interface IPlayerDataManager
{
    /// <summary>
    /// Returns the base titanium storage provided by the titanium foundry.
    /// </summary>
    /// <returns>The base storage.</returns>
    int GetBaseStorage();
}

/// <summary>
/// Implement this interface if you want to process selection events for the hero selection line.
/// </summary>
public interface IHeroSelectionLineListener
{
	/// <summary>
	/// Called when a hero is selected.
	/// </summary>
	/// <param name="selected">Selected.</param>
    void HeroSelected(Hero selected);

	/// <summary>
	/// Called when a hero is deselected.
	/// </summary>
	/// <param name="deselected">Deselected.</param>
    void HeroDeselected(Hero deselected);
}

/// <summary>
/// The category a hero belongs to (xp hero, trait hero..)
/// </summary>
public enum HeroCategory
{
	/// <summary>
	/// NORMAL_HERO is zero, so a default-initialised value reads as a normal hero.
	/// </summary>
	NORMAL_HERO,
	TRAIT_HERO,
	XP_HERO
}

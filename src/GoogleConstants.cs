/// <summary>
/// Holds string constants for achievement identifiers. There are eight achievement families with
/// three tiers each, and each name ends in its tier number.
/// </summary>
public static class GoogleConstants
{
    /// <summary>
    /// Each value is const, so it is copied into the code that uses it at compile time, and
    /// changing one means rebuilding every assembly that references it.
    /// </summary>
    public const string achievement_coin_collection_1 = "YOUR_ACHIEVEMENT_ID_COIN_COLLECTION_1";
    public const string achievement_coin_collection_2 = "YOUR_ACHIEVEMENT_ID_COIN_COLLECTION_2";
    public const string achievement_coin_collection_3 = "YOUR_ACHIEVEMENT_ID_COIN_COLLECTION_3";
    /// <summary>
    /// The galactic conquest tiers are split up: tier 1 is here, while tiers 2 and 3 come after the
    /// rising star group.
    /// </summary>
    public const string achievement_galactic_conquest_1 = "YOUR_ACHIEVEMENT_ID_GALACTIC_CONQUEST_1";
    public const string achievement_armament_1 = "YOUR_ACHIEVEMENT_ID_ARMAMENT_1";
    public const string achievement_armament_2 = "YOUR_ACHIEVEMENT_ID_ARMAMENT_2";
    public const string achievement_armament_3 = "YOUR_ACHIEVEMENT_ID_ARMAMENT_3";
    public const string achievement_radiant_wealth_1 = "YOUR_ACHIEVEMENT_ID_RADIANT_WEALTH_1";
    public const string achievement_radiant_wealth_2 = "YOUR_ACHIEVEMENT_ID_RADIANT_WEALTH_2";
    public const string achievement_radiant_wealth_3 = "YOUR_ACHIEVEMENT_ID_RADIANT_WEALTH_3";
    /// <summary>
    /// Spoils of war tiers 2 and 3 are here, and tier 1 is declared further down, after metalo
    /// maniac.
    /// </summary>
    public const string achievement_spoils_of_war_2 = "YOUR_ACHIEVEMENT_ID_SPOILS_OF_WAR_2";
    public const string achievement_spoils_of_war_3 = "YOUR_ACHIEVEMENT_ID_SPOILS_OF_WAR_3";
    public const string achievement_rising_star_1 = "YOUR_ACHIEVEMENT_ID_RISING_STAR_1";
    public const string achievement_rising_star_2 = "YOUR_ACHIEVEMENT_ID_RISING_STAR_2";
    public const string achievement_rising_star_3 = "YOUR_ACHIEVEMENT_ID_RISING_STAR_3";
    public const string achievement_galactic_conquest_2 = "YOUR_ACHIEVEMENT_ID_GALACTIC_CONQUEST_2";
    public const string achievement_galactic_conquest_3 = "YOUR_ACHIEVEMENT_ID_GALACTIC_CONQUEST_3";
    public const string achievement_metalo_maniac_1 = "YOUR_ACHIEVEMENT_ID_METALO_MANIAC_1";
    public const string achievement_metalo_maniac_2 = "YOUR_ACHIEVEMENT_ID_METALO_MANIAC_2";
    public const string achievement_metalo_maniac_3 = "YOUR_ACHIEVEMENT_ID_METALO_MANIAC_3";
    /// <summary>
    /// Tier 1 of spoils of war, declared apart from its tiers 2 and 3 above.
    /// </summary>
    public const string achievement_spoils_of_war_1 = "YOUR_ACHIEVEMENT_ID_SPOILS_OF_WAR_1";
    /// <summary>
    /// The three blast away tiers close the list.
    /// </summary>
    public const string achievement_blast_away_1 = "YOUR_ACHIEVEMENT_ID_BLAST_AWAY_1";
    public const string achievement_blast_away_2 = "YOUR_ACHIEVEMENT_ID_BLAST_AWAY_2";
    public const string achievement_blast_away_3 = "YOUR_ACHIEVEMENT_ID_BLAST_AWAY_3";
}

/// <summary>
/// Called when a hero fusion has been confirmed or canceled.
/// </summary>
/// <param name="confirmed">Whether the fusion was confirmed.</param>
/// <param name="hero">The hero concerned.</param>
public delegate void ConfirmFusionCallback(bool confirmed, Hero hero);

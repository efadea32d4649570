/// <summary>
/// Four directions ordered S, W, N, E, so S is zero and the default.
/// </summary>
public enum Direction
{
    S,
    W,
    N,
    E
}

/// <summary>
/// The kinds of networked object a PooledObject records in its type.
/// </summary>
public enum PoolObjectTypes
{
    Player,
    Agent,
    Puzzle,
    PuzzlePiece
}

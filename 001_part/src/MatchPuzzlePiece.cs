/// <summary>
/// A piece in position in a match, scoring its point for its owner.
/// </summary>
public class MatchPuzzlePiece
{
    public ulong ownerId;
    public ulong networkObjectId;
    public int point;
}

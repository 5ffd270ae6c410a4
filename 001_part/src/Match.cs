using System.Collections.Generic;

/// <summary>
/// A match: its id and the pieces that stand in position, with their owners and points.
/// </summary>
public class Match
{
    public string matchId = System.Guid.NewGuid().ToString();
    public List<MatchPuzzlePiece> puzzlePieces = new List<MatchPuzzlePiece>();
}

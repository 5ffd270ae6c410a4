/// <summary>
/// The two point kinds a puzzle piece takes: ADD and REMOVE.
/// </summary>
public enum PuzzlePiecePointType
{
    ADD,
    REMOVE
}

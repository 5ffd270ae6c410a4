/// <summary>
/// The XR hand a player prefers; PlayerSettings defaults to RIGHT.
/// </summary>
public enum PreferredController
{
    LEFT,
    RIGHT
}

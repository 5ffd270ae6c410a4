/// <summary>
/// Enum of animation types; its only value is INHERIT.
/// </summary>
public enum AnimationType
{
    INHERIT
}

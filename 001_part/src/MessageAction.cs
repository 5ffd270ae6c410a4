/// <summary>
/// Enum with no members, so only its default zero exists.
/// </summary>
public enum MessageAction
{
}

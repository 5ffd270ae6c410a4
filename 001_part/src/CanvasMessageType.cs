/// <summary>
/// Canvas message kinds; ACTION sets the local player's canvas action text.
/// </summary>
public enum CanvasMessageType
{
    ACTION
}

/// <summary>
/// Helpers for the client side.
/// </summary>
public static class ClientUtils
{
}

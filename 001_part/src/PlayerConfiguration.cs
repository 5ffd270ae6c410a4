using PuzzleEQ;

/// <summary>
/// A player's own settings; the hand starts as the player settings' preferred one.
/// </summary>
[System.Serializable]
public class PlayerConfiguration
{
    public PreferredController controller = PlayerSettings.controller;
}

namespace PuzzleEQ
{
    /// <summary>
    /// The player's defaults: move speed per input device, the selector's pause on mobile and the preferred XR hand.
    /// </summary>
    public static class PlayerSettings
    {
        public static float defaultMobileMoveSpeed = 6f;
        public static float defaultDesktopMoveSpeed = 10f;
        public static float defaultXRMoveSpeed = 15f;
        public static float puzzlePieceSelectorSpeed = 0.25f;
        public static PreferredController controller = PreferredController.RIGHT;
    }
}

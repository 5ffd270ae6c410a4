namespace PuzzleEQ
{
    /// <summary>
    /// Puzzle-wide limits and volume.
    /// </summary>
    public static class PuzzleSettings
    {
        public static int maxPuzzlePiecesToEnable = 24;
        public static float puzzleVolume = 0.5f;
    }
}

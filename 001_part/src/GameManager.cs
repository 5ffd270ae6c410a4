namespace PuzzleEQ
{
    /// <summary>
    /// Game-wide state and the settings' enums.
    /// </summary>
    public static class GameManager
    {
        public enum GameStates
        {
            None,
            Start,
            Loading,
            Playing,
            Paused,
            Peeking
        }

        public enum Mode
        {
            NONE,
            NORMAL,
            JIGSAW,
            TIMED,
            BATTLE,
            BATTLE_TIMED,
            BATTLE_JIGSAW,
            BIG_BATTLE_HOST,
            SHOP
        }

        /// <summary>
        /// DISABLED is play without training.
        /// </summary>
        public enum TrainingMode
        {
            DISABLED,
            PUZZLE,
            PUZZLEPIECE
        }

        /// <summary>
        /// A piece to train on: the part after "___" names its prefab id, with "__" for ".".
        /// </summary>
        public enum TrainingPuzzlePiece
        {
            None,
            PUZZLE__001___PIECE__001,
            PUZZLE__001___PIECE__002,
            PUZZLE__001___PIECE__003,
            PUZZLE__001___PIECE__004,
            PUZZLE__001___PIECE__005,
            PUZZLE__001___PIECE__006
        }

        public enum InputDeviceType
        {
            Desktop,
            Mobile,
            XR
        }

        public enum PlayersPerMatch
        {
            DISABLED,
            ONE_PLAYER,
            TWO_PLAYER,
            THREE_PLAYER,
            FOUR_PLAYER,
            FIVE_PLAYER
        }

        /// <summary>
        /// The most puzzle pieces a puzzle may have for that many players.
        /// </summary>
        public enum PuzzlePieceCount
        {
            ONE_PLAYER = 48,
            TWO_PLAYER = 24,
            THREE_PLAYER = 20,
            FOUR_PLAYER = 16,
            FIVE_PLAYER = 12
        }

        public static GameStates gameState;
        public static TrainingMode trainingMode = TrainingMode.DISABLED;
        public static TrainingPuzzlePiece trainingPuzzlePiece = TrainingPuzzlePiece.None;
    }
}

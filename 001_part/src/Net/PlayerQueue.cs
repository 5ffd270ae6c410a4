using System.Collections.Generic;
using PuzzleEQ;

namespace Net.Shared
{
    /// <summary>
    /// The clients waiting in the lobby for a game of one mode.
    /// </summary>
    public class PlayerQueue
    {
        public GameManager.Mode mode;
        public int playersPerMatch;
        public List<ulong> clientIds = new List<ulong>();

        public bool isFull { get { return clientIds.Count >= playersPerMatch; } }
    }
}

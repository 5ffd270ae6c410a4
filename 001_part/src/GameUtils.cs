using System.Collections.Generic;

namespace PuzzleEQ
{
    public static class GameUtils
    {
        /// <summary>
        /// Shuffles the list in place (Fisher-Yates) and returns it.
        /// </summary>
        public static List<T> Shuffle<T>(List<T> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                T swap = list[i];
                list[i] = list[j];
                list[j] = swap;
            }
            return list;
        }
    }
}

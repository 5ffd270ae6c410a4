using System.Diagnostics;
using PuzzleEQ;

namespace Net.Helpers
{
    /// <summary>
    /// Starts a dedicated game server process with its port, players per match, mode and access key.
    /// </summary>
    public static class ServerLauncher
    {
        public static void Start(string serverExePath, ushort port, int players, GameManager.Mode mode, string access)
        {
            Process.Start(new ProcessStartInfo(serverExePath, $"-port {port} -players {players} -mode {mode} -access {access}")
            {
                UseShellExecute = false
            });
        }
    }
}

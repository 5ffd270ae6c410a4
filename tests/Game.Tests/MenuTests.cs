/*
 * Starts the Menu scene in this process and checks that it becomes a host on SetupUI's host port,
 * with the main canvas showing and the game canvas hidden.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MenuTests
{
    [Fact]
    public void MenuStartsAHostAndShowsTheMainCanvas()
    {
        World.Start("Menu");
        World.Until(() => Play.Canvas() == "MAIN");
        Assert.True(NetworkManager.Singleton.IsHost);
        Assert.Equal("Menu", SceneManager.GetActiveScene().name);
        Assert.Equal(SetupUI.Singleton.hostPort, NetworkManager.Singleton.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>().ConnectionData.Port);
        Assert.False(World.Player.canvasActions.gameCanvas.activeSelf);
    }
}

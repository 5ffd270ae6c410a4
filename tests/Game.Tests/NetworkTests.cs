/*
 * Runs separate server, lobby and menu processes through Run beside the in-process World, and
 * checks client approval, matching, refused keys and the lobby's hand-off to a game server by
 * waiting on text those processes print, such as "clients 1 matches 1". Each test method uses its
 * own ports, from 7801 to 7807, and disposes its processes with using blocks.
 */
using System;
using System.IO;
using System.Net.Sockets;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class NetworkTests
{
    /// <summary>
    /// Every test calls this first: it starts the Menu scene in this process, then returns
    /// Run.Keys(), the folder the processes get as --keyPath and where the lobby test writes its
    /// server script.
    /// </summary>
    static string Keys()
    {
        World.Start("Menu");
        return Run.Keys();
    }

    [Fact]
    public void ServerApprovesAndMatchesAClientAndEndsTheMatchWhenItLeaves()
    {
        string keys = Keys();
        using Run server = new Run(keys, "Server", "-port", "7801", "-players", "2", "-mode", "NORMAL", "-access", "server-key",
            "--keyPath", keys + "/", "--clientAccessKey", "client-key", "--enigmaUrl", World.enigmaUrl);
        // A two-player server with no one joined yet reports no clients and no matches.
        Assert.True(server.WaitFor("clients 0 matches 0 | muted"));

        // This in-process client uses the key the server expects and port 7801, so it is approved
        // and ends up in the Server scene with its game canvas.
        World.Start("Client", "--clientAccessKey", "client-key", "--address", Chain.player, "--lobbyPort", "7801");
        World.Until(() => World.Player != null && Play.Canvas() == "GAME");
        Assert.Equal("Server", SceneManager.GetActiveScene().name);
        Assert.True(server.WaitFor("clients 1 matches 1"));

        // The wait below is handed the output count from before the shutdown, since "clients 0
        // matches 0" was already printed at start-up and would otherwise match at once.
        int printed = server.Printed;
        NetworkManager.Singleton.Shutdown();
        Assert.True(server.WaitFor("clients 0 matches 0", 20, printed));
    }

    [Fact]
    public void AWrongClientKeyIsRefusedAndTheClientGoesBackToTheMenu()
    {
        string keys = Keys();
        using Run server = new Run(keys, "Server", "-port", "7802", "-players", "1", "-mode", "NORMAL", "-access", "server-key",
            "--keyPath", keys + "/", "--clientAccessKey", "client-key");
        Assert.True(server.WaitFor("[Server] server"));

        // With a key the server doesn't accept, the client is refused and comes back to the Menu
        // scene as a host.
        World.Start("Client", "--clientAccessKey", "wrong", "--lobbyPort", "7802");
        World.Until(() => SceneManager.GetActiveScene().name == "Menu" && NetworkManager.Singleton.IsHost);
        // A one-second wait in which the server must not report a client.
        Assert.False(server.WaitFor("clients 1", 1));
    }

    [Theory]
    [InlineData("Server")]
    [InlineData("Lobby")]
    [InlineData("Shop")]
    public void AServerQuitsWithAWrongAccessKey(string scene)
    {
        // Each scene given a wrong access key must quit; the same port 7803 serves as its own,
        // lobby and shop port.
        string keys = Keys();
        using Run server = new Run(keys, scene, "-port", "7803", "-access", scene.ToLower() + "-key-wrong", "--keyPath", keys + "/",
            "--lobbyPort", "7803", "--shopPort", "7803");
        Assert.True(server.WaitFor("Application.Quit"));
        // Once it has quit, nothing may still accept connections on 7803.
        Assert.ThrowsAny<SocketException>(() => new TcpClient("127.0.0.1", 7803));
    }

    [Fact]
    public void TheLobbyHandsAFullQueueOnToTheGameServerItStarts()
    {
        string keys = Keys();
        string serverBuild = Path.Combine(keys, "server.sh");
        // The lobby starts game servers through this script, which runs the Server scene with the
        // client key and Enigma URL the tests use.
        File.WriteAllText(serverBuild, $"#!/bin/sh\nexec {Run.example} Server \"$@\" --clientAccessKey client-key --enigmaUrl {World.enigmaUrl}\n");
        File.SetUnixFileMode(serverBuild, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using Run lobby = new Run(keys, "Lobby", "-access", "lobby-key", "--lobbyPort", "7804", "--clientAccessKey", "client-key",
            "--serverExePath", serverBuild);
        Assert.True(lobby.WaitFor("[Lobby] server"));
        int printed;
        // A first client joins the queue and exits with its using block, so the lobby must count
        // it out before the real queue forms.
        using (Run leaver = new Run(keys, "Menu", "--lobbyPort", "7804", "--clientAccessKey", "client-key", "--hostPort", "7807"))
        {
            Assert.True(leaver.WaitFor("canvas MAIN"));
            leaver.Input("BATTLE");
            Assert.True(lobby.WaitFor("clients 1"));
            printed = lobby.Printed;
        }
        Assert.True(lobby.WaitFor("clients 0", 20, printed));

        using Run other = new Run(keys, "Menu", "--lobbyPort", "7804", "--clientAccessKey", "client-key", "--hostPort", "7806");
        Assert.True(other.WaitFor("canvas MAIN"));
        other.Input("BATTLE");
        // Waiting from the count taken after the first "clients 1" means only the second client's
        // join can match.
        Assert.True(lobby.WaitFor("clients 1", 20, printed));

        World.Start("Menu", "--lobbyPort", "7804", "--clientAccessKey", "client-key");
        World.Until(() => Play.Canvas() == "MAIN");
        SetupUI.Singleton.InitializeGameMode(GameManager.Mode.BATTLE);
        World.Until(() => SceneManager.GetActiveScene().name == "Lobby" && NetworkManager.Singleton.IsConnectedClient);
        // While queued in the lobby, the in-process client has no player object.
        Assert.Null(World.Player);
        try
        {
            // With two queued, the lobby starts a game server on 7805 and moves both clients to
            // it.
            World.Until(() => SceneManager.GetActiveScene().name == "Server" && Play.Canvas() == "GAME", 30);
            Assert.Contains("client 127.0.0.1:7805 ", Play.Status());
            Assert.True(other.WaitFor("[Server] client 127.0.0.1:7805 | canvas GAME"));
            Assert.True(lobby.WaitFor("[Server] server 127.0.0.1:7805 | canvas  | clients 2 matches 1"));
        }
        finally
        {
            // The game server was started by the lobby, not by a Run here, so it is killed by its
            // port even when an assertion fails.
            Run.KillServer(7805);
        }
    }
}

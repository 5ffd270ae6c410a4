/*
 * Networked player entry point. It picks which object represents the player (agent, XR or
 * standard) and wires it into match, lobby and scene state. On Server and Host scenes a
 * server-written matchId is watched. Each change reports activation directly on a host or through
 * a server RPC, which marks the owner's pooled object as spawned. Start sets the game to Playing,
 * passes the match id to the player object and activates it. Spawn adjusts XR cameras and, in the
 * Server scene, asks the server to queue the client. Despawn of the local player in Server or Host
 * removes it from the level queue.
 */
using Net.Shared;
using Newtonsoft.Json;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using UnityEngine.SceneManagement;

using PuzzleEQ;

public class Puzzlers : NetworkBehaviour
{
    [Header("Puzzler Settings")]
    public Color highlight = Color.clear;

    public GameObject XRPrefab;
    public GameObject playerPrefab;
    public GameObject agentPrefab;

    public bool isAgent = false;

    // networked variables
    public NetworkVariable<FixedString128Bytes> matchId = new NetworkVariable<FixedString128Bytes>(
        new FixedString128Bytes(),
        NetworkVariableReadPermission.Everyone,
        NetworkVariableWritePermission.Server
    );
    [HideInInspector]
    public bool isSearchingForMatch = false;

    /// <summary>
    /// The agent flag wins over device type. Otherwise XR devices get XRPrefab and every other
    /// device gets playerPrefab.
    /// </summary>
    public GameObject playerObject
    {
        get
        {
            if (isAgent) return agentPrefab;
            return SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR ? XRPrefab : playerPrefab;
        }
    }
    /// <summary>
    /// This always reads through the local player's Puzzlers, not this instance, so every instance
    /// returns the same CanvasActions. An unassigned reference yields null; other exceptions
    /// propagate.
    /// </summary>
    public CanvasActions canvasActions
    {
        get {
            try {
                return NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().GetComponent<Puzzlers>().playerObject.GetComponent<CanvasActions>();
            } catch (UnassignedReferenceException) {}
            return null;
        }
    }

    private void Awake()
    {

    }

    private void OnEnable()
    {
        string sceneName = SceneManager.GetActiveScene().name;
        switch (sceneName) {
            case "Server":
            case "Host":
                // Only the Server and Host scenes listen for matchId changes; OnDisable applies
                // the same scene test before unsubscribing.
                matchId.OnValueChanged += DetectMatchIdChange;
                break;
        }
    }

    private void OnDisable()
    {
        string sceneName = SceneManager.GetActiveScene().name;
        switch (sceneName) {
            case "Server":    
            case "Host":
                matchId.OnValueChanged -= DetectMatchIdChange;
                break;
        }
    }

    private void DetectMatchIdChange(FixedString128Bytes previousValue, FixedString128Bytes newValue)
    {
        // A host handles activation locally, and a pure client forwards it by RPC. A dedicated
        // server (IsServer but not IsHost, not a client) does neither.
        if (IsServer && IsHost) {
            DetectPuzzlerActivation(NetworkObject.NetworkObjectId, matchId.Value.ToString());
            return;
        }

        if (IsClient) DetectPuzzlerActivationServerRpc(NetworkObject.NetworkObjectId, matchId.Value.ToString());
    }

    /// <summary>
    /// With ownership not required, any client can invoke this for any object id.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    void DetectPuzzlerActivationServerRpc(ulong _owner, string _matchId)
    {
        DetectPuzzlerActivation(_owner, _matchId);
    }

    private void DetectPuzzlerActivation(ulong _owner, string _matchId)
    {
        // On mobile the settings button appears on every instance in the Host scene, but only for
        // the local player in the Server scene.
        if (SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.Mobile) {
            if (
                SceneManager.GetActiveScene().name == "Host" || 
                (SceneManager.GetActiveScene().name == "Server" && IsLocalPlayer)
            ) {
                canvasActions.canvasSettingsButton.SetActive(true);
            }
        }

        try {
            // If no pooled object has this owner id, Find returns null, and the resulting
            // NullReferenceException is only logged.
            LevelManager.Singleton.pooledObjects.Find(x => x.ownerId == _owner).spawned = true;
        } catch (System.NullReferenceException e) {
            Debug.Log(e.ToString());
        }
    }

    void Start()
    {
        // Every instance that starts sets the shared game state to Playing, whether local or
        // remote.
        GameManager.gameState = GameManager.GameStates.Playing;

        // Setup runs for spawned objects, and also for a local player on a non-server even before
        // it is spawned.
        if (
            GetComponent<NetworkObject>().IsSpawned || 
            (!IsServer && IsLocalPlayer)
        ) {
            if (playerObject.TryGetComponent<PuzzlerController>(out var controller)) {
                controller.matchId = matchId.Value.ToString();

                // Remote players keep their object but lose their AudioListener, leaving the local
                // one as the listener.
                if (controller.audioListener != null && !IsLocalPlayer) {
                    controller.audioListener.enabled = false;
                }
            }

            playerObject.SetActive(true);
        }
    }

    void Update()
    {

    }

    [ServerRpc(RequireOwnership = false)]
    private void NetworkSpawnServerRpc(ulong lobbyClientId, ulong clientId)
    {
        // Runs on the server and queues the pair of lobby and network client ids.
        SetupUI.Singleton.AddQueuePosition(new QueuePosition {
            lobbyClientId = lobbyClientId,
            clientId = clientId,
        });
    }

    public override void OnNetworkSpawn()
    {
        if (SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR) {
            // The camera fader is hidden on spawn for XR; OnNetworkDespawn turns it back on for
            // the local player.
            SceneFader.Singleton.cameraFader.SetActive(false);

            if (!IsLocalPlayer) {
                foreach (Transform child in playerObject.transform) {
                    // MainCamera-tagged children of a remote player's object are disabled, so that
                    // camera doesn't render on this client.
                    if (child.gameObject.tag == "MainCamera") {
                        child.gameObject.SetActive(false);
                    }
                }
            }
        }

        try {
            string sceneName = SceneManager.GetActiveScene().name;
            switch (sceneName) {
                case "Server":
                    if (IsClient) {
                        canvasActions.canvasActionText.SetText("Creating Match...");
                        // A non-host client asks the server to queue it, sending its lobby server
                        // id and its own client id. A host skips this.
                        if (!IsHost) NetworkSpawnServerRpc(LobbyManager.Singleton.serverClientId, NetworkManager.Singleton.LocalClientId);
                    }
                    break;

                case "Lobby":
                    if (IsClient) {
                        Debug.Log("Client spawned in Lobby");
                    }
                    break;
            }
        } catch (System.NullReferenceException) {}
    }

    public override void OnNetworkDespawn()
    {
        if (IsLocalPlayer) {

            if (SetupUI.Singleton.inputDeviceType == GameManager.InputDeviceType.XR) {
                SceneFader.Singleton.cameraFader.SetActive(true);
            }

            try {
                string sceneName = SceneManager.GetActiveScene().name;
                switch (sceneName) {
                    case "Server":
                    case "Host":
                            // Only the local player reaches here, so OwnerClientId is this
                            // client's own id.
                            LevelManager.Singleton.RemovePlayerFromQueue(NetworkObject.OwnerClientId);
                        break;
                }
            } catch (System.NullReferenceException) {}
        }
    }
}

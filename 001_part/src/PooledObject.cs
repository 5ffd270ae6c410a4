using Unity.Netcode;

/// <summary>
/// The bookkeeping of one networked object the level uses: what it is, whose it is and in which match.
/// </summary>
public class PooledObject
{
    public string prefabId;
    public ulong clientId;
    public PoolObjectTypes type;
    public string address;
    public NetworkObject networkObject;
    public ulong ownerId;
    public string matchId = "";
    public bool spawned;
}

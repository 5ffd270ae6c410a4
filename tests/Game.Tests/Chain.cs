/// <summary>
/// The chain stand-in the tests use: ganache's deterministic accounts 0 (Enigma's) and 1 (a player's).
/// </summary>
static class Chain
{
    public const string enigmaKey = "0x4f3edf983ac636a65a842ce7c78d9aa706d3b113bce9c46f30d7d21715b23b1d";
    public const string enigmaAccount = "0x90F8bf6A479f320ead074411a4B0e7944Ea8c9C1";
    public const string player = "0xFFcf8FDEE72ac11b5c542428B35EEF5769C409f0";
    public static readonly string url = System.Environment.GetEnvironmentVariable("CHAIN_URL") ?? "http://127.0.0.1:8545";
    public static readonly string addresses = System.Environment.GetEnvironmentVariable("CHAIN_ADDRESSES");
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The player's side of the maker's Enigma services: the player's data, the PUZZLR tokens the player owns and
/// purchases of shop tokens.
/// </summary>
public class Enigma : MonoBehaviour
{
    // SINGLETON
    public static Enigma SharedInstance;
    public static Enigma Singleton { get { return SharedInstance; } }

    [Serializable]
    private class ShopCache
    {
        public string address;
        public List<PUZZLRBalance> balances = new List<PUZZLRBalance>();
    }

    private void Awake()
    {
        SharedInstance = this;
    }

    public PlayerData GetPlayerData()
    {
        return SetupUI.Singleton.GetPlayerData();
    }

    /// <summary>
    /// Reads the tokens the player's address owns from the chain into the puzzle box, then shows its boxes.
    /// </summary>
    public void GetPUZZLRBalance()
    {
        StartCoroutine(PUZZLRContract.Singleton.GetPUZZLRBalance(GetPlayerData().address, balances =>
        {
            PuzzleBox.Singleton.ownedTokens = balances;
            PuzzleBox.Singleton.DisplayAvailablePuzzles();
        }));
    }

    /// <summary>
    /// Shows the shop's tokens with the address' balances, from the shop cache while it is younger than the
    /// refresh timeout and kept for that address, else from the chain (and then cached).
    /// </summary>
    public void QueryBalancesFromCache(string address)
    {
        string cacheFile = SetupUI.Singleton.shopCache;
        if (File.Exists(cacheFile) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile)).TotalMilliseconds < SetupUI.Singleton.shopCacheRefreshTimeout)
        {
            ShopCache cache = JsonUtility.FromJson<ShopCache>(File.ReadAllText(cacheFile));
            if (cache.address == address)
            {
                PuzzleBox.Singleton.DisplayShopTokens(cache.balances);
                return;
            }
        }

        StartCoroutine(PUZZLRContract.Singleton.GetPUZZLRBalance(address, balances =>
        {
            File.WriteAllText(cacheFile, JsonUtility.ToJson(new ShopCache { address = address, balances = balances }));
            PuzzleBox.Singleton.DisplayShopTokens(balances);
        }));
    }

    /// <summary>
    /// Asks Enigma to sell the cart's tokens to the player's address.
    /// </summary>
    public Task PurchaseAsset(List<BigInteger> cart, ulong clientId)
    {
        PUZZLRContract.Singleton.PurchasePUZZLR(GetPlayerData().address, cart);
        return Task.CompletedTask;
    }
}

/*
 * Drives the shop end to end across two processes. A separate example process serves the shop on a
 * given port. This process starts the Menu against that port, writes an encrypted player data file
 * and opens the shop. Tests then read the puzzle box pieces' owned flags, button states and cart
 * label, and capture the encrypted purchase request the game prints. Each test passes its own
 * port.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShopTests
{
    /// <summary>
    /// A shop server, and this process as a player with a player data file who goes to the shop from the menu.
    /// </summary>
    static Run Shop(int port, Action beforeShop = null)
    {
        // A first Menu start brings up SecurityManager, which Run.Keys needs to encrypt the key
        // files before the server reads them.
        World.Start("Menu");
        string keys = Run.Keys();
        Run shop = new Run(keys, "Shop", "-access", "shop-key", "--keyPath", keys + "/", "--shopPort", port.ToString(), "--clientAccessKey", "client-key");
        // Waits for the server's ready line before the client is pointed at the port.
        Assert.True(shop.WaitFor("[Shop] server"));
        World.Start("Menu", "--shopPort", port.ToString(), "--clientAccessKey", "client-key", "--blockchain", Chain.url,
            "--contractAddresses", Chain.addresses, "--enigmaUrl", World.enigmaUrl);
        World.Until(() => Play.Canvas() == "MAIN");
        // The player data file lives beside the shop cache: its path is the cache path with
        // chain.json swapped for player.dat. It holds the player's address, encrypted with the
        // same SecurityManager.
        File.WriteAllText(SetupUI.Singleton.shopCache.Replace("chain.json", "player.dat"),
            SecurityManager.Singleton.AESEncryption(JsonUtility.ToJson(new PlayerData { address = Chain.player })));
        // The hook runs after the Menu is up and before the shop opens, so a test can seed files
        // the shop reads.
        beforeShop?.Invoke();
        Play.Input("shop");
        // The shop counts as ready only once four pieces exist and every one has its texture
        // loaded.
        World.Until(() => PuzzleBox.Singleton != null && Pieces().Length == 4 && Pieces().All(x => x.rawImage.texture != null));
        return shop;
    }

    /// <summary>
    /// Reads each child's PuzzleBoxPiece in sibling order; these are the indexes the tests pair
    /// with the "piece n" inputs.
    /// </summary>
    static PuzzleBoxPiece[] Pieces() => PuzzleBox.Singleton.puzzleBoxPiecesTransform.Cast<Transform>().Select(x => x.GetComponent<PuzzleBoxPiece>()).ToArray();

    static string Label => PuzzleBox.Singleton.buyButtonText.text;

    [Fact]
    public void TheShopMarksOwnedTokensAndBuysTheCart()
    {
        using Run shop = Shop(7811);
        // On the chain the player owns three of the four tokens in this box, so three pieces are
        // marked owned and only the fourth stays clickable.
        Assert.Equal(2, PuzzleBox.Singleton.puzzleBoxTransform.childCount);
        Assert.Equal(new[] { true, true, true, false }, Pieces().Select(x => x.owned));
        Assert.Equal(new[] { false, false, false, true }, Pieces().Select(x => x.button.interactable));

        // Piece 3 goes in the cart, then box 1 loads two pieces, none owned. Adding piece 0 there
        // makes a cart of two that spans both boxes.
        Play.Input("piece 3");
        Play.Input("box 1");
        World.Until(() => Pieces().Length == 2 && Pieces().All(x => x.button.interactable));
        Play.Input("piece 0");
        Assert.Equal("Buy (2)", Label);

        // Buy prints a URL whose encreq parameter is the URL-escaped encrypted request. Decrypting
        // it must give the player's address and both cart tokens, 10003 and 10004.
        string encreq = Uri.UnescapeDataString(World.Printed(() => Play.Input("buy")).Split("&encreq=")[1].Trim());
        string request = SecurityManager.Singleton.AESDecryption(encreq);
        Assert.Contains("address='" + Chain.player + "'", request);
        Assert.Contains("tokens=[10003,10004]", request);
    }

    [Fact]
    public void TheCartLabelFollowsTheCartAndAnEmptyCartBuysNothing()
    {
        using Run shop = Shop(7812);
        // Clicking an owned piece adds nothing. Clicking piece 3 twice puts it in and takes it
        // out. The label reads "Cart (n)" when the cart is empty and "Buy (n)" when it is not.
        Play.Input("piece 0");
        Assert.Equal("Cart (0)", Label);
        Play.Input("piece 3");
        Assert.Equal("Buy (1)", Label);
        Assert.Equal(Color.green, Pieces()[3].button.GetComponent<Image>().color);
        Play.Input("piece 3");
        Assert.Equal("Cart (0)", Label);

        // With an empty cart, buy plus half a second of frames must print no OpenURL line.
        Assert.DoesNotContain("OpenURL", World.Printed(() =>
        {
            Play.Input("buy");
            PlayerLoop.Run(0.5f);
        }));
    }

    [Fact]
    public void BalancesComeFromTheCacheUntilItIsOlderThanTheRefreshTimeout()
    {
        string cache = null;
        using Run shop = Shop(7813, () =>
        {
            // The cache is written before the shop opens and lists only token 10003, so ownership
            // follows the cache, not the chain.
            cache = SetupUI.Singleton.shopCache;
            File.WriteAllText(cache, "{\"address\":\"" + Chain.player + "\",\"balances\":[{\"tokenId\":10003,\"quantity\":1}]}");
        });
        Assert.Equal(new[] { false, false, false, true }, Pieces().Select(x => x.owned));

        // Backdating the write time by exactly the refresh timeout makes the cache count as stale.
        // Reopening box 0 then refetches from the chain, marks the first three pieces owned, and
        // rewrites the cache with 10002 among the balances.
        File.SetLastWriteTimeUtc(cache, DateTime.UtcNow.AddMilliseconds(-SetupUI.Singleton.shopCacheRefreshTimeout));
        Play.Input("box 0");
        World.Until(() => Pieces().Length == 4 && Pieces()[0].owned);
        Assert.Equal(new[] { true, true, true, false }, Pieces().Select(x => x.owned));
        Assert.Contains("10002", File.ReadAllText(cache));
    }
}

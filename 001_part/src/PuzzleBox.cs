/*
 * Drives a token shop UI. It creates one viewer per available box, keeps the chosen box in
 * currentuuid, and builds a tile for each piece of that box. A tile is marked owned when the given
 * balances hold its id, or shown as selected when the cart already has it. The cart is a list of
 * token ids that the piece tiles reach through the static singleton; it sets the buy button label
 * and is sent, with the local player's client id, in the purchase request.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using System.Numerics;
using TMPro;
using System.Linq;

public class PuzzleBox : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so when more than one instance exists the one whose Awake ran last is the
    /// one returned.
    /// </summary>
    public static PuzzleBox SharedInstance;

    public GameObject puzzleBoxPrefab;

    public GameObject puzzleBoxPiecePrefab;

    public Transform puzzleBoxTransform;

    public Transform puzzleBoxPiecesTransform;

    public Button buyButton;

    public TextMeshProUGUI buyButtonText;

    public PUZZLRBox[] availableTokens;

    [SerializeField]
    public List<PUZZLRBalance> ownedTokens;

    /// <summary>
    /// Each id appears at most once, because AddPUZZLRToCart skips ids it already holds.
    /// </summary>
    public List<BigInteger> cart = new List<BigInteger>();

    /// <summary>
    /// Empty until the first box is displayed; DisplayAvailablePuzzles uses the empty value to pick
    /// a default box.
    /// </summary>
    private string currentuuid = "";

    public static PuzzleBox Singleton {
        get {
            return SharedInstance;
        }
    }

    private void Awake()
    {
        SharedInstance = this;
    }

    void Start() {
        GetAvailableTokens();
    }

    public void AddPUZZLRToCart(BigInteger tokenId) {
        // Adding the same id twice changes nothing; for example, adding 3, then 5, then 3 again
        // leaves two ids and the label "Buy (2)".
        if (!cart.Contains(tokenId))
        {
            cart.Add(tokenId);

            buyButtonText.SetText("Buy (" + cart.Count.ToString() + ")");
        }
    }

    public void RemovePUZZLRFromCart(BigInteger tokenId) {
        // Removing an id that is not in the cart does nothing, but the label below is still
        // refreshed.
        cart.Remove(tokenId);

        if (cart.Count == 0)
        {
            buyButtonText.SetText("Cart (" + cart.Count.ToString() + ")");
        }
        else
        {
            buyButtonText.SetText("Buy (" + cart.Count.ToString() + ")");
        }
    }

    // Attempt to buy from the contract
    public async void BuyPUZZLR() {
        // With an empty cart no purchase request is made.
        if (cart.Count > 0)
        {
            await Enigma.Singleton.PurchaseAsset(cart, NetworkManager.Singleton.SpawnManager.GetLocalPlayerObject().OwnerClientId);
        }
    }

    void Update()
    {
    }

    public async void GetAvailableTokens() {
        Enigma.Singleton.GetPUZZLRBalance();
    }

    public void DisplayAvailablePuzzles()
    {
        foreach (PUZZLRBox puzzlrBox in availableTokens)
        {
            GameObject go = Instantiate(puzzleBoxPrefab, puzzleBoxTransform);

            if (go.TryGetComponent<PuzzleViewer>(out PuzzleViewer pv))
            {
                pv.uuid = puzzlrBox.uuid;
                pv.puzzleText.SetText("test");

                StartCoroutine(pv.LoadImage());

                go.SetActive(true);

                // Only the first box that has a PuzzleViewer becomes current, and only when no box
                // was chosen before; later boxes are listed without changing the selection.
                if (string.IsNullOrEmpty(currentuuid)) {
                    currentuuid = puzzlrBox.uuid;

                    DisplayAvailableTokens(puzzlrBox.uuid);
                }
            }
        }
    }

    public void ResetAvailableTokens()
    {
        // Destroy already created assets
        foreach (Transform child in puzzleBoxPiecesTransform)
        {
           // Clears the old piece tiles so that showing a box again does not pile new tiles on top
           // of earlier ones.
           Destroy(child.gameObject);
        }
    }

    public void ResetCart()
    {
        cart.Clear();

        // After Clear the count is 0, so this call only resets the label to "Cart (0)"; removing 0
        // from an empty list changes nothing.
        RemovePUZZLRFromCart(0);
    }

    public void DisplayAvailableTokens()
    {
        // Reset comes first, so the tiles built for the new query replace the old ones instead of
        // being added to them.
        ResetAvailableTokens();

        DisplayAvailableTokens(currentuuid);
    }

    public void DisplayAvailableTokens(string uuid) {
        if (uuid != currentuuid) {
            currentuuid = uuid;
        }

        PlayerData playerData = Enigma.Singleton.GetPlayerData();

        // The balances are looked up by the player's address; the chosen box is whatever
        // currentuuid holds at this point.
        Enigma.Singleton.QueryBalancesFromCache(playerData.address);
    }

    /// <summary>
    /// Builds the tiles for the box whose uuid matches currentuuid, using the balances passed in
    /// and not the ownedTokens field.
    /// </summary>
    public void DisplayShopTokens(List<PUZZLRBalance> ownedTokens) {
        // ReSharper disable once PossibleNullReferenceException

        PUZZLRBoxItem[] pieces = availableTokens.ToList().Find(x => x.uuid == currentuuid).pieces;

        foreach (PUZZLRBoxItem token in pieces)
        {
            GameObject go = Instantiate(puzzleBoxPiecePrefab, puzzleBoxPiecesTransform);

            if (go.TryGetComponent<PuzzleBoxPiece>(out PuzzleBoxPiece pbp))
            {
                pbp.uri = SetupUI.Singleton.enigmaUrl + "images/pieces/" + currentuuid + "/" + token.image;
                pbp.tokenName = token.name;
                pbp.tokenDescription = token.description;
                pbp.tokenId = token.id;

                // Ownership is checked before the cart, so an owned piece is never shown as
                // selected even if its id is in the cart.
                if (ownedTokens.Find(x => x.tokenId == token.id) != null) {
                    pbp.owned = true;
                } 

                else if (cart.Contains(token.id)) 
                {
                    pbp.SetButtonSelected();
                }

                StartCoroutine(pbp.LoadImage());
            }

            go.SetActive(true);
        }
    }

    public void ShowPuzzleBox() {
        GetAvailableTokens();
    }

    private void OnEnable()
    {
    }
}

[System.Serializable]
public class PUZZLRBoxItem {
    public int id;
    public string name;
    public string description;
    public string image;
}

[System.Serializable]
public class PUZZLRBox {
    public string uuid;

    [SerializeField]
    public PUZZLRBoxItem[] pieces;
}

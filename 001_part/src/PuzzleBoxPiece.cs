/*
 * A single shop tile for one token. The tile keeps its button disabled until its image has
 * downloaded, and it stays disabled for pieces that are already owned. Clicking the button toggles
 * the token id in the shared PuzzleBox cart and tints the button green while the id is in the
 * cart. The button's first colour is saved so that deselecting can restore it.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System;
using TMPro;
using System.Numerics;

public class PuzzleBoxPiece : NetworkBehaviour
{
    public string tokenName;

    public string tokenDescription;

    public int tokenId;

    public string uri;

    public RawImage rawImage;

    public Button button;

    public bool owned;

    public List<BigInteger> tokens;

    Color originalColor;

private void Awake()
    {
        // Saved before anything can turn the button green, so that deselecting returns it to its
        // colour in the prefab.
        originalColor = button.GetComponent<Image>().color;
    }
    
    private void Start()
    {
        // The button stays disabled until LoadImage succeeds.
        button.interactable = false;
    }

    public void HideImage()
    {
        gameObject.SetActive(false);

        button.interactable = false;

        Color color = new Color32(0, 0, 0, 0);
        // Sets only the alpha to 0, leaving the RGB tint, so the image is fully transparent.
        rawImage.color = new Color(rawImage.color.r, rawImage.color.g, rawImage.color.b, color.a);
    }

    public IEnumerator LoadImage()
    {
        // The object is activated first, because a coroutine needs an active object.
        gameObject.SetActive(true);

        using UnityWebRequest www = UnityWebRequestTexture.GetTexture(uri);

        // Wait for download to complete
        yield return www.SendWebRequest();

        // Apply the downloaded texture to the raw image of this object
        if (www.result != UnityWebRequest.Result.Success)
        {
            // If the download fails, the texture stays unset and the button stays disabled.
            Debug.Log(www.error);
        }
        else
        {
            Texture texture = ((DownloadHandlerTexture)www.downloadHandler).texture;

            Color color = new Color32(0, 0, 0, 255);

            rawImage.texture = texture;
            // Color32 alpha 255 becomes 1.0 in Color, so the image turns fully opaque while its
            // RGB tint is kept.
            rawImage.color = new Color(rawImage.color.r, rawImage.color.g, rawImage.color.b, color.a);
            
            if (!owned) {
                button.interactable = true;
            } else
            {
                button.interactable = false;
            }
        }
    }

    public void BuyPUZZLR()
    {
        // The int tokenId is converted to BigInteger, and Contains compares by value, so it
        // matches ids that PuzzleBox stored.
        if (PuzzleBox.Singleton.cart.Contains(tokenId))
        {
            button.GetComponent<Image>().color = originalColor;

            PuzzleBox.Singleton.RemovePUZZLRFromCart(tokenId);
        }
        else
        {
            SetButtonSelected();

            PuzzleBox.Singleton.AddPUZZLRToCart(tokenId);
        }
    }

    public void SetButtonSelected()
    {
        button.GetComponent<Image>().color = Color.green;
    }

    void Update()
    {
        
    }

    public void PieceOwned()
    {

    }
}

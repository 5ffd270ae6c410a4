/*
 * Shows a puzzle's preview image and filters the puzzle box tokens for the puzzle whose uuid is
 * set on this component. LoadImage is a coroutine that activates the object, downloads the PNG
 * from the configured base URL and puts it on the RawImage.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using Unity.Collections;
using UnityEngine.SceneManagement;
using static PuzzleEQ.PlayerSettings;

public class PuzzleViewer : MonoBehaviour
{
    public string uuid;
    public TextMeshProUGUI puzzleText;
    public GameObject puzzleObject;
    public RawImage rawImage;
    public IEnumerator LoadImage()
    {
        gameObject.SetActive(true);
        var url = SetupUI.Singleton.enigmaUrl + "images/pieces/" + uuid + "/puzzle.png";
        using UnityWebRequest www = UnityWebRequestTexture.GetTexture(url);

        yield return www.SendWebRequest();
        // On failure, only the uuid and the error are logged, and the previous texture stays.
        if(www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log("missing image uuid: " + uuid);
            Debug.Log(www.error);
        }
        else{
            Texture myTexture = DownloadHandlerTexture.GetContent(www);
            Color col;
            col = new Color32(0, 0, 0, (255));

            rawImage.texture = myTexture;
            // Keeps the image's RGB tint and sets alpha to full, since a Color32 alpha of 255
            // converts to 1.
            rawImage.color = new Color(rawImage.color.r,rawImage.color.g,rawImage.color.b,col.a);
        }

    }

    public void FilterAvailableTokens()
    {
        // Clears the token filter before showing tokens for this uuid.
        PuzzleBox.Singleton.ResetAvailableTokens();
        PuzzleBox.Singleton.DisplayAvailableTokens(uuid);
    }
}

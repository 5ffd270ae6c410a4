/*
 * Fetches a match's puzzle configuration as JSON from a web endpoint and hands it to the level
 * loader, after any remote puzzle images have downloaded. LoadGameConfigurations builds the query
 * address and starts GetRequest, which parses the response into a shared field. On the server the
 * completion delegate runs right after parsing. On a client, each remote image is first downloaded
 * through SetTexture, which counts completions against the total that GetRequest set and runs the
 * delegate when the two match. GetPuzzleTexture follows a separate path that downloads one image
 * straight into the puzzle found for a match and owner.
 */
using System.Collections;
using System.Collections.Generic;
using PuzzleEQ;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

public class WebMaster : NetworkBehaviour
{
    public delegate void PuzzleDelegate(Match match);

    /// <summary>
    /// Awake assigns this, so it holds whichever instance woke last, and Singleton returns it.
    /// </summary>
    public static WebMaster SharedInstance;

    public static WebMaster Singleton
    {
        get { return SharedInstance; }
    }

    public void Awake()
    {
        SharedInstance = this;
    }

    public PuzzleDelegate loadCompleteFunction;

    /// <summary>
    /// totalTexturesToLoad is the count the completion check waits for, and loadedTextures rises by
    /// one for each finished download in SetTexture.
    /// </summary>
    int totalTexturesToLoad, loadedTextures;

    /// <summary>
    /// Filled by GetRequest and later passed to the level loader by InitializeGame.
    /// </summary>
    PuzzleConfiguration puzzleConfigurations;

    void Start()
    {
    }

    public void LoadGameConfigurations(Match match, List<int> puzzles)
    {
        // Uses the one-player piece count as the prefab limit.
        LoadGameConfigurations(match, (int)GameManager.PuzzlePieceCount.ONE_PLAYER, puzzles);
    }

    public void LoadGameConfigurations(Match match, int prefabLimit, List<int> puzzles = null)
    {
        // Set on every load, so any completion path always ends in InitializeGame.
        loadCompleteFunction = InitializeGame;
        string mode;
        // Both jigsaw modes send the same "jigsaw" value, and every other mode sends its enum
        // name.
        if (LevelManager.Singleton.mode == GameManager.Mode.BATTLE_JIGSAW ||
            LevelManager.Singleton.mode == GameManager.Mode.JIGSAW) mode = "jigsaw";
        else mode = LevelManager.Singleton.mode.ToString();

        // Caps the limit at serverPvP; for example, a limit of 8 with serverPvP at 4 becomes 4.
        if (prefabLimit > LevelManager.Singleton.serverPvP)
            prefabLimit = LevelManager.Singleton.serverPvP;

        var uri = SetupUI.Singleton.enigmaUrl +
                  "/index.cfm?event=puzzle.json&matchId=" + match.matchId +
                  "&matchMode=" + mode;
        // The limit and puzzle list are sent only when a list is given; for example, puzzles 3 and
        // 7 add "&puzzles=3,7".
        if (puzzles != null)
        {
            uri += "&prefabLimit=" + prefabLimit +
                   "&puzzles=" + string.Join(",", puzzles);
        }

        StartCoroutine(GetRequest(uri, match));
    }

    [ClientRpc]
    public void ShowLoadingBarClientRpc(bool active)
    {
        LevelManager.Singleton.canvasActions.ShowLoadingBar(active);
    }

    IEnumerator GetRequest(string uri, Match match)
    {
        using (UnityWebRequest webRequest = UnityWebRequest.Get(uri))
        {
            yield return webRequest.SendWebRequest();
            // The last path segment serves only as a label in the error log.
            string[] pages = uri.Split('/');
            int page = pages.Length - 1;
            // On an error the delegate never runs and the level is not loaded.
            if (webRequest.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(pages[page] + ": Error: " + webRequest.error);
            }
            else
            {
                // get the content of the response and apply foreach
                puzzleConfigurations =
                    JsonUtility.FromJson<PuzzleConfiguration>(webRequest.downloadHandler.text);
                // The server loads the level from the configuration alone and downloads no images.
                if (IsServer)
                {
                    InvokeDelegate(loadCompleteFunction, match);
                }
                else
                {
                    try
                    {
                        // The total counts the remote puzzle images in the first scene, and the loaded
                        // counter restarts at zero before any download begins.
                        totalTexturesToLoad = puzzleConfigurations.sceneInformation[0].puzzles.FindAll(x => x.remoteTexture).Count;
                        loadedTextures = 0;
                        foreach (PuzzleInformation puzzleInformation in puzzleConfigurations.sceneInformation[0]
                                     .puzzles)
                        {
                            if (puzzleInformation.remoteTexture)
                                LoadPuzzleTexture(match, puzzleInformation, puzzleInformation.textureURL);
                        }
                        // With no remote images, no SetTexture call would ever reach the total, so
                        // the delegate runs here instead.
                        if (totalTexturesToLoad == 0)
                            InvokeDelegate(loadCompleteFunction, match);
                    }
                    catch (System.ArgumentOutOfRangeException e)
                    {
                        // An ArgumentOutOfRangeException from the first-scene lookups exits the
                        // game instead of loading it.
                        LevelManager.Singleton.ExitGame();
                    }
                }
            }
        }
    }

    void OnGUI()
    {
    }

    public void GetPuzzleTexture(string url, FixedString64Bytes matchId, ulong ownerId)
    {
        totalTexturesToLoad = 1;
        StartCoroutine(SetPuzzleTexture(url, matchId, ownerId));
    }

    IEnumerator SetPuzzleTexture(string url, FixedString64Bytes matchId, ulong ownerId)
    {
        using UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(url);
        yield return uwr.SendWebRequest();

        try
        {
            Texture2D texture2D;
            // A failed request falls back to the default image, and a successful one is read as a
            // downloaded texture.
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                texture2D = Resources.Load<Texture2D>("Textures/default");
            }
            else
            {
                texture2D = DownloadHandlerTexture.GetContent(uwr);
            }

            // The image, whether downloaded or the fallback, fills the puzzle that belongs to this
            // match and owner.
            LevelManager.Singleton.GetPuzzle(matchId, ownerId).FillPuzzle(texture2D);
        }
        catch (System.NullReferenceException e)
        {
            // should occur if the amount of players left in a match this is running on it being closed causing the puzzle reference to be lost
        }

        yield break;
    }

    public void LoadPuzzleTexture(Match match, PuzzleInformation p, string url)
    {
        StartCoroutine(SetTexture(match, p, url));
    }

    IEnumerator SetTexture(Match match, PuzzleInformation p, string url)
    {
        using UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(url);
        yield return uwr.SendWebRequest();

        if (uwr.result != UnityWebRequest.Result.Success)
        {
            // A failed download still supplies the default image, so the counter below advances
            // either way.
            p.texture = Resources.Load<Texture2D>("Textures/default");
            Debug.Log(uwr.result);
        }
        else
        {
            p.texture = DownloadHandlerTexture.GetContent(uwr);
        }

        loadedTextures++;
        // With three remote images, for example, the delegate runs once, after the third download
        // finishes in whatever order they complete.
        if (loadedTextures == totalTexturesToLoad)
        {
            InvokeDelegate(loadCompleteFunction, match);
        }

        yield break;
    }

    void InvokeDelegate(PuzzleDelegate method, Match match)
    {
        method(match);
    }

    void InitializeGame(Match match)
    {
        LevelManager.Singleton.LoadLevel(
            puzzleConfigurations,
            match
        );
    }
}

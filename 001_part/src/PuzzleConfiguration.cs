/*
 * Serializable puzzle settings. Each scene lists its puzzles, which load their prefab, scriptable
 * and audio assets from Resources by id when accessed. Clone copies the top-level settings and
 * gives the copy its own scene list, but the SceneInformation entries in it and the audio
 * configuration are the same objects as in the original.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class PuzzleConfiguration
{
    public bool randomizeColor;

    public bool animateMaterial;

    public bool enableAvatar;

    /// <summary>
    /// Defaults to INHERIT.
    /// </summary>
    public AnimationType animationType = AnimationType.INHERIT;

    public List<SceneInformation> sceneInformation = new List<SceneInformation>();

    public PuzzleAudioInformation audioConfiguration;

    /// <summary>
    /// Defaults to 0.025 when it is not set in the serialized data.
    /// </summary>
    public float speed = 0.025f;

    public int textureCount;

    public string texturePath;

    public bool usePuzzleCamera = true;

    public bool useHighlight;

    public PuzzleConfiguration Clone()
    {
        PuzzleConfiguration puzzleConfiguration = new PuzzleConfiguration();

        puzzleConfiguration.randomizeColor = randomizeColor;

        puzzleConfiguration.animateMaterial = animateMaterial;

        puzzleConfiguration.enableAvatar = enableAvatar;

        puzzleConfiguration.animationType = animationType;

        // A new list holding the same SceneInformation objects, so adding or removing scenes in
        // the copy leaves the original's list as it is, but changes to a shared entry show in
        // both.
        puzzleConfiguration.sceneInformation = new List<SceneInformation>(sceneInformation);

        // A reference copy, so both configurations share one audio object.
        puzzleConfiguration.audioConfiguration = audioConfiguration;

        puzzleConfiguration.speed = speed;

        puzzleConfiguration.textureCount = textureCount;

        puzzleConfiguration.texturePath = texturePath;

        puzzleConfiguration.usePuzzleCamera = usePuzzleCamera;

        puzzleConfiguration.useHighlight = useHighlight;

        return puzzleConfiguration;
    }
}

[System.Serializable]
public class SceneInformation
{
    public string sceneId;

    public List<PuzzleInformation> puzzles;

    public SceneInformation Clone()
    {
        SceneInformation sceneInformation = new SceneInformation();

        sceneInformation.sceneId = sceneId;

        // The puzzles list is shared, not copied, so edits to one scene's list show in its clone.
        sceneInformation.puzzles = puzzles;

        return sceneInformation;
    }
}

[System.Serializable]
public class PuzzleInformation
{
    public string puzzlePrefabId;

    public GameObject puzzle
    {
        get
        {
            // Calls Resources.Load on every access; the path is built from puzzlePrefabId, for
            // example "GameObjects/Puzzles/" plus the id, and the result is null if no asset of
            // that type exists there.
            return Resources.Load<GameObject>("GameObjects/Puzzles/" + puzzlePrefabId);
        }
    }

    public PuzzScriptable puzzScriptable
    {
        get
        {
            // Uses the same id as puzzle, but under the "GameObjects/Puzz/" folder.
            return Resources.Load<PuzzScriptable>("GameObjects/Puzz/" + puzzlePrefabId);
        }
    }

    public int puzzlePieceCount;

    /// <summary>
    /// The inspector limits this to 0–10, with a default of 5.
    /// </summary>
    [Range(0.0f, 10.0f)]
    public float fillPercentage = 5.0f;

    public Texture2D texture;

    public bool animated;

    public bool remoteTexture;

    public string textureURL;
}

[System.Serializable]
public class PuzzleAudioInformation
{
    public List<PuzzleAudioClipInformation> audioInformation = new List<PuzzleAudioClipInformation>();

    public string puzzlePieceChangeId;

    public AudioClip puzzlePieceChange
    {
        get
        {
            // Loaded from "AudioClips/Puzzles/" on each access, like the other clip properties in
            // this file.
            return Resources.Load<AudioClip>("AudioClips/Puzzles/" + puzzlePieceChangeId);
        }
    }

    public string levelCompleteId;

    public AudioClip levelComplete
    {
        get
        {
            return Resources.Load<AudioClip>("AudioClips/Puzzles/" + levelCompleteId);
        }
    }
}

[System.Serializable]
public class PuzzleAudioClipInformation
{
    public string audioClipId;

    public AudioClip audioClip
    {
        get
        {
            return Resources.Load<AudioClip>("AudioClips/Puzzles/" + audioClipId);
        }
    }
}

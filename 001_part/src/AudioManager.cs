/*
 * Plays menu music with a stepped fade-in and puzzle-piece sound effects on this object's
 * AudioSource, and mutes it on a dedicated server that is not also the host. The parameterless
 * PlayAudioSource plays the level's clips one after another, wrapping back to the first. Each of
 * those plays restarts a five-second timer that sends the sequence back to clip 0. Update stops
 * that timer while the game state is Loading.
 */
using System.Collections;
using PuzzleEQ;
using Unity.Netcode;
using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class AudioManager : NetworkBehaviour
{
    public AudioClip menuAudioClip;
    /// <summary>
    /// Holds the pending index-reset timer so the next indexed play can cancel it; it stays null
    /// until the first indexed play.
    /// </summary>
    private IEnumerator audioCoroutine;
    private AudioSource audioSource;
    /// <summary>
    /// The next clip to play from the level's audio list; it wraps to 0 past the end and returns to
    /// 0 after five seconds with no play.
    /// </summary>
    private int puzzlePieceAudioIndex;

    /// <summary>
    /// Grab components
    /// </summary>
    private void Awake()
    {
        audioSource = GetComponent<AudioSource>();
    }

    /// <summary>
    /// Maintains audio for clients only
    /// </summary>
    private void Start()
    {
        // Only a dedicated server is muted; a host also plays as a client, so it keeps its sound.
        if (IsServer && !IsHost)
        {
            audioSource.mute = true;
        }
    }

    /// <summary>
    /// Updates the audio depending on the games state
    /// </summary>
    private void Update()
    {
        if (GameManager.gameState == GameManager.GameStates.Loading)
        {
            try
            {
                StopCoroutine(audioCoroutine);
            }
            catch (System.NullReferenceException) { }
        }
    }

    /// <summary>
    /// Fades in menu audio
    /// </summary>
    public void PlayMainMenuAudio()
    {
        try
        {
            audioSource.clip = menuAudioClip;
            audioSource.volume = 0.15f;
            audioSource.loop = false;
            audioSource.Play();

            StartCoroutine(FadeIn());
        }
        catch (MissingReferenceException) { return; }
        catch (System.NullReferenceException) { return; }
    }

    /// <summary>
    /// Fade in effect
    /// </summary>
    /// <returns></returns>
    public IEnumerator FadeIn()
    {
        float speed = 0.125f;
        // From the 0.15 start, five steps of 0.125 reach 0.775, so the fade ends there after about
        // 0.25 s.
        while (audioSource.volume < 0.75f)
        {
            audioSource.volume += speed;
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// Fade out effect
    /// </summary>
    /// <returns></returns>
    public IEnumerator FadeOut()
    {
        float speed = 0.125f;
        // Starting from 0.775, it takes seven steps, about 0.7 s, to reach zero or below.
        while (audioSource.volume > 0.00f)
        {
            audioSource.volume -= speed;
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Plays an audio source
    /// </summary>
    public void PlayAudioSource(AudioClip audioClip)
    {
        audioSource.PlayOneShot(audioClip, PuzzleSettings.puzzleVolume);
    }

    /// <summary>
    /// Plays an audio source
    /// </summary>
    public void PlayAudioSource()
    {
        // For example, with three clips, successive calls play indices 0, 1 and 2; the index then
        // reaches 3 and wraps back to 0.
        if (puzzlePieceAudioIndex >= LevelManager.Singleton.audioInformation.audioInformation.Count)
        {
            puzzlePieceAudioIndex = 0;
        }

        PlayAudioSource(puzzlePieceAudioIndex);
        puzzlePieceAudioIndex++;
    }

    public void PlayAudioSource(int index = 0)
    {
        // Cancelling the old timer keeps quick successive plays moving through the sequence
        // instead of resetting it partway.
        if (audioCoroutine != null) { StopCoroutine(audioCoroutine); }
        audioSource.PlayOneShot(LevelManager.Singleton.audioInformation.audioInformation[index].audioClip, PuzzleSettings.puzzleVolume);
        audioCoroutine = ResetAudioIndex(5f);
        StartCoroutine(audioCoroutine);
    }

    private IEnumerator ResetAudioIndex(float wait)
    {
        yield return new WaitForSeconds(wait);
        puzzlePieceAudioIndex = 0;
    }
}

/*
 * Shows a score as nine zero-padded digits (42 becomes 000000042) only while ScoreManager's
 * displayScore flag is set, and resets it to zero when disabled.
 */
using UnityEngine;

using TMPro;

using Unity.Netcode;

public class GameViewer : MonoBehaviour
{
	public TextMeshProUGUI score;

	public void SetScore()
	{
		if (ScoreManager.Singleton.displayScore)
			SetScore(0);
	}

	public void SetScore(int value)
	{
		if (ScoreManager.Singleton.displayScore) {
			string text = value.ToString ("000000000");

			score.SetText (text, sync: true);
		}
	}

	void OnDisable()
	{
		SetScore (0);
	}
}

/*
 * Keeps one Scoreboard per match in a list, reached through a static Singleton set in Awake. Start
 * replaces the list and turns display or scoring off by level mode, so boards added before Start
 * are discarded. A high-score board is tracked by comparing boards' top totals.
 */
using System.Collections.Generic;

using System;
using System.Linq;

using Newtonsoft.Json;

using PuzzleEQ;
using UnityEngine;

public class ScoreManager : MonoBehaviour
{  

    // SINGLETON
    public static ScoreManager SharedInstance;
    public static ScoreManager Singleton { get { return SharedInstance; } }

    [SerializeField]
    public List<Scoreboard> scoreboards;

    [SerializeField]
    public Scoreboard highScoreboard = new Scoreboard();

    public bool displayScore = true;
    public bool enabledScoring = true;

    void Awake()
    {
        SharedInstance = this;
    }

    public void Start() {
        scoreboards = new List<Scoreboard>();

        // JIGSAW turns off both display and scoring. TIMED and BATTLE_TIMED only hide the score.
        // Other modes keep both on.
        switch (LevelManager.Singleton.mode) {
            case GameManager.Mode.JIGSAW:
                displayScore = false;
                enabledScoring = false;
                break;

            case GameManager.Mode.TIMED: 
            case GameManager.Mode.BATTLE_TIMED:
                displayScore = false;
                break;
        }
    }

    public void InitScoreboard(Match match) {
        Scoreboard scoreboard = new Scoreboard();
        scoreboard.matchId = match.matchId;
        // Each player or agent pooled for this match gets a Score with score 0; totalScore keeps
        // its default 0.
        foreach (PooledObject client in LevelManager.Singleton.pooledObjects.FindAll(x => x.matchId == match.matchId && (x.type == PoolObjectTypes.Player || x.type == PoolObjectTypes.Agent))) {
            Score _score = new Score();

            _score.ownerId = client.ownerId;
            _score.score = 0;

            scoreboard.scores.Add( _score );
        }
        AddScoreboard(scoreboard);
    }

    public void AddScoreboard(Scoreboard scoreboard) {
        scoreboards.Add(scoreboard);
    }

    public void RemoveScoreboard(string matchId) {
        var scoreboard = scoreboards.Find(x => x.matchId.Equals(matchId));
        // A missing match id is ignored, and only the first board with that id is removed.
        if (scoreboard != null) scoreboards.Remove(scoreboard);
    }

    public Scoreboard GetScoreboard(string matchId) {
        return scoreboards.Find(x => x.matchId.Equals(matchId));
    }

    public Scoreboard GetScoreboard(int highScore) {
        // Returns the first board whose top total is at least highScore, not necessarily the
        // highest such board.
        return scoreboards.Find(x => x.highScore >= highScore);
    }

    public void SetHighScoreboard(int score) {
        // When no high board is set, it takes the first match for the score, which may be null.
        if (highScoreboard == null) {
            highScoreboard = GetScoreboard(score);
            return;
        }
        var _highScoreboard = GetScoreboard(score);
        // The board is replaced only on a strictly higher top. With a current top of 40, a found
        // 40 keeps the current board and a found 55 replaces it.
        if (_highScoreboard != null && _highScoreboard.highScore > highScoreboard.highScore) highScoreboard = _highScoreboard;
    }
}
[Serializable]
public class Scoreboard {
    /// <summary>
    /// The default id is a fresh GUID; InitScoreboard overwrites it with the match id.
    /// </summary>
    public string matchId = Guid.NewGuid().ToString();
    [SerializeField]
    public List<Score> scores = new List<Score>();

    public int highScore {
        get {
            try {
                // Max throws on an empty scores list, and that case is returned as 0.
                return scores.Max(x => x.totalScore);
            } catch (InvalidOperationException) {
                return 0;
            }
        }
    }
}

[Serializable]
public class Score {
    public ulong ownerId;
    public int totalScore;
    public int score;
}

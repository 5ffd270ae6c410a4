/// <summary>
/// Scene names; Program parses its first argument into one, and Scenes registers each.
/// </summary>
public enum SceneToLoad
{
    Menu,
    Host,
    Trainee,
    Server,
    Lobby,
    Shop,
    Client
}

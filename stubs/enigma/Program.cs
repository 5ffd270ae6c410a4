// Stand-in for the maker's Enigma web server, on 127.0.0.1 at the port given on the command line. It answers the
// game's puzzle configuration request from its data files and serves every image the game asks for as a blank PNG.
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
string data = Path.Combine(AppContext.BaseDirectory, "data");
byte[] blank = File.ReadAllBytes(Path.Combine(data, "blank.png"));
HttpListener listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"enigma ready on http://127.0.0.1:{port}/");

while (true)
{
    HttpListenerContext context = listener.GetContext();
    try
    {
        Answer(context);
    }
    catch (Exception e)
    {
        Console.WriteLine($"{context.Request.Url}: {e.Message}");
    }
}

// The configuration, an image, or 404. A request that fails (its client gone) is only written out.
void Answer(HttpListenerContext context)
{
    HttpListenerRequest request = context.Request;
    string path = request.Url!.AbsolutePath.TrimStart('/');
    byte[] body;
    string type = "image/png";
    if (path == "index.cfm" && request.QueryString["event"] == "puzzle.json")
    {
        body = JsonSerializer.SerializeToUtf8Bytes(Configuration(request.QueryString));
        type = "application/json";
    }
    else if ((path.StartsWith("images/") || path.StartsWith("assets/")) && path.EndsWith(".png"))
    {
        body = blank;
    }
    else
    {
        context.Response.StatusCode = 404;
        body = new byte[0];
    }
    context.Response.ContentType = type;
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

// The configuration for the match mode: its puzzles (those asked for, when a list is given), each with the mode's
// fill percentage, at most prefabLimit pieces and a texture served here.
JsonObject Configuration(System.Collections.Specialized.NameValueCollection query)
{
    JsonNode source = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "puzzles.json")))!;
    string mode = query["matchMode"] ?? "NORMAL";
    float fill = source["fillPercentage"]![mode]?.GetValue<float>() ?? 5;
    int[] wanted = (query["puzzles"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
    int limit = int.TryParse(query["prefabLimit"], out int l) ? l : int.MaxValue;
    JsonArray puzzles = new JsonArray();
    foreach (JsonNode puzzle in source["puzzles"]!.AsArray())
    {
        if (wanted.Length > 0 && !wanted.Contains(puzzle["id"]!.GetValue<int>())) continue;
        string id = puzzle["puzzlePrefabId"]!.GetValue<string>();
        puzzles.Add(new JsonObject
        {
            ["puzzlePrefabId"] = id,
            ["puzzlePieceCount"] = Math.Min(puzzle["puzzlePieceCount"]!.GetValue<int>(), limit),
            ["fillPercentage"] = fill,
            ["remoteTexture"] = true,
            ["textureURL"] = $"http://127.0.0.1:{port}/images/puzzles/{id}.png",
        });
    }
    return new JsonObject
    {
        ["sceneInformation"] = new JsonArray(new JsonObject { ["sceneId"] = query["matchId"], ["puzzles"] = puzzles }),
        ["audioConfiguration"] = source["audioConfiguration"]!.DeepClone(),
        ["textureCount"] = puzzles.Count,
        ["usePuzzleCamera"] = true,
    };
}

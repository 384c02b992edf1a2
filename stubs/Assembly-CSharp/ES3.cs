// Stand-in for Easy Save 3 (ES3), which ships inside the game: reads a key from a JSON save file of key -> value.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class ES3
{
    // Save files named by the game (e.g. its currentSaveFileName) are looked up here; tests point it at a temporary folder.
    public static string SaveFolder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Saves");

    public static T Load<T>(string key, string filePath, T defaultValue)
    {
        string path = Path.Combine(SaveFolder, filePath);
        if (!File.Exists(path)) return defaultValue;
        if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject json) return defaultValue;
        return json.TryGetPropertyValue(key, out var node) && node is not null ? node.Deserialize<T>() : defaultValue;
    }
}

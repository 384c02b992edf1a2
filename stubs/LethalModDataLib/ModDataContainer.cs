// Stand-in for LethalModDataLib's ModDataContainer: a subclass's instance fields saved to and loaded from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LethalModDataLib.Base
{
    public abstract class ModDataContainer
    {
        // The file is SaveFolder/<container type's full name>.json; tests point SaveFolder at a temporary folder.
        public static string SaveFolder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "ModData");

        static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = true };

        public string FilePath => Path.Combine(SaveFolder, $"{GetType().FullName}.json");

        public void Save()
        {
            var json = new JsonObject();
            foreach (var field in Fields()) json[field.Name] = JsonSerializer.SerializeToNode(field.GetValue(this), field.FieldType, Options);
            Directory.CreateDirectory(SaveFolder);
            File.WriteAllText(FilePath, json.ToJsonString(Options));
        }

        public void Load()
        {
            if (!File.Exists(FilePath)) return;
            if (JsonNode.Parse(File.ReadAllText(FilePath)) is not JsonObject json) return;
            foreach (var field in Fields())
                if (json.TryGetPropertyValue(field.Name, out var node))
                    field.SetValue(this, node is null ? null : node.Deserialize(field.FieldType, Options));
        }

        IEnumerable<FieldInfo> Fields()
        {
            for (var type = GetType(); type != typeof(ModDataContainer); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return field;
        }
    }
}

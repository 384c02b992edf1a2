// Stand-in for LethalLevelLoader: the registered extended levels and their content tags, as plain data.
using System.Collections.Generic;
using UnityEngine;

namespace LethalLevelLoader
{
    public static class PatchedContent
    {
        public static List<ExtendedLevel> ExtendedLevels { get; set; } = new();

        static PatchedContent() { Engine.ResetHooks += () => ExtendedLevels = new(); }
    }

    public class ExtendedLevel
    {
        // The game's level (Assembly-CSharp) that this extended level wraps.
        public SelectableLevel SelectableLevel;
        public List<ContentTag> ContentTags = new();
    }

    public class ContentTag
    {
        public string contentTagName;
    }
}

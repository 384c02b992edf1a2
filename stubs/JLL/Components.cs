// Stand-in for JLL.Components: a tip logger and a level locker, keeping what they were told as state.
using System.Collections.Generic;
using UnityEngine;

namespace JLL.Components
{
    public class JMessageLogger : MonoBehaviour
    {
        public string logName;
        public string LastTip;

        public void SendTip(string message)
        {
            LastTip = message;
        }
    }

    public class ExtendedLevelLocker : MonoBehaviour
    {
        public string sceneName;
        // Scene name -> hidden / locked, as last set through this locker.
        public readonly Dictionary<string, bool> LevelHidden = new();
        public readonly Dictionary<string, bool> LevelLocked = new();

        public void SetLevelHidden(bool hidden) => LevelHidden[sceneName] = hidden;
        public void SetLevelLocked(bool locked) => LevelLocked[sceneName] = locked;
    }
}

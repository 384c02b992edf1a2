// Stand-in for the Unity engine's built-in components and assets: they keep the state the project sets on them
// (animator parameters, audio playback, renderers and materials, lights, particles, colliders).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        float volumeField = 1f;
        public AudioClip clip;
        public float pitch = 1f;
        public float maxDistance = 500f;
        public bool isPlaying { get; private set; }
        public readonly List<AudioClip> PlayedOneShots = new();
        public float volume { get => volumeField; set => volumeField = Mathf.Clamp01(value); }
        /// <summary>
        /// isPlaying stays true until Stop, because nothing here ends playback when the clip runs
        /// out as Unity does.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip oneShot) => PlayedOneShots.Add(oneShot);
        /// <summary>
        /// volumeScale is ignored and only the clip is recorded, so calls that differ only in
        /// loudness look the same.
        /// </summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale) => PlayedOneShots.Add(oneShot);
    }

    public struct AnimatorStateInfo
    {
        // The stand-in plays no animation states, so no state name matches.
        public bool IsName(string name) => false;
    }

    public class Animator : Behaviour
    {
        public readonly Dictionary<string, object> Parameters = new();
        public readonly List<string> Triggers = new();
        public void SetBool(string name, bool value) => Parameters[name] = value;
        public bool GetBool(string name) => Parameters.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float value) => Parameters[name] = value;
        public float GetFloat(string name) => Parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => Parameters[name] = value;
        public int GetInteger(string name) => Parameters.TryGetValue(name, out var v) && v is int i ? i : 0;
        /// <summary>
        /// The trigger stays set and listed until overwritten, since no transition consumes and
        /// resets it as the Unity Animator would.
        /// </summary>
        public void SetTrigger(string name) { Parameters[name] = true; Triggers.Add(name); }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo();
    }

    public class Texture : Object { }
    public class Texture2D : Texture { }

    public class Material : Object
    {
        public readonly Dictionary<string, object> Properties = new();
        public Material() { }
        public Material(Material source) { foreach (var p in source.Properties) Properties[p.Key] = p.Value; name = source.name; }
        public void SetTexture(string name, Texture value) => Properties[name] = value;
        public Texture GetTexture(string name) => Properties.TryGetValue(name, out var v) ? v as Texture : null;
        public void SetColor(string name, Color value) => Properties[name] = value;
        public Color GetColor(string name) => Properties.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => Properties[name] = value;
        public float GetFloat(string name) => Properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        internal override Object CloneObject() => new Material(this);
    }

    public class Renderer : Component
    {
        Material[] materialsField = new Material[0];
        public bool enabled = true;
        public uint renderingLayerMask = 1;
        /// <summary>
        /// Unlike Unity, where reading material or materials gives the renderer its own copies,
        /// this reads and writes the assigned objects directly, and material, materials and
        /// sharedMaterials all share one array.
        /// </summary>
        public Material material
        {
            get => materialsField.Length > 0 ? materialsField[0] : null;
            set { if (materialsField.Length == 0) materialsField = new Material[1]; materialsField[0] = value; }
        }
        public Material[] materials { get => materialsField; set => materialsField = value ?? new Material[0]; }
        public Material[] sharedMaterials { get => materialsField; set => materials = value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public float range = 10f;
        public float spotAngle = 30f;
        public float colorTemperature = 6570f;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public class Canvas : Behaviour
    {
        public Camera worldCamera;
    }
    public class Camera : Behaviour { }
    public class AudioListener : Behaviour { }
}

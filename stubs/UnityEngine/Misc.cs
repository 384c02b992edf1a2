// Stand-in for the rest of the Unity engine surface the project uses: UnityEvent, the inspector attributes,
// TextMeshPro text, HDRP light data, decals and fog volumes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
    /// <summary>
    /// The header is dropped; Unity's HeaderAttribute keeps it in a readonly header field, as
    /// TooltipAttribute keeps tooltip and RangeAttribute keeps min and max.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float height) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
}

namespace UnityEngine.Events
{
    /// <summary>A scene's wired listeners; Invoke calls each in order.</summary>
    [Serializable]
    public class UnityEvent
    {
        readonly List<Action> listeners = new();
        public void AddListener(Action call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    [Serializable]
    public class UnityEvent<T0>
    {
        readonly List<Action<T0>> listeners = new();
        public void AddListener(Action<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        /// <summary>
        /// A plain field, so setting it only stores the string; TextMeshPro's text is a property
        /// whose setter also marks the text for re-layout.
        /// </summary>
        public string text = "";
    }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : Behaviour
    {
        public float intensity = 1f;
        public Color color = new Color(1f, 1f, 1f, 1f);
        public float lightDimmer = 1f;
        public float volumetricDimmer = 1f;
        public float fadeDistance = 10000f;
    }

    public class DecalProjector : Behaviour
    {
        public Material material;
    }

    public class LocalVolumetricFog : Behaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }

    [Serializable]
    public struct LocalVolumetricFogArtistParameters
    {
        public Vector3 size;
    }
}

// Namespaces the project imports without using a member of them; one type each so that the imports resolve.
namespace UnityEngine.UI { public class GridLayoutGroup : Behaviour { } }
namespace UnityEngine.Rendering { public class Volume : Behaviour { } }
namespace UnityEngine.Animations.Rigging { public class Rig : Behaviour { } }
namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class FormerlySerializedAsAttribute : Attribute { public FormerlySerializedAsAttribute(string oldName) { } }
}
namespace Unity.Collections { public struct NativeArray<T> { } }

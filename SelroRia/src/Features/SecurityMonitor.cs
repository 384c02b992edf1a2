/*
 * Pairs a monitor renderer with its on and off textures.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features;

[Serializable]
public class SecurityMonitor
{
    public MeshRenderer Renderer;
    public Texture2D OnTexture;
    public Texture2D OffTexture;
}

/*
 * One switcher with PaintingSetter set waits until dungeon generation finishes plus six seconds.
 * It then gives each other switcher in the scene a texture from a running counter, so switchers
 * found in sequence get different pictures.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SelroRia.Features;

internal class PaintingTextureSwitcher : MonoBehaviour
{
    private List<PaintingTextureSwitcher> paintingTextureSwitchers = new();
    public bool PaintingSetter;
    public List<Texture2D> Textures;
    public MeshRenderer Renderer;

    public void SetPaintingTexture(int painting)
    {
        // Only the fourth material's base color map changes, and painting must be a valid index
        // into Textures.
        Renderer.materials[3].SetTexture("_BaseColorMap", Textures[painting]);
    }

    public void Start()
    {
        if (PaintingSetter) StartCoroutine(DelayPaintingCoroutine());
    }

    private IEnumerator DelayPaintingCoroutine()
    {
        while (!RoundManager.Instance.dungeonCompletedGenerating) yield return null;
        yield return new WaitForSeconds(6);
        SetPainting();
    }

    private void SetPainting()
    {
        var switchers = FindObjectsOfType<PaintingTextureSwitcher>();

        var current = 0;

        foreach (var switcher in switchers)
        {
            if (switcher.PaintingSetter) continue;
            var textureIndex = current;
            while (textureIndex >= switcher.Textures.Count) textureIndex -= switcher.Textures.Count;

            textureIndex = Mathf.Clamp(textureIndex, 0, switcher.Textures.Count - 1);

            switcher.Renderer.materials[3].SetTexture("_BaseColorMap", switcher.Textures[textureIndex]);
            current++;
        }
    }
}

/*
 * Draws distinct random symbol indices on the server and shows them, paired with the generated
 * code digits, on the scene's display matchers. An instance with Display off drives the puzzle. It
 * sizes Symbols to the code length, waits five seconds after Start, then has the server draw the
 * symbols and send them with CodeGenerator.intCode to every client.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Features;

internal class SymbolCodeMatcher : NetworkBehaviour
{
    public List<Texture2D> SymbolTextures;
    public List<Material> SymbolMaterials;
    public List<Material> NumberMaterials;
    SymbolCodeMatcher[] SymbolCodeMatchers;
    public List<MeshRenderer> SymbolDisplayRenderers;
    public DecalProjector SymbolProjector;
    public DecalProjector NumberProjector;
    public CodeGenerator CodeGenerator;
    public bool Display = true;
    public int[] Symbols;

    private void Awake()
    {
        // Display instances only receive values, so they leave Symbols unsized.
        if (Display) return;
        if (CodeGenerator != null) Symbols = new int[CodeGenerator.CodeLength];
    }

    IEnumerator DelayCoroutine()
    {
        yield return new WaitForSeconds(5);
        InitialisePuzzle();
    }

    void InitialisePuzzle()
    {
        SetCodeSymbolsServerRpc();
    }

    private void Start()
    {
        if (CodeGenerator == null)
        {
            CodeGenerator = FindObjectOfType<CodeGenerator>();
            // Awake could not size Symbols without the generator, so it is sized here.
            if (!Display) Symbols = new int[CodeGenerator.CodeLength];
        }

        if (!Display) StartCoroutine(DelayCoroutine());

    }

    [ServerRpc]
    void SetCodeSymbolsServerRpc()
    {
        for (int i = 0; i < Symbols!.Length; i++)
        {
            int symbol = Random.Range(0, SymbolTextures.Count);
            // Only earlier slots are checked, so a draw repeats until its value is unused. This
            // ends only while SymbolTextures has at least as many entries as Symbols.
            while (Symbols.Take(i).Contains(symbol))
            {
                symbol = Random.Range(0, SymbolTextures.Count);
            }
            Symbols[i] = symbol;
        }

        SetCodeSymbolsClientRpc(Symbols, CodeGenerator.intCode);
    }


    [ClientRpc]
    void SetCodeSymbolsClientRpc(int[]? symbols, int[]? code)
    {
        SymbolCodeMatchers = FindObjectsOfType<SymbolCodeMatcher>();
        if (SymbolDisplayRenderers.Count > 0)
        {
            for (var i = 0; i < SymbolDisplayRenderers.Count; i++)
            {
                SymbolDisplayRenderers[i].material.SetTexture("_BaseColorMap", SymbolTextures[symbols![i]]);
            }
        }

        int j = 0;
        if (SymbolCodeMatchers.Length == 0) return;
        // j advances only on Display instances, so the n-th display found gets symbol n and code
        // digit n. There must be no more displays than entries in either array.
        for (var i = 0; i < SymbolCodeMatchers.Length; i++)
        {
            if (!SymbolCodeMatchers[i].Display) continue;
            SymbolCodeMatchers[i].SymbolProjector.material = SymbolCodeMatchers[i].SymbolMaterials[symbols![j]];
            SymbolCodeMatchers[i].NumberProjector.material = SymbolCodeMatchers[i].NumberMaterials[code![j]];
            j++;
        }
    }
}

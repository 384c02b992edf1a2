/*
 * Replace waits six seconds, then finds every MaterialReplacer, inactive ones included, whose Id
 * equals this one's. For each match it fires the optional event and copies the light settings. It
 * then swaps materials on the match's child mesh renderers, treating OriginalMaterials and
 * ReplaceMaterials as parallel lists. The material swap is spread over several frames, so large
 * groups do not stall a single frame.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;

namespace SelroRia.Features
{
    internal class MassMaterialReplacer : MonoBehaviour
    {
        public int Id;
        /// <summary>
        /// Paired by index: any renderer slot holding OriginalMaterials[x] receives
        /// ReplaceMaterials[x], so ReplaceMaterials needs at least as many entries.
        /// </summary>
        public List<Material> OriginalMaterials;
        public List<Material> ReplaceMaterials;
        /// <summary>
        /// Never cleared, so a second Replace call processes the earlier objects again alongside
        /// any new matches.
        /// </summary>
        private List<GameObject> Objects = new List<GameObject>();

        public void Replace()
        {
            StartCoroutine(ReplaceMaterialsCoroutine());
        }
        private IEnumerator ReplaceMaterialsCoroutine()
        {
            yield return new WaitForSeconds(6f);

            MaterialReplacer[] replacers = FindObjectsByType<MaterialReplacer>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            foreach (MaterialReplacer replacer in replacers)
            {
                if(replacer.Id == Id)
                {
                    Objects.Add(replacer.gameObject);

                    if (replacer.InvokeEvent)
                    {
                        replacer.ReplaceEvent.Invoke();
                    }

                    if(replacer.Light != null)
                    {
                        replacer.Light.colorTemperature = replacer.Temperature;
                        replacer.Light.intensity = replacer.Intensity;
                        replacer.Light.range = replacer.Range;
                        replacer.Light.color = replacer.Color;
                    }

                    if(replacer.LightData != null)
                    {
                        // The HDRP light data gets the same intensity value as the Light
                        // component.
                        replacer.LightData.intensity = replacer.Intensity;
                    }
                }
            }

            foreach(GameObject gameObject in Objects)
            {
                int replaceCounter = 0;

                // Without the include-inactive flag, renderers on inactive children are skipped.
                MeshRenderer[] renderers = gameObject.GetComponentsInChildren<MeshRenderer>();

                foreach (MeshRenderer renderer in renderers)
                {
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back for the change to reach the renderer.
                    Material[] materials = renderer.sharedMaterials;

                    for (int i = 0; i < materials.Length; i++)
                    {
                        for (int x = 0; x < OriginalMaterials.Count; x++)
                        {
                            if (materials[i] == OriginalMaterials[x])
                            {
                                materials[i] = ReplaceMaterials[x];
                                // Stops at the first matching original, so a duplicated original
                                // uses its first replacement.
                                break;
                            }
                        }
                    }

                    renderer.sharedMaterials = materials;

                    // The counter restarts for each object and goes from 0 up to 8; the ninth
                    // renderer's turn yields a frame and resets it.
                    if(replaceCounter < 8)
                    {
                        replaceCounter++;
                    }
                    else
                    {
                        replaceCounter = 0;
                        yield return null;
                    }                  
                }
            }

            yield return null;
            SelroRiaPlugin.TheWhispers.LogInfo("Replacing finished");
        }
    }
}

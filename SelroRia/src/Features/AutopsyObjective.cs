/*
 * Sets up a networked group of twelve autopsy reports. Five seconds after Awake, it asks the
 * server to give each report a distinct name and a distinct cause of death, and to pick one chosen
 * report. The server sends only the index arrays to every client. Each client then puts a
 * cause-specific texture on every report renderer, writes the name into two text lists, and places
 * the chosen report's cause text on the scene's hint. All per-report lists are matched by report
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    internal class AutopsyObjective : NetworkBehaviour
    {
        /// <summary>
        /// The renderer, name and morgue-name lists are indexed 0–11 by report, so each needs at
        /// least ReportAmount entries.
        /// </summary>
        [SerializeField]
        private List<MeshRenderer> ReportRenderers;
        [SerializeField]
        private List<TMP_Text> NameTexts;
        [SerializeField]
        private List<TMP_Text> MorgueNameTexts;

        private AutopsyHint AutopsyHint;

        /// <summary>
        /// These textures are indexed by cause-of-death id, not by report, so the list needs one
        /// texture for each of the 30 CauseOfDeath entries, in the same order.
        /// </summary>
        [SerializeField]
        private List<Texture2D> ReportTextures;


        /// <summary>
        /// Holds 31 names; the server draws 12 distinct indexes from it.
        /// </summary>
        private List<string> Names = new List<string>() { "Mason Keller", "Ava Reynolds", "Liam Carter", "Zoe Bennett", "Ethan Brooks", "Harper Collins", "Noah Mitchell", "Chloe Parker", "Lucas Rivera", "Maya Thompson", "Caleb Foster", "Riley Morgan", "Owen Hughes", "Layla Simmons", "Jackson Price", "Sofia Ward", "Dylan Hayes", "Nora Brooks", "Elijah Turner", "Stella Grant", "Cameron Diaz", "Addison Blake", "Grayson Cole", "Natalie Reed", "Julian Scott", "Brooklyn Shaw", "Connor Ellis", "Hailey James", "Leo Martinez", "Hailey Robertson", "Sadie Walker" };
        /// <summary>
        /// Holds 30 causes; the id a report receives chooses both its texture and, for the chosen
        /// report, the hint text.
        /// </summary>
        private List<string> CauseOfDeath = new List<string>() {
                                                                "Blood loss from several lacerations to the chest, presumably from a Crestbear.",
                                                                "Blood loss from several lacerations to the chest and neck, presumably from a Crestbear.",
                                                                "Blood loss from several lacerations to the chest and arms, presumably from a Crestbear.",

                                                                "Repeated bludgeoning to the head with a hammer during a physical altercation.",
                                                                "Repeated bludgeoning to the head and right shoulder with a hammer during a physical altercation.",
                                                                "Repeated bludgeoning to the head with a hammer during a physical altercation leading to a cracked skull.",

                                                                "Organ failure, likely due to ingesting dangerous chemicals.",
                                                                "Organ failure, likely due to ingesting unhealthy amounts of alcohol.",
                                                                "Organ failure, likely due to ingesting gasoline.",

                                                                "Blood loss from a fatal stabbing to the chest and head.",
                                                                "Blood loss from a fatal stabbing to the chest and right shoulder.",
                                                                "Blood loss from a fatal stabbing to the head and lower chest.",
                                                                "Blood loss from several shots to the chest and right leg.",
                                                                "Blood loss from several shots to the right shoulder and left leg.",
                                                                "Blood loss from several shots to the left shoulder, chest and left ear.",

                                                                "Decapitation by running machinery.",
                                                                "Decapitation by an attack from a kidnapper fox.",
                                                                "Decapitation after a physical altercation, several lacerations to the chest were noted.",
                                                                "Internal bleeding, presumably from a car crash.",
                                                                "Internal bleeding, presumably from a high fall, several broken bones.",
                                                                "Internal bleeding, presumably from a car crash and a cracked skull.",

                                                                "Blood loss from crushing beneath a heavy object, several bones were pulverised.",
                                                                "Blood loss from crushing beneath debris, head has been pulverised.",
                                                                "Blood loss from crushing and several lacerations to the neck.",
                                                                "Drowning and stabbing to the chest during a physical altercation.",
                                                                "Drowning and stabbing to the shoulder during a physical altercation.",
                                                                "Drowning and blood loss from a slit throat during a physical altercation.",

                                                                "Blood loss from several lacerations to the chest and ripped out eye, presumably during a violent animal attack.",
                                                                "Blood loss from several lacerations to the chest and right leg, presumably during a violent animal attack.",
                                                                "Blood loss from several lacerations to the chest, shoulder and legs presumably during a violent animal attack."
        };

        /// <summary>
        /// Filled only where the server RPC body runs, and appended to on every run; clients
        /// receive the raw id arrays instead.
        /// </summary>
        private List<Autopsy> Autopsies = new List<Autopsy>();
        /// <summary>
        /// Set on the server, then overwritten on each client from the RPC argument, so every peer
        /// holds the same value.
        /// </summary>
        public int ChosenReportId;

        private readonly int ReportAmount = 12;

        private void Awake()
        {
            StartCoroutine(DelayCoroutine());
        }

        private IEnumerator DelayCoroutine()
        {
            // A fixed five-second wait before setup is requested; both RPC bodies return early if
            // no network session is listening.
            yield return new WaitForSeconds(5f);
            SetupAutopsyValues();
        }

        private void SetupAutopsyValues()
        {
            // Every peer reaches this call, but under the ServerRpc attribute's default ownership
            // requirement only the owner's call is sent to the server.
            SetupAutopsyValuesServerRpc();
        }

        [ServerRpc]
        private void SetupAutopsyValuesServerRpc()
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
                return;

            int[] namesIds = new int[ReportAmount];
            int[] causeOfDeathIds = new int[ReportAmount];
            // Draws again until the index differs from every earlier slot; with fewer than 12
            // names or causes, these loops could never finish.
            for (int i = 0; i < ReportAmount; i++)
            {
                Autopsy autopsy = new Autopsy();
                int nameId = UnityEngine.Random.Range(0, Names.Count);

                do
                {
                    nameId = UnityEngine.Random.Range(0, Names.Count);
                } while (namesIds.Take(i).Contains(nameId));

                int causeOfDeathId = UnityEngine.Random.Range(0, CauseOfDeath.Count);

                do
                {
                    causeOfDeathId = UnityEngine.Random.Range(0, CauseOfDeath.Count);
                } while (causeOfDeathIds.Take(i).Contains(causeOfDeathId));

                namesIds[i] = nameId;
                causeOfDeathIds[i] = causeOfDeathId;

                autopsy.NameId = namesIds[i];
                autopsy.CauseOfDeathId = causeOfDeathIds[i];
                autopsy.Id = i;

                Autopsies.Add(autopsy);
            }

            // Integer Range excludes the maximum, so the chosen id is 0–11.
            ChosenReportId = UnityEngine.Random.Range(0, ReportAmount);

            // Clients rebuild the strings and textures from their own lists, so those lists must
            // match on every peer.
            SetupAutopsyValuesClientRpc(namesIds, causeOfDeathIds, ChosenReportId);
        }

        [ClientRpc]
        private void SetupAutopsyValuesClientRpc(int[] nameIds, int[] causeOfDeathIds, int reportId)
        {
            if (NetworkManager == null || !NetworkManager.IsListening)
                return;

            ChosenReportId = reportId;

            for (int i = 0; i < ReportAmount; i++)
            {

                // Reading .material gives this renderer its own material instance, so each report
                // can show a different texture.
                ReportRenderers[i].material.SetTexture("_BaseColorMap", ReportTextures[causeOfDeathIds[i]]);

                // Report i's paper and its morgue label show the same name.
                NameTexts[i].text = Names[nameIds[i]];
                MorgueNameTexts[i].text = Names[nameIds[i]];
            }

            // The hint is looked up on each client at this point, and the null-conditional below
            // skips it if none exists.
            AutopsyHint = FindObjectOfType<AutopsyHint>();

            // For example, reportId 4 with causeOfDeathIds[4] = 12 puts the thirteenth cause
            // string on the hint.
            AutopsyHint?.SetText(this.CauseOfDeath[causeOfDeathIds[ChosenReportId]]);
        }
    }
}

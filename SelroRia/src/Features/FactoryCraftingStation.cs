/*
 * Runs a networked fabrication station where players insert materials through a hatch, page
 * through recipes and fabricate items. Every player input goes through a server RPC. The server
 * keeps the real material counts in CraftingItems and the selected recipe, checks each request,
 * then broadcasts a copy of the counts so each client can redraw its text, wireframe, sounds and
 * animations. Counts are loaded from CurrentSave once all connected players have reported in, and
 * are written back on despawn when the ship leaves without everyone dead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features
{
    internal class FactoryCraftingStation : NetworkBehaviour
    {
        /// <summary>
        /// Picks the recipe set in Awake: true puts "Operating panel" first and leaves out "Blank
        /// floppy disc". Both sets hold 17 recipes, but their positions differ, and ItemMadeEvent
        /// is indexed by position.
        /// </summary>
        public bool IsOnGratar = true;

        #region Hatch

        [Header("Hatch")]
        private bool IsHatchOpen = false;
        /// <summary>
        /// Seconds left before the server closes the hatch. It is armed to 3 on open and on every
        /// material insert, and counted down only on the server.
        /// </summary>
        private float HatchCloseTimer = 0;
        public Animator HatchAnimator;

        #endregion

        #region SFX

        public AudioSource HatchSfx;
        public AudioSource ScreenSfx;
        public AudioSource SelectScreenSfx;
        public AudioSource ButtonSfx;
        public AudioSource KeyboardSfx;
        public AudioSource FabricationMachineSfx;

        public AudioClip HatchOpenClip;
        public AudioClip HatchCloseClip;
        public AudioClip HatchInsert;

        public AudioClip AmountIncrease;
        public AudioClip AmountDecrease;

        public AudioClip SelectNext;
        public AudioClip SelectPrevious;

        public AudioClip ButtonPress;
        public AudioClip KeyPress;
        public AudioClip FabricateClip;

        #endregion

        #region StorageDisplay

        [Header("StorageDisplay")]
        private List<int> CraftingItems = new List<int>();
        /// <summary>
        /// Entry i shows the count of material i. Materials beyond the list's length are not shown.
        /// </summary>
        public List<TMP_Text> ItemAmountDisplays = new List<TMP_Text>();

        #endregion

        #region CraftingMenu

        [Header("CraftingMenu")]
        private int CurrentSelectedRecipe = 0;
        #region Display

        public TMP_Text ItemName;
        public TMP_Text ItemListInfo;
        public TMP_Text ItemAmountInfo;
        public TMP_Text Confirmation;
        public TMP_Text Selection;
        public MeshRenderer WireframeRenderer;

        #endregion
        public List<CraftableItem> CraftableItems = new List<CraftableItem>();

        /// <summary>
        /// Read in Awake by fixed indexes 0–17 whatever IsOnGratar is, so the list needs at least
        /// 18 textures.
        /// </summary>
        public List<Texture2D> Wireframe;

        /// <summary>
        /// Invoked by recipe index in TryFabricateServerRpc, so its order must match the
        /// CraftableItems order built in Awake for the current IsOnGratar setting.
        /// </summary>
        public List<UnityEvent> ItemMadeEvent;

        public InteractTrigger NextTrigger;
        public InteractTrigger PreviousTrigger;
        public InteractTrigger ConfirmTrigger;
        public BoxCollider ConfirmTriggerCollider;

        public Animator ButtonAnimatorNext;
        public Animator ButtonAnimatorPrevious;

        public Animator FabricationMachineAnimator;

        #endregion


        /// <summary>
        /// Each recipe pairs material ids with required amounts by position. For example, "Shotgun
        /// shell 4x" uses ids 0, 3 and 7 (Plastic stock, Copper wiring, Chemicals) at 2 each.
        /// </summary>
        private void Awake()
        {
            if (IsOnGratar)
            {
                CraftableItems.Add(new CraftableItem("Operating panel 1x", [0, 1, 2, 3, 4, 5], [24, 4, 4, 6, 8, 9], this.Wireframe[0]));
            }
            CraftableItems.Add(new CraftableItem("Triangulation device 2x", [1, 2, 3, 4, 6], [1, 1, 1, 1, 1], this.Wireframe[1]));
            CraftableItems.Add(new CraftableItem("Double-barrel shotgun 1x", [0, 1, 3, 5, 6], [18, 6, 4, 4, 4], this.Wireframe[2]));
            CraftableItems.Add(new CraftableItem("Shotgun shell 4x", [0, 3, 7], [2, 2, 2], this.Wireframe[3]));
            CraftableItems.Add(new CraftableItem("Adrenaline stim 2x", [0, 7], [1, 1], this.Wireframe[4]));
            CraftableItems.Add(new CraftableItem("Health stim 2x", [0, 7], [1, 1], this.Wireframe[5]));
            CraftableItems.Add(new CraftableItem("Pulatrum spore emitter 2x", [1, 3, 5, 6, 7], [2, 2, 4, 2, 4], this.Wireframe[6]));
            CraftableItems.Add(new CraftableItem("Boombox 1x", [2, 3, 6], [1, 1, 1], this.Wireframe[7]));
            CraftableItems.Add(new CraftableItem("Advanced flashlights 2x", [0, 3, 4, 5, 6], [3, 1, 1, 2, 1], this.Wireframe[8]));
            CraftableItems.Add(new CraftableItem("Fog reducer 1x", [1, 3, 4, 5, 6, 7], [1, 1, 1, 1, 2, 2], this.Wireframe[9]));
            CraftableItems.Add(new CraftableItem("Radar booster 1x", [1, 3, 4, 6], [1, 2, 1, 2], this.Wireframe[10]));
            CraftableItems.Add(new CraftableItem("Action figure 1x", [0], [4], this.Wireframe[11]));
            CraftableItems.Add(new CraftableItem("Weed killer 1x", [0, 5, 7], [2, 1, 2], this.Wireframe[12]));
            CraftableItems.Add(new CraftableItem("De-weed 1x", [0, 5, 7], [5, 2, 4], this.Wireframe[13]));
            CraftableItems.Add(new CraftableItem("Pesticide sprinkler 1x", [0, 2, 4, 5, 6, 7], [4, 1, 1, 3, 2, 5], this.Wireframe[14]));
            CraftableItems.Add(new CraftableItem("Fabricated key 12x", [1, 3, 5], [1, 2, 1], this.Wireframe[15]));
            if (!IsOnGratar)
            {
                CraftableItems.Add(new CraftableItem("Blank floppy disc 1x", [0, 2, 3], [2, 1, 3], this.Wireframe[16]));
            }
            CraftableItems.Add(new CraftableItem("Single-barrel shotgun 1x", [0, 1, 3, 5, 6], [16, 8, 8, 8, 2], this.Wireframe[17]));
        }

        #region Intialization

        /// <summary>
        /// Counts NotifyServerRpc calls on the server, one per spawned instance. Only the server's
        /// copy is ever incremented.
        /// </summary>
        private int PlayersLoaded=0;
        public override void OnNetworkSpawn()
        {
            StartCoroutine(WaitForPlayersCoroutine());
            // Each instance reports its spawn to the server so the server's coroutine can tell
            // when every connected player has loaded the station.
            NotifyServerRpc();
        }
        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();
            // Persists counts only from the server, and only when the ship is leaving with at
            // least one player alive. Index i of the list is saved as item i.
            if (IsServer && StartOfRound.Instance.shipIsLeaving && !StartOfRound.Instance.allPlayersDead)
            {
                for(int i = 0; i < CraftingItems.Count; i++)
                {
                    SelroRiaPlugin.CurrentSave.SetItemValue(i, CraftingItems[i]);
                }
            }
        }
        [ServerRpc(RequireOwnership = false)]
        private void NotifyServerRpc()
        {
            PlayersLoaded++;
        }
        private IEnumerator WaitForPlayersCoroutine()
        {
            // Checked once per frame until the server has heard from as many instances as
            // GameNetworkManager reports connected players. A further one-second wait follows.
            while (PlayersLoaded < GameNetworkManager.Instance.connectedPlayers)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1f);
            // Loads only on the server and only when a save exists. With no save, CraftingItems
            // stays empty.
            if ((IsServer || IsHost) && SelroRiaPlugin.CurrentSave != null)
                SetIntialAmount();
        }
        #endregion

        #region Hatch_Updates

        private void Update()
        {
            // The hatch timer runs only on the server. When it reaches zero, the close is
            // broadcast, so the hatch stays open 3 seconds after the last open or insert.
            if (IsServer)
            {
                if (IsHatchOpen)
                {
                    if (HatchCloseTimer > 0)
                        HatchCloseTimer -= Time.deltaTime;
                    else if (IsHatchOpen == true)
                        OpenHatchClientRpc(false);
                }
            }
        }

        #endregion

        #region Item_Selection

        [ServerRpc(RequireOwnership = false)]
        private void UpdateSelectedItemServerRpc(int page)
        {
            // Rejects pages outside the recipe list, then broadcasts the current counts for that
            // page without changing the server's own selection.
            if (page < 0 || page >= CraftableItems.Count)
                return;
            UpdateSelectedItemClientRpc(CraftingItems.ToArray(), page);
        }
        [ClientRpc]
        private void UpdateSelectedItemClientRpc(int[] items, int page)
        {
            // The server already holds the authoritative selection, so only clients copy the page.
            if(!IsServer)
                CurrentSelectedRecipe = page;
            ItemName.text = "> " + CraftableItems[page].Name;
            string itemsText = "";
            for (int i = 0; i < CraftableItems[page].RequiredMaterials.Length; ++i)
            {
                itemsText += getNameOfIngredient(CraftableItems[page].RequiredMaterials[i]) + "\n";
            }
            ItemListInfo.text = itemsText;
            string amountText = "";
            for (int i = 0; i < CraftableItems[page].RequiredAmounts.Length; ++i)
            {
                string condition;
                // Marks each line X when short and O when met. For example, holding 1 Plastic
                // stock against a need of 2 gives "1/2 - X".
                if (items[CraftableItems[page].RequiredMaterials[i]] < CraftableItems[page].RequiredAmounts[i]) condition = " - X";
                else condition = " - O";
                amountText += items[CraftableItems[page].RequiredMaterials[i]].ToString() + "/" + CraftableItems[page].RequiredAmounts[i] + condition + "\n";
            }
            // Swaps the recipe's wireframe texture into this renderer's material.
            WireframeRenderer.material.SetTexture("_BaseColorMap", CraftableItems[page].Wireframe);
            ItemAmountInfo.text = amountText;
            // CheckIfEnoughItems reads CurrentSelectedRecipe rather than page. On clients that was
            // just set to page.
            Confirmation.text = CheckIfEnoughItems(items);
            Selection.text = SetSelectionText(page);
        }
        /// <summary>
        /// Builds one character per recipe with "o" at the selected one. With 17 recipes and page 2
        /// the result is two dots, "o", then 14 dots.
        /// </summary>
        string SetSelectionText(int page)
        {
            string selectionText = "";
            for (int i = 0; i < CraftableItems.Count; ++i)
            {
                if (i == page)
                    selectionText += "o";
                else
                    selectionText += ".";
            }
            return selectionText;
        }
        /// <summary>
        /// Besides choosing the prompt text, this enables or disables the confirm trigger on the
        /// calling instance. Only the first shortfall matters.
        /// </summary>
        string CheckIfEnoughItems(int[] items)
        {
            bool enough_items = true;
            for (int i = 0; i < CraftableItems[CurrentSelectedRecipe].RequiredAmounts.Length; i++)
            {
                if (CraftableItems[CurrentSelectedRecipe].RequiredAmounts[i] > items[CraftableItems[CurrentSelectedRecipe].RequiredMaterials[i]])
                {
                    enough_items = false;
                    break;
                }
            }

            if (enough_items)
            {
                ConfirmTrigger.interactable = true;
                return "> Fabricate item y/n?";
            }
            else
            {
                ConfirmTrigger.interactable = false;
                return "Not enough resources";
            }
        }

        /// <summary>
        /// Any id outside 0–7 yields an empty string, which shows as a blank line in the material
        /// list.
        /// </summary>
        string getNameOfIngredient(int item)
        {
            switch (item)
            {
                case 0:
                    return "Plastic stock";
                case 1:
                    return "Steel";
                case 2:
                    return "Circuit boards";
                case 3:
                    return "Copper wiring";
                case 4:
                    return "Lithium";
                case 5:
                    return "Rubber";
                case 6:
                    return "Cables";
                case 7:
                    return "Chemicals";
                default:
                    return "";
            }
        }
        #endregion

        #region Item_Input

        public void IncreaseItemValue(int item)
        {
            IncreaseItemValues(item, false);
            
        }
        public void IncreaseItemValueBig(int item)
        {
            IncreaseItemValues(item, true);

        }
        /// <summary>
        /// The client computes the amount, but the server checks it again before applying it.
        /// </summary>
        private void IncreaseItemValues(int item, bool large)
        {
            IncreaseItemValueServerRpc(item, GetInputAmount(item, large));
        }
        /// <summary>
        /// Gives the small or large insert amount per material id. For example, Rubber (5) adds 3
        /// or 12. Unknown ids return 0.
        /// </summary>
        private int GetInputAmount(int item, bool large)
        {
            int value = 0;
            switch (item)
            {
                case 0:
                    if (large) value = 14;
                    else value = 7;
                    break;
                case 1:
                    if (large) value = 6;
                    else value = 3;
                    break;
                case 2:
                    if (large) value = 4;
                    else value = 1;
                    break;
                case 3:
                    if (large) value = 6;
                    else value = 3;
                    break;
                case 4:
                    if (large) value = 8;
                    else value = 4;
                    break;
                case 5:
                    if (large) value = 12;
                    else value = 3;
                    break;
                case 6:
                    if (large) value = 8;
                    else value = 3;
                    break;
                case 7:
                    if (large) value = 12;
                    else value = 5;
                    break;
            }
            return value;
        }
        [ServerRpc(RequireOwnership = false)]
        private void IncreaseItemValueServerRpc(int item, int value)
        {
            // Ids beyond the loaded counts are ignored. This includes every id before
            // SetIntialAmount has run.
            if (item < 0 || item >= CraftingItems.Count)
                return;
            // Only the exact small or large amount for that material is accepted; any other value
            // is dropped.
            if (value != GetInputAmount(item, false) && value != GetInputAmount(item, true))
                return;
            ApplyItemValue(item, value);
        }
        /// <summary>
        /// Shared by inserts (positive values) and fabrication (negative values). Each call
        /// broadcasts the full counts twice, once for the storage displays and once to refresh the
        /// recipe view and confirm prompt.
        /// </summary>
        private void ApplyItemValue(int item, int value)
        {
            CraftingItems[item] += value;
            bool increase = value > 0;
            UpdateItemValueClientRpc(CraftingItems.ToArray(), increase);
            UpdateSelectedItemClientRpc(CraftingItems.ToArray(), CurrentSelectedRecipe);
            // Only inserts rearm the hatch timer, so the hatch stays open while materials keep
            // arriving.
            if (increase)
                HatchCloseTimer = 3;
        }
        [ClientRpc]
        private void UpdateItemValueClientRpc(int[] items, bool increase)
        {
            // Insert sounds play only for increases. Decreases from fabrication rely on
            // FabricateItemClientRpc for their sound.
            if (increase)
            {
                HatchSfx.PlayOneShot(HatchInsert);
                ScreenSfx.PlayOneShot(AmountIncrease);
            }
            UpdateAmountVisuals(items);
        }
        public void UpdateAmountVisuals(int[] items)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (ItemAmountDisplays.Count > i)
                {
                    ItemAmountDisplays[i].text = items[i].ToString();
                }
            }
        }
        /// <summary>
        /// AddRange appends, so this expects CraftingItems to be empty. A second call would add a
        /// second block of counts after the first.
        /// </summary>
        public void SetIntialAmount()
        {
            CraftingItems.AddRange(SelroRiaPlugin.CurrentSave.GetCraftingList());

            int[] items = CraftingItems.ToArray();
            // Counts are sent before the recipe view so that both displays show the same loaded
            // values.
            UpdateAllItemValuesClientRpc(items);
            UpdateSelectedItemClientRpc(items, CurrentSelectedRecipe);
        }
        [ClientRpc]
        private void UpdateAllItemValuesClientRpc(int[] items)
        {
            UpdateAmountVisuals(items);
        }

        #endregion

        #region Hatch_Input
         
        public void OpenHatch()
        {
            ChangeHatchStateServerRpc(true);
        }
        public void CloseHatch()
        {
            ChangeHatchStateServerRpc(false);
        }
        [ServerRpc(RequireOwnership = false)]
        private void ChangeHatchStateServerRpc(bool value)
        {
            // Opening arms the 3-second auto-close. Closing clears the timer so Update does not
            // fire a second close.
            if (value)
                HatchCloseTimer = 3;
            else
                HatchCloseTimer = 0;
            OpenHatchClientRpc(value);
        }
        [ClientRpc]
        private void OpenHatchClientRpc(bool value)
        {
            // A repeated request for the current state is ignored, so the animation and sound are
            // not replayed.
            if (IsHatchOpen != value)
            {
                IsHatchOpen = value;
                HatchAnimator.SetBool("open", value);
                if (value)
                    HatchSfx.PlayOneShot(HatchOpenClip);
                else
                    HatchSfx.PlayOneShot(HatchCloseClip);
            }
        }
        #endregion

        #region Crafting_Input

        /// <summary>
        /// The argument is a step added to the selection, not an absolute page. Its sign picks
        /// which button animates.
        /// </summary>
        public void NextPage(int page)
        {
            ChangePageServerRpc(page);
        }

        [ServerRpc(RequireOwnership = false)]
        private void ChangePageServerRpc(int page)
        {
            CurrentSelectedRecipe += page;
            // Wraps only to the ends rather than by modulo. With 17 recipes, 16 + 1 gives 0 and 0
            // − 1 gives 16; a step of +2 from 16 also gives 0.
            if (CurrentSelectedRecipe >= CraftableItems.Count)
                CurrentSelectedRecipe = 0;
            else if (CurrentSelectedRecipe < 0)
                CurrentSelectedRecipe = CraftableItems.Count-1;
            UpdateSelectedItemClientRpc(CraftingItems.ToArray(), CurrentSelectedRecipe);
            // A negative step plays the previous-button animation and sound; zero or positive
            // plays the next-button ones.
            bool previousPressed = page < 0;
            ChangePageClientRpc(previousPressed);
        }
        [ClientRpc]
        private void ChangePageClientRpc(bool previousPressed)
        {
            ButtonSfx.PlayOneShot(ButtonPress);
            if (!previousPressed)
            {
                ButtonAnimatorNext.SetTrigger("press");
                SelectScreenSfx.PlayOneShot(SelectNext);
            }
            else
            {
                ButtonAnimatorPrevious.SetTrigger("press");
                SelectScreenSfx.PlayOneShot(SelectPrevious);

            }
        }


        public void TryFabricate()
        {
            TryFabricateServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        private void TryFabricateServerRpc()
        {
            // Blocks a second fabrication until ReactivateKeyboardCoroutine clears the flag about
            // 3 seconds later.
            if (IsCrafting) return;
            bool enough_items = true;
            // Re-checks the server's own counts, since a client's prompt may be stale by the time
            // the request arrives.
            for (int i = 0; i < CraftableItems[CurrentSelectedRecipe].RequiredAmounts.Length; i++)
            {
                if (CraftableItems[CurrentSelectedRecipe].RequiredAmounts[i] > CraftingItems[CraftableItems[CurrentSelectedRecipe].RequiredMaterials[i]])
                {
                    enough_items = false;
                    break;
                }
            }
            if (enough_items)
            {
                for (int j = 0; j < CraftableItems[CurrentSelectedRecipe].RequiredMaterials.Length; j++)
                {
                    // Subtracts each requirement through ApplyItemValue. For "Shotgun shell 4x"
                    // this means −2 on materials 0, 3 and 7, with two broadcasts each.
                    ApplyItemValue(CraftableItems[CurrentSelectedRecipe].RequiredMaterials[j], -CraftableItems[CurrentSelectedRecipe].RequiredAmounts[j]);
                }
                // The event at the recipe's index produces the item. This index is why
                // ItemMadeEvent must follow the Awake order.
                ItemMadeEvent[CurrentSelectedRecipe].Invoke();
                FabricateItemClientRpc();

                IsCrafting = true;
            }
        }
        private bool IsCrafting = false;
        private IEnumerator ReactivateKeyboardCoroutine()
        {
            // Runs on every client. The confirm collider is off for 3 seconds, but only the
            // server's copy of IsCrafting is cleared afterwards.
            ConfirmTriggerCollider.enabled=false;
            yield return new WaitForSeconds(3f);
            ConfirmTriggerCollider.enabled = true;
            if (IsServer)
                IsCrafting = false;
        }
        [ClientRpc]
        private void FabricateItemClientRpc()
        {
            // Starts the local 3-second lockout together with the keyboard, screen and machine
            // feedback for the fabrication.
            StartCoroutine(ReactivateKeyboardCoroutine());
            KeyboardSfx.PlayOneShot(KeyPress);
            ScreenSfx.PlayOneShot(AmountDecrease);
            FabricationMachineSfx.PlayOneShot(FabricateClip);
            FabricationMachineAnimator.SetTrigger("fabricate");
        }
#endregion
    }
}

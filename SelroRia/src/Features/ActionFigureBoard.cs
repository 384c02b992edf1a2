/*
 * Runs a networked card battle between two action figures set on a table, with side A as index 0
 * and side B as index 1 throughout. Figures are placed through slot triggers; the server records
 * who placed each one and every client snaps the item onto its slot, after which the start trigger
 * opens. During a battle the server deals four-card hands by weighted draw, waits for both sides
 * to pick a slot, resolves the two moves into health, bonus and counter changes, and opens the
 * next round after a delay. It ends the battle on a death, a player's death or 240 seconds without
 * a new round. Server state travels to clients only through the ClientRpc arguments, and clients
 * turn them into card, token, light and music animations run as coroutines.
 */
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace SelroRia.Features
{
    /// <summary>
    /// Methods take side 0 for A and 1 for B in their player, figureId and card-set parameters;
    /// SetMoveInteracts also accepts 2 for both sides at once.
    /// </summary>
    internal class ActionFigureBoard : NetworkBehaviour
    {
        /// <summary>
        /// Used to test IsSpawned before the server accepts a placement, and passed as the parent
        /// to DiscardHeldObject when a figure is put down.
        /// </summary>
        public NetworkObject NetworkObject;

        /// <summary>
        /// Slot anchors for the two figures: their world pose is copied onto the items when
        /// syncing, and their local position is the drop point when placing.
        /// </summary>
        [Header("Board figure placement")]
        [SerializeField]
        private Transform FigurePositionA;
        [SerializeField]
        private Transform FigurePositionB;

        /// <summary>
        /// The placed items, or null while a slot is empty; Update drops a reference once that item
        /// is no longer a child of the board.
        /// </summary>
        ActionFigureItem FigureItemA;
        ActionFigureItem FigureItemB;

        [SerializeField]
        InteractTrigger ActionfigurePlaceTriggerA;
        [SerializeField]
        InteractTrigger ActionfigurePlaceTriggerB;

        /// <summary>
        /// Per-side battle state. StartGameServerRpc replaces these with new objects that hold the
        /// items' starting health, and Update nulls them when a figure leaves, so they only mean
        /// something during a battle.
        /// </summary>
        [SerializeField]
        ActionFigure FigureA;
        [SerializeField]
        ActionFigure FigureB;

        [Header("Board game management")]
        [SerializeField]
        InteractTrigger GameStartTrigger;
        /// <summary>
        /// Four triggers per side, indexed like the hand slots: NextRoundClientRpc sets the hover
        /// text of trigger i from slot i, and the slot index comes back as interactId.
        /// </summary>
        [SerializeField]
        List<InteractTrigger> MoveTriggersA;
        [SerializeField]
        List<InteractTrigger> MoveTriggersB;
        [SerializeField]
        List<InteractTrigger> StealTriggersA;
        [SerializeField]
        List<InteractTrigger> StealTriggersB;

        [Header("Board game visuals")]
        [SerializeField]
        private List<Texture2D> AttackCardTextures;
        [SerializeField]
        private Texture2D AttackDefaultCardTexture;
        [SerializeField]
        private Texture2D AttackBlindedTexture;
        [SerializeField]
        private Transform CardStackTransform;
        /// <summary>
        /// CardsA/B are the dealt card objects, CardTransformsA/B their resting poses on the table,
        /// and CardsRevealA/B the copies that Vision and the steal step scale in; every list is
        /// indexed by hand slot 0 to 3.
        /// </summary>
        [SerializeField]
        private List<Transform> CardsA;
        [SerializeField]
        private List<Transform> CardsRevealA;
        [SerializeField]
        private List<Transform> CardTransformsA;
        [SerializeField]
        private List<Transform> CardsB;
        [SerializeField]
        private List<Transform> CardsRevealB;
        [SerializeField]
        private List<Transform> CardTransformsB;
        /// <summary>
        /// RenderersA/B draw each side's own hand. CardRevealRenderersA are filled with B's moves
        /// and CardRevealRenderersB with A's, so each side's reveal set shows the opponent's hand.
        /// </summary>
        [SerializeField]
        private List<MeshRenderer> RenderersA;
        [SerializeField]
        private List<MeshRenderer> CardRevealRenderersA;
        [SerializeField]
        private List<MeshRenderer> RenderersB;
        [SerializeField]
        private List<MeshRenderer> CardRevealRenderersB;
        /// <summary>
        /// Token i stands for the (i+1)-th health point; DisplayHealthTokens grows or shrinks
        /// tokens by this index.
        /// </summary>
        [SerializeField]
        private List<Transform> HealthTokenTransformsA;
        [SerializeField]
        private List<Transform> HealthTokenTransformsB;
        [SerializeField]
        private Transform DefenseTokenTransformA;
        [SerializeField]
        private Transform DefenseTokenTransformB;
        [SerializeField]
        private Transform PowerTokenTransformA;
        [SerializeField]
        private Transform PowerTokenTransformB;
        [SerializeField]
        private Transform VisionTokenTransformA;
        [SerializeField]
        private Transform VisionTokenTransformB;
        [SerializeField]
        private AnimationCurve CardMoveCurve;
        [SerializeField]
        private Light CardStealLightA;
        [SerializeField]
        private Light CardStealLightB;
        [SerializeField]
        private AudioSource TableSfx;
        [SerializeField]
        private AudioSource TableMusicSfx;
        [SerializeField]
        private List<AudioClip> TableMusicTracks;
        /// <summary>
        /// Picked at random for each battle and passed to clients, so every client plays the same
        /// track.
        /// </summary>
        private int CurrentTrack = 0;
        [SerializeField]
        private AudioSource RadioSfx;
        [SerializeField]
        private AudioClip CardSlideClip;
        [SerializeField]
        private AudioClip CardFlipClip;
        [SerializeField]
        private AudioClip CardRevealClip;
        [SerializeField]
        private AudioClip CardStealLightClipOn;
        [SerializeField]
        private AudioClip CardStealLightClipOff;
        [SerializeField]
        private AudioClip ToxicRoundClip;
        [SerializeField]
        private AudioClip BattleStartClip;
        [SerializeField]
        private AudioClip BattleEndClip;

        /// <summary>
        /// Filled in Awake. A move's position in this list is the move id stored in the hand
        /// arrays, returned by ChooseWeightedCard and switched on in CalculateMoves.
        /// </summary>
        List<Move> Moves = new List<Move>();

        /// <summary>
        /// InBattle and BattleEndCountdown are kept on the server; the countdown is filled with 240
        /// seconds at the start and again at every round.
        /// </summary>
        bool InBattle = false;
        float BattleEndCountdown = 0f;
        /// <summary>
        /// Rounds in the current battle; from round 16 on, every round is toxic.
        /// </summary>
        int roundCounter = 0;

        /// <summary>
        /// Server-side choices for the round. ChosenMove is a move id, -1 until that side picks,
        /// and ChosenCard is the slot it came from. ChosenStealMove/Card carry a stolen move into
        /// the slot the thief just played, for NextRoundServerRpc to refill.
        /// </summary>
        int ChosenMoveA = 0;
        int ChosenCardA = 0;
        int ChosenStealMoveA = 0;
        int ChosenStealCardA = 0;
        int ChosenMoveB = 0;
        int ChosenCardB = 0;
        int ChosenStealMoveB = 0;
        int ChosenStealCardB = 0;
        /// <summary>
        /// Set on the server once both moves are in; Update counts CalculateTimer down and then
        /// resolves the round.
        /// </summary>
        float CalculateTimer = 0f;
        bool CalculateImpulse = false;

        /// <summary>
        /// Client ids of the players who placed figure A and figure B. They are equal when one
        /// player placed both, which lets that player drive both hands.
        /// </summary>
        int LocalPlayerAid = 0;
        int LocalPlayerBid = 0;
        /// <summary>
        /// Each side's four-card hand as move ids; -1 marks a slot that was played, stolen or
        /// cleared and must be redrawn.
        /// </summary>
        int[] PlayerMovesA = new int[4] { -1, -1, -1, -1 };
        int[] PlayerMovesB = new int[4] { -1, -1, -1, -1 };

        /// <summary>
        /// Half-second grace after a placement during which Update skips every check below it, so a
        /// just-placed item is not read as one taken off the table.
        /// </summary>
        float JustPlacedTimer = 0f;

        PlayerControllerB PlayerA;
        PlayerControllerB PlayerB;

        /// <summary>
        /// AdditionalDamage is the Power bonus waiting for that side's next move. The defence,
        /// vision and blinded counters are set to 3 and drop by one in each NextRoundServerRpc.
        /// ToxicRound makes the next resolution hurt both figures, and CardResetRoundCounter lifts
        /// the play caps every ninth round.
        /// </summary>
        int AdditionalDamageA = 0;
        int AdditionalDamageB = 0;
        int ExtraDefenceRoundCounterA = 0;
        int ExtraDefenceRoundCounterB = 0;
        int ViewCardsRoundCounterA = 0;
        int ViewCardsRoundCounterB = 0;
        int BlindedRoundsCounterA = 0;
        int BlindedRoundsCounterB = 0;
        bool ToxicRound = false;
        int CardResetRoundCounter = 0;

        /// <summary>
        /// True while a side that played Snatch still has to pick an opponent card;
        /// RemoveCardsImpulse asks ClearAllCards to wipe both hands.
        /// </summary>
        bool CardStealSequenceA = false;
        bool CardStealSequenceB = false;
        bool RemoveCardsImpulse = false;

        /// <summary>
        /// Health before the current resolution, sent to clients so token animations start from the
        /// old value.
        /// </summary>
        int PreviousHealthA = 0;
        int PreviousHealthB = 0;
        /// <summary>
        /// Synced is set by SetValuesOnClientRpc, and the per-figure flags make the late-join
        /// battle setup run once per figure. CanStartGame and StartCooldown block a new start for
        /// 1.5 seconds after a game ends.
        /// </summary>
        bool Synced = false;
        bool FigureASynced = false;
        bool FigureBSynced = false;
        bool MusicPlaying = false;
        bool CanStartGame = true;
        float StartCooldown = 0f;

        /// <summary>
        /// Puts the table into its idle state: start, move and steal triggers off, both health
        /// rows, all special tokens and both reveal sets shrunk.
        /// </summary>
        private void Awake()
        {
            GameStartTrigger.interactable = false;
            SetMoveInteracts(false, 2);
            SetStealInteracts(false, 0);
            SetStealInteracts(false, 1);
            DisplayCurrentHealth(0, 0, 0);
            DisplayCurrentHealth(0, 0, 1);
            HideAllSpecialTokens();
            StartCoroutine(RevealCardsCoroutine(0, true));
            StartCoroutine(RevealCardsCoroutine(1, true));

            // AttackCardTextures needs at least twelve entries or Awake throws. Each move's first
            // argument equals its list position, which is the id CalculateMoves switches on, so
            // the adding order must stay as it is.
            Moves.Add(new Move(0, "attack", 40, 50, "Play Punch : [E]", "BattleAttack", 2f, AttackCardTextures[0]));
            Moves.Add(new Move(1, "Block", 40, 50, "Play Block : [E]", "BattleBlock", 2f, AttackCardTextures[1]));
            Moves.Add(new Move(2, "Blast", 10, 50, "Play Blast : [E]", "BattleBlast", 2f, AttackCardTextures[2]));
            Moves.Add(new Move(3, "Power", 5, 5, "Play Power : [E]", "BattlePower", 2f, AttackCardTextures[3]));
            Moves.Add(new Move(4, "Snatch", 8, 5, "Play Steal : [E]", "BattleSnatch", 2f, AttackCardTextures[4]));
            Moves.Add(new Move(5, "Heal", 4, 3, "Play Heal : [E]", "BattleHeal", 2f, AttackCardTextures[5]));
            Moves.Add(new Move(6, "Clear", 3, 2, "Play Clear : [E]", "BattleClear", 2f, AttackCardTextures[6]));
            Moves.Add(new Move(7, "Nuke", 2, 1, "Play Explode : [E]", "BattleNuke", 2.5f, AttackCardTextures[7]));
            Moves.Add(new Move(8, "Defend", 5, 2, "Play Defense : [E]", "BattleDefend", 2f, AttackCardTextures[8]));
            Moves.Add(new Move(9, "Vision", 8, 2, "Play Vision : [E]", "BattleVision", 2f, AttackCardTextures[9]));
            Moves.Add(new Move(10, "SuperHeal", 1, 1, "Play Super Heal : [E]", "BattleSuperHeal", 2f, AttackCardTextures[10]));
            Moves.Add(new Move(11, "Blind", 5, 2, "Play Blind : [E]", "BattleBlind", 2f, AttackCardTextures[11]));
        }

        /// <summary>
        /// Any client may ask. The server answers all clients with its figure item ids, battle flag
        /// and track, an id of 0 meaning an empty slot.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void CheckSyncServerRpc()
        {
            //Find the objects already on the table when players sync
            ulong objectIdA = 0;
            ulong objectIdB = 0;

            if (FigureItemA != null)
            {
                objectIdA = FigureItemA.NetworkObject.NetworkObjectId;
            }

            if (FigureItemB != null)
            {
                objectIdB = FigureItemB.NetworkObject.NetworkObjectId;
            }

            // Also called by the server itself in StartGameServerRpc and CalculateMoves, so
            // clients get the server's figure references before a battle starts and before every
            // resolution.
            SetValuesOnClientRpc(objectIdA, objectIdB, InBattle, CurrentTrack);
        }

        private void Update()
        {
            // Update runs on every instance. Until a sync answer arrives, this requests one every
            // frame once the board is spawned and the local client has control.
            if (!Synced)
            {
                if (NetworkObject.IsSpawned && StartOfRound.Instance.localClientHasControl)
                {
                    CheckSyncServerRpc();
                }
            }

            // Every check below waits until a placement's grace period has run out.
            if (JustPlacedTimer > 0f)
            {
                JustPlacedTimer -= Time.deltaTime;
            }
            else
            {
                //If we have a networkobject but it is no longer on the table, remove it
                if (FigureItemA != null)
                {
                    //Is figure item on this NetworkObject
                    if (FigureItemA.GetComponentInParent<ActionFigureBoard>() == null)
                    {
                        // An item picked up off the table no longer has the board as an ancestor;
                        // clearing the reference reopens the slot and closes the start trigger.
                        FigureItemA = null;
                        FigureA = null;
                        GameStartTrigger.interactable = false;
                        ActionfigurePlaceTriggerA.interactable = true;
                    }
                }
                if (FigureItemB != null)
                {
                    //Is figure item on this NetworkObject
                    if (FigureItemB.GetComponentInParent<ActionFigureBoard>() == null)
                    {
                        FigureItemB = null;
                        FigureB = null;
                        GameStartTrigger.interactable = false;
                        ActionfigurePlaceTriggerB.interactable = true;
                    }
                }

                // CalculateImpulse is only set in SetMoveServerRpc, so this runs on the server:
                // after the timer it vanishes both played cards on all clients and resolves the
                // round.
                if (CalculateImpulse == true)
                {
                    if (CalculateTimer > 0)
                    {
                        CalculateTimer -= Time.deltaTime;
                    }
                    else
                    {
                        RemoveCardsFromTableClientRpc(ChosenCardA, ChosenCardB);
                        CalculateMoves();
                        CalculateImpulse = false;
                    }
                }

                // Server only. A dead player ends the battle: -2 tells DisplayMovesClientRpc to
                // play no move, and the override names the surviving side as winner.
                if (IsServer)
                {
                    if (InBattle)
                    {
                        if (PlayerA.isPlayerDead)
                        {
                            PreviousHealthA = FigureA.Health;
                            PreviousHealthB = FigureB.Health;
                            DisplayMovesClientRpc(true, false, -2, -2, 0, 0, PreviousHealthA, PreviousHealthB);
                            EndGameServerRpc(1);
                        }
                        else if (PlayerB.isPlayerDead)
                        {
                            PreviousHealthA = FigureA.Health;
                            PreviousHealthB = FigureB.Health;
                            DisplayMovesClientRpc(false, true, -2, -2, 0, 0, PreviousHealthA, PreviousHealthB);
                            EndGameServerRpc(2);
                        }
                    }
                    // After EndGameServerRpc, StartCooldown counts down 1.5 seconds before
                    // StartGameServerRpc accepts a new start.
                    if (!CanStartGame)
                    {
                        if (StartCooldown > 0)
                        {
                            StartCooldown -= Time.deltaTime;
                        }
                        else
                        {
                            CanStartGame = true;
                        }
                    }
                    // When the inactivity timer runs out during a battle, the game ends as a draw:
                    // both figures are marked dead, so neither is crowned.
                    if (BattleEndCountdown > 0)
                    {
                        BattleEndCountdown -= Time.deltaTime;
                    }
                    else
                    {
                        if (InBattle)
                        {
                            FigureA.Dead = FigureB.Dead = true;
                            PreviousHealthA = FigureA.Health;
                            PreviousHealthB = FigureB.Health;
                            DisplayMovesClientRpc(true, true, -2, -2, 0, 0, PreviousHealthA, PreviousHealthB);
                            EndGameServerRpc(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the server's snapshot on every client, late joiners included: it resolves the
        /// ids to items, snaps them onto the slots and, while a battle runs, replays the battle
        /// start once per figure and locks the table.
        /// </summary>
        [ClientRpc]
        void SetValuesOnClientRpc(ulong objectIdA, ulong objectIdB, bool inBattle, int track)
        {
            Synced = true;
            if (objectIdA != 0)
            {
                // An id that is not spawned on this client, or whose object has no
                // ActionFigureItem, leaves the current reference unchanged.
                if (base.NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(objectIdA, out var value))
                {
                    ActionFigureItem component = value.GetComponent<ActionFigureItem>();
                    if (component != null)
                    {
                        FigureItemA = component;
                    }
                }
            }
            if (objectIdB != 0)
            {
                if (base.NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(objectIdB, out var value))
                {
                    ActionFigureItem component = value.GetComponent<ActionFigureItem>();
                    if (component != null)
                    {
                        FigureItemB = component;
                    }
                }
            }

            // Figure A is given floorYRot 0 and figure B 180, so the two stand with opposite floor
            // rotations.
            if (FigureItemA != null)
            {
                FigureItemA.GrabbableObject.floorYRot = 0;
                FigureItemA.gameObject.transform.eulerAngles = FigurePositionA.transform.eulerAngles;
                FigureItemA.gameObject.transform.position = FigurePositionA.transform.position;
            }

            if (FigureItemB != null)
            {
                FigureItemB.GrabbableObject.floorYRot = 180;
                FigureItemB.gameObject.transform.eulerAngles = FigurePositionB.transform.eulerAngles;
                FigureItemB.gameObject.transform.position = FigurePositionB.transform.position;
            }

            // Nothing here runs outside a battle, so a sync after a game ends only positions the
            // items.
            if (inBattle)
            {
                if (FigureItemA != null && FigureASynced == false)
                {
                    // The start trigger is only set while the animator is still in NoAnim, so a
                    // figure already animating is not restarted.
                    AnimatorStateInfo currentAnimation = FigureItemA.Animator.GetCurrentAnimatorStateInfo(0);
                    if (currentAnimation.IsName("NoAnim")) FigureItemA.Animator.SetTrigger("BattleStart");
                    FigureASynced = true;
                    // Music, the health rows and the start-state locks are set up only together
                    // with figure A; MusicPlaying keeps a second sync from starting the music
                    // again.
                    if (!MusicPlaying) StartCoroutine(SwitchBattleMusic(true, false, false, track));
                    DisplayCurrentHealth(4, 0, 0);
                    DisplayCurrentHealth(4, 0, 1);
                    SetBoardInteractables(false);
                    ActionfigurePlaceTriggerA.interactable = false;
                    ActionfigurePlaceTriggerB.interactable = false;
                }
                if (FigureItemB != null && FigureBSynced == false)
                {
                    AnimatorStateInfo currentAnimation = FigureItemB.Animator.GetCurrentAnimatorStateInfo(0);
                    if (currentAnimation.IsName("NoAnim")) FigureItemB.Animator.SetTrigger("BattleStart");
                    FigureBSynced = true;
                    ActionfigurePlaceTriggerA.interactable = false;
                    ActionfigurePlaceTriggerB.interactable = false;
                }

                GameStartTrigger.interactable = false;
                // The items are made ungrabbable only once both are known on this client.
                if (FigureItemB != null && FigureItemA != null)
                {
                    FigureItemA.GrabbableObject.grabbable = false;
                    FigureItemA.Collider.enabled = false;
                    FigureItemB.GrabbableObject.grabbable = false;
                    FigureItemB.Collider.enabled = false;
                }
            }
        }

        /// <summary>
        /// Called by slot A's trigger. Only a player who holds something and is not mid-grab sends
        /// it; the server then checks that it is an action figure.
        /// </summary>
        public void PlaceActionFigureA(PlayerControllerB player)
        {
            if (player.isHoldingObject && !player.isGrabbingObjectAnimation)
            {
                if (player.currentlyHeldObjectServer != null)
                {
                    PlaceActionFigureServerRpc(player.currentlyHeldObjectServer.NetworkObjectId, (int)player.playerClientId, 0);
                }
            }
        }

        public void PlaceActionFigureB(PlayerControllerB player)
        {
            if (player.isHoldingObject && !player.isGrabbingObjectAnimation)
            {
                if (player.currentlyHeldObjectServer != null)
                {
                    PlaceActionFigureServerRpc(player.currentlyHeldObjectServer.NetworkObjectId, (int)player.playerClientId, 1);
                }
            }
        }

        /// <summary>
        /// Ignored until the board is spawned. The server checks that the id is spawned and carries
        /// an ActionFigureItem, records the placer and the item, then tells every client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void PlaceActionFigureServerRpc(ulong objectId, int player, int figureId)
        {
            // if the board object is placed:
            if (NetworkObject.IsSpawned)
            {
                if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var value))
                {
                    return;
                }

                var component = value.GetComponent<ActionFigureItem>();

                if (component == null)
                {
                    return;
                }

                //Server side set my values to compare them
                if (figureId == 0)
                {
                    LocalPlayerAid = player;
                }
                else
                {
                    LocalPlayerBid = player;
                }

                // The server also starts the grace period, so its own Update does not drop the
                // item before the discard parents it to the board.
                JustPlacedTimer = 0.5f;

                if (figureId == 0)
                {
                    FigureItemA = component;
                }
                else
                {
                    FigureItemB = component;
                }

                PlaceActionFigureClientRpc(objectId, player, figureId);
            }
        }

        [ClientRpc]
        public void PlaceActionFigureClientRpc(ulong objectId, int player, int figureId)
        {
            // Every client records the placer before the item lookup, so the placer ids stay in
            // step even when the lookup fails here.
            if (figureId == 0)
            {
                LocalPlayerAid = player;
            }
            else
            {
                LocalPlayerBid = player;
            }

            if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out var value))
            {
                return;
            }

            var component = value.GetComponent<ActionFigureItem>();

            if (component == null)
            {
                return;
            }

            JustPlacedTimer = 0.5f;

            Vector3 PlacePosition;

            // World rotation is zeroed before the drop; the side sets floorYRot, 0 for A and 180
            // for B.
            if (figureId == 0)
            {
                PlacePosition = FigurePositionA.localPosition;
                component.GrabbableObject.floorYRot = 0;
                component.gameObject.transform.eulerAngles = Vector3.zero;
                FigureItemA = component;
            }
            else
            {
                PlacePosition = FigurePositionB.localPosition;
                component.GrabbableObject.floorYRot = 180;
                component.gameObject.transform.eulerAngles = Vector3.zero;
                FigureItemB = component;
            }

            // Opens the start trigger once both slots hold an item.
            CheckFigureItems();

            // Only the placer's own client performs the discard, since that client holds the item.
            if ((int)GameNetworkManager.Instance.localPlayerController.playerClientId != player)
            {
                return;
            }

            //Player local side navigates item
            var localPlayer = GameNetworkManager.Instance.localPlayerController;
            if (localPlayer.isHoldingObject && !localPlayer.isGrabbingObjectAnimation)
            {
                if (localPlayer.currentlyHeldObjectServer != null)
                {
                    // Drops the item as a child of the board's NetworkObject at the slot's local
                    // position, which is why localPosition was taken above.
                    localPlayer.DiscardHeldObject(true, NetworkObject, PlacePosition);
                }
            }
        }

        /// <summary>
        /// Only ever opens the start trigger; it is closed again by Update when a figure leaves and
        /// by SetBoardInteractables.
        /// </summary>
        private void CheckFigureItems()
        {
            if (FigureItemA != null && FigureItemB != null)
            {
                GameStartTrigger.interactable = true;
                ActionfigurePlaceTriggerA.interactable = false;
                ActionfigurePlaceTriggerB.interactable = false;
            }
        }

        /// <summary>
        /// Any client may call this; the server decides whether the start goes ahead.
        /// </summary>
        public void StartGame()
        {
            StartGameServerRpc();
        }

        /// <summary>
        /// end is true when a battle ends and false when one starts; it switches grabbing and
        /// colliders of both items together with the start trigger.
        /// </summary>
        private void SetBoardInteractables(bool end)
        {
            if (FigureItemA != null)
            {
                FigureItemA.GrabbableObject.grabbable = end;
                FigureItemA.Collider.enabled = end;
            }
            if (FigureItemB != null)
            {
                FigureItemB.GrabbableObject.grabbable = end;
                FigureItemB.Collider.enabled = end;
            }
            GameStartTrigger.interactable = end;
        }

        /// <summary>
        /// player 0 changes A's triggers, 1 B's and 2 both.
        /// </summary>
        private void SetMoveInteracts(bool value, int player)
        {
            if (player == 0 || player == 2)
            {
                foreach (InteractTrigger trigger in MoveTriggersA)
                {
                    trigger.interactable = value;
                }
            }
            if (player == 1 || player == 2)
            {
                foreach (InteractTrigger trigger in MoveTriggersB)
                {
                    trigger.interactable = value;
                }
            }
        }

        /// <summary>
        /// Only 0 and 1 act here; any other value changes nothing.
        /// </summary>
        private void SetStealInteracts(bool value, int player)
        {
            if (player == 0)
            {
                foreach (InteractTrigger trigger in StealTriggersA)
                {
                    trigger.interactable = value;
                }
            }
            if (player == 1)
            {
                foreach (InteractTrigger trigger in StealTriggersB)
                {
                    trigger.interactable = value;
                }
            }
        }

        /// <summary>
        /// Resolves the placers' client ids to player scripts and refuses the start if either
        /// player is dead or a figure item is missing, the latter also running EndGameServerRpc.
        /// Otherwise it resets all battle state, sends starting health and track to clients and
        /// deals the first round.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void StartGameServerRpc()
        {
            if (!CanStartGame)
            {
                return;
            }

            //Locate who has these IDs in player scripts
            foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            {
                if ((int)player.playerClientId == LocalPlayerAid)
                {
                    PlayerA = player;
                }
                if ((int)player.playerClientId == LocalPlayerBid)
                {
                    PlayerB = player;
                }
            }

            if (PlayerA.isPlayerDead || PlayerB.isPlayerDead)
            {
                return;
            }

            //Make sure the item objects have synced
            CheckSyncServerRpc();

            if (FigureItemA == null || FigureItemB == null)
            {
                EndGameServerRpc(0);
                return;
            }

            // 240 seconds without a new round ends the battle as a draw; NextRoundServerRpc
            // refills the countdown each round.
            BattleEndCountdown = 240f;
            roundCounter = 0;
            InBattle = true;
            PlayerMovesA = new int[4] { -1, -1, -1, -1 };
            PlayerMovesB = new int[4] { -1, -1, -1, -1 };
            // Battle damage and healing change these new objects, not the items, which only give
            // the starting health.
            ActionFigure ActionFigureA = new ActionFigure();
            ActionFigure ActionFigureB = new ActionFigure();
            ActionFigureA.Health = FigureItemA.Health;
            ActionFigureA.Dead = false;
            FigureA = ActionFigureA;
            ActionFigureB.Health = FigureItemB.Health;
            ActionFigureB.Dead = false;
            FigureB = ActionFigureB;
            AdditionalDamageA = 0;
            AdditionalDamageB = 0;
            CardStealSequenceA = false;
            CardStealSequenceB = false;
            BlindedRoundsCounterA = 0;
            BlindedRoundsCounterB = 0;
            ExtraDefenceRoundCounterA = 0;
            ExtraDefenceRoundCounterB = 0;
            RemoveCardsImpulse = false;
            // -1 means no steal is pending for either side.
            ChosenStealCardA = -1;
            ChosenStealCardB = -1;
            ChosenStealMoveA = -1;
            ChosenStealMoveB = -1;
            ResetCardCaps();
            // With int bounds Random.Range excludes the maximum, so the index always falls inside
            // TableMusicTracks.
            CurrentTrack = UnityEngine.Random.Range(0, TableMusicTracks.Count);

            StartGameClientRpc(FigureA.Health, FigureB.Health, CurrentTrack);
            NextRound();
        }

        /// <summary>
        /// Fades the music in with the start sound, grows both health rows from zero, locks the
        /// table and starts both figures' battle animations.
        /// </summary>
        [ClientRpc]
        private void StartGameClientRpc(int healthA, int healthB, int track)
        {
            StartCoroutine(SwitchBattleMusic(true, true, false, track));
            DisplayCurrentHealth(healthA, 0, 0);
            DisplayCurrentHealth(healthB, 0, 1);
            SetBoardInteractables(false);
            FigureItemA.Animator.SetTrigger("BattleStart");
            FigureItemB.Animator.SetTrigger("BattleStart");
        }

        private void NextRound()
        {
            NextRoundServerRpc();
        }

        /// <summary>
        /// Opens a round on the server: it advances the round and reset counters, lowers the effect
        /// counters, refills empty hand slots and sends both hands and all counters to every
        /// client.
        /// </summary>
        [ServerRpc]
        private void NextRoundServerRpc()
        {
            // A figure missing at this point ends the battle as a draw instead of dealing.
            if (FigureItemA == null || FigureItemB == null)
            {
                EndGameServerRpc(0);
                return;
            }

            roundCounter += 1;
            // CardResetRoundCounter is not reset when a battle starts or ends; it wraps to 0 once
            // it passes 8, so the caps are lifted on every ninth call.
            CardResetRoundCounter += 1;
            BattleEndCountdown = 240f;
            if (CardResetRoundCounter > 8)
            {
                CardResetRoundCounter = 0;
                ResetCardCaps();
            }

            // From round 16 on, each round is toxic: CalculateMoves deals the damage and clears
            // the flag, and it is set again here.
            if (roundCounter > 15) ToxicRound = true;

            // Counters drop before cards are dealt, so an effect set to 3 in a resolution reads 2
            // and then 1 over the next two rounds and 0 on the third.
            if (ExtraDefenceRoundCounterA > 0) ExtraDefenceRoundCounterA -= 1;
            if (ExtraDefenceRoundCounterB > 0) ExtraDefenceRoundCounterB -= 1;
            if (ViewCardsRoundCounterA > 0) ViewCardsRoundCounterA -= 1;
            if (ViewCardsRoundCounterB > 0) ViewCardsRoundCounterB -= 1;
            if (BlindedRoundsCounterA > 0) BlindedRoundsCounterA -= 1;
            if (BlindedRoundsCounterB > 0) BlindedRoundsCounterB -= 1;

            // -1 means neither side has picked yet; SetMoveServerRpc fills these in.
            ChosenMoveA = -1;
            ChosenMoveB = -1;

            // The arrays start at 0; -1 marks the slots refilled this round, so clients deal only
            // those and leave kept cards in place.
            int[] animateCardsA = new int[4];
            int[] animateCardsB = new int[4];
            for (int i = 0; i < PlayerMovesA.Length; i++)
            {
                if (PlayerMovesA[i] == -1)
                {
                    // The slot the thief just played takes the stolen move instead of a random
                    // draw; every other empty slot draws from the weighted pool.
                    if (ChosenStealCardA == i && ChosenStealMoveA != -1)
                    {
                        PlayerMovesA[i] = ChosenStealMoveA;
                    }
                    else
                    {
                        PlayerMovesA[i] = ChooseWeightedCard();
                    }
                    animateCardsA[i] = -1;
                }
            }
            for (int i = 0; i < PlayerMovesB.Length; i++)
            {
                if (PlayerMovesB[i] == -1)
                {
                    if (ChosenStealCardB == i && ChosenStealMoveB != -1)
                    {
                        PlayerMovesB[i] = ChosenStealMoveB;
                    }
                    else
                    {
                        PlayerMovesB[i] = ChooseWeightedCard();
                    }
                    animateCardsB[i] = -1;
                }
            }

            // Steal carry-over is used up here whether or not a steal took place.
            ChosenStealCardA = -1;
            ChosenStealCardB = -1;
            ChosenStealMoveA = -1;
            ChosenStealMoveB = -1;

            // Hands are sent whole, but clients only redeal slots marked in the animate arrays.
            NextRoundClientRpc(animateCardsA, animateCardsB, PlayerMovesA, PlayerMovesB, ExtraDefenceRoundCounterA, ExtraDefenceRoundCounterB, ViewCardsRoundCounterA, ViewCardsRoundCounterB, AdditionalDamageA, AdditionalDamageB, BlindedRoundsCounterA, BlindedRoundsCounterB);
        }

        /// <summary>
        /// Weighted draw over all moves: a random value below the total weight selects the move
        /// whose running sum first exceeds it. With weights 40, 40 and 10 the total is 90, values
        /// 0–39 give move 0, 40–79 move 1 and 80–89 move 2. A move at its play cap is skipped and
        /// the draw repeats; a successful draw counts against the cap.
        /// </summary>
        private int ChooseWeightedCard()
        {
            int currentWeight = 0;
            int totalWeight = 0;
            bool selectionValid = false;
            foreach (Move move in Moves)
            {
                totalWeight += move.Weight;
            }
            while (selectionValid == false)
            {
                currentWeight = 0;
                int randomWeight = UnityEngine.Random.Range(0, totalWeight);
                for (int i = 0; i < Moves.Count; i++)
                {
                    currentWeight += Moves[i].Weight;
                    if (randomWeight < currentWeight)
                    {
                        if (Moves[i].CurrentlyPlayed < Moves[i].MaxPlayed)
                        {
                            Moves[i].CurrentlyPlayed += 1;
                            return i;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Clears every move's play count, letting ChooseWeightedCard offer all moves again.
        /// </summary>
        private void ResetCardCaps()
        {
            foreach (Move move in Moves)
            {
                move.CurrentlyPlayed = 0;
            }
        }

        /// <summary>
        /// Each client decides which hands it may see and play. With two players, A's client opens
        /// A's triggers and shows B's new cards as backs, and B's client the reverse; other clients
        /// open nothing and show both hands. If one player placed both figures, that player's
        /// client opens both hands and shows both.
        /// </summary>
        [ClientRpc]
        private void NextRoundClientRpc(int[] animateCardsA, int[] animateCardsB, int[] playerMovesA, int[] playerMovesB, int defenseA, int defenseB, int viewA, int viewB, int addDamageA, int addDamageB, int blindedA, int blindedB)
        {
            bool sameController = LocalPlayerAid == LocalPlayerBid;
            bool AisLocal = false;
            bool BisLocal = false;
            bool AisBlinded = blindedA > 0;
            bool BisBlinded = blindedB > 0;

            if (!sameController)
            {
                AisLocal = LocalPlayerAid == (int)GameNetworkManager.Instance.localPlayerController.playerClientId;
                BisLocal = LocalPlayerBid == (int)GameNetworkManager.Instance.localPlayerController.playerClientId;
                if (!BisLocal && AisLocal) SetMoveInteracts(true, 0);
                if (!AisLocal && BisLocal) SetMoveInteracts(true, 1);
            }
            else
            {
                if ((int)GameNetworkManager.Instance.localPlayerController.playerClientId == LocalPlayerAid)
                {
                    AisLocal = false;
                    BisLocal = false;
                    SetMoveInteracts(true, 0);
                    SetMoveInteracts(true, 1);
                }
            }

            // Only newly dealt slots get a new face; kept slots keep theirs unless the blinded
            // texture replaces them below.
            for (int i = 0; i < PlayerMovesA.Length; i++)
            {
                if (animateCardsA[i] == -1)
                {
                    //Set player map
                    if (!BisLocal)
                    {
                        MoveTriggersA[i].hoverTip = Moves[playerMovesA[i]].TriggerDisplayText;
                        RenderersA[i].material.SetTexture("_UnlitColorMap", Moves[playerMovesA[i]].CardImage);
                    }
                    else
                    {
                        RenderersA[i].material.SetTexture("_UnlitColorMap", AttackDefaultCardTexture);
                    }
                }
                // The reveal copies of A's hand sit on B's side. On A's own client while A is
                // blinded they also show the blinded texture; on every other client they show A's
                // real cards.
                if (AisLocal && blindedA > 0)
                {
                    CardRevealRenderersB[i].material.SetTexture("_UnlitColorMap", AttackBlindedTexture);
                }
                else
                {
                    CardRevealRenderersB[i].material.SetTexture("_UnlitColorMap", Moves[playerMovesA[i]].CardImage);
                }
                // A blinded hand is drawn with the blinded texture on every client, kept slots
                // included, and its hover text is hidden wherever it was set above.
                if (AisBlinded)
                {
                    RenderersA[i].material.SetTexture("_UnlitColorMap", AttackBlindedTexture);
                    if (!BisLocal) MoveTriggersA[i].hoverTip = "Play ??? : [E]";
                }
            }
            for (int i = 0; i < PlayerMovesB.Length; i++)
            {
                if (animateCardsB[i] == -1)
                {
                    //Set player map
                    if (!AisLocal)
                    {
                        MoveTriggersB[i].hoverTip = Moves[playerMovesB[i]].TriggerDisplayText;
                        RenderersB[i].material.SetTexture("_UnlitColorMap", Moves[playerMovesB[i]].CardImage);
                    }
                    else
                    {
                        RenderersB[i].material.SetTexture("_UnlitColorMap", AttackDefaultCardTexture);
                    }
                }

                // Same rule for B's hand, whose reveal copies sit on A's side.
                if (BisLocal && blindedB > 0)
                {
                    CardRevealRenderersA[i].material.SetTexture("_UnlitColorMap", AttackBlindedTexture);
                }
                else
                {
                    CardRevealRenderersA[i].material.SetTexture("_UnlitColorMap", Moves[playerMovesB[i]].CardImage);
                }
                if (BisBlinded)
                {
                    RenderersB[i].material.SetTexture("_UnlitColorMap", AttackBlindedTexture);
                    if (!AisLocal) MoveTriggersB[i].hoverTip = "Play ??? : [E]";
                }
            }

            // Deals only the slots marked -1; inside the coroutine B starts 0.2 seconds after A.
            StartCoroutine(CardMoveCoroutine(animateCardsA, 0.3f, 0, false, false));
            StartCoroutine(CardMoveCoroutine(animateCardsB, 0.3f, 1, false, false));
            CheckExtraStatTokens(defenseA, defenseB, viewA, viewB, addDamageA, addDamageB);
        }

        /// <summary>
        /// Each token is shown while its counter or bonus is above zero and hidden otherwise;
        /// DisplaySpecialToken skips tokens already in that state.
        /// </summary>
        private void CheckExtraStatTokens(int defenseA, int defenseB, int viewA, int viewB,int addDamageA, int addDamageB)
        {
            bool powerA = addDamageA > 0;
            bool powerB = addDamageB > 0;
            bool viewingA = viewA > 0;
            bool viewingB = viewB > 0;
            bool defendA = defenseA > 0;
            bool defendB = defenseB > 0;
            StartCoroutine(DisplaySpecialToken(PowerTokenTransformA, powerA));
            StartCoroutine(DisplaySpecialToken(PowerTokenTransformB, powerB));
            StartCoroutine(DisplaySpecialToken(VisionTokenTransformA, viewingA));
            StartCoroutine(DisplaySpecialToken(VisionTokenTransformB, viewingB));
            StartCoroutine(DisplaySpecialToken(DefenseTokenTransformA, defendA));
            StartCoroutine(DisplaySpecialToken(DefenseTokenTransformB, defendB));
        }

        /// <summary>
        /// Closes this client's triggers at once so the hand can't be played twice, then reports
        /// the slot to the server.
        /// </summary>
        public void PickMoveA(int interactId)
        {
            SetMoveInteracts(false, 0);
            SetMoveServerRpc(0, interactId);
        }
        public void PickMoveB(int interactId)
        {
            SetMoveInteracts(false, 1);
            SetMoveServerRpc(1, interactId);
        }

        /// <summary>
        /// Rejects slots outside 0 to 3. It stores the side's move and slot, empties the slot and
        /// flips that one card on all clients; the slot is also where a stolen card lands next
        /// round. Once both moves are in, Update resolves the round one second later.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SetMoveServerRpc(int player, int interactId)
        {
            if (interactId < 0 || interactId >= PlayerMovesA.Length || interactId >= PlayerMovesB.Length)
            {
                return;
            }

            int[] animateCards = new int[4];
            for (int i = 0; i < animateCards.Length; i++)
            {
                animateCards[i] = 0;
            }

            // Only the picked slot is marked for the flip.
            animateCards[interactId] = -1;

            if (player == 0)
            {
                ChosenMoveA = PlayerMovesA[interactId];
                ChosenCardA = interactId;
                PlayerMovesA[interactId] = -1;
                ChosenStealCardA = interactId;
                RemoveMoveVisualsClientRpc(player, animateCards, false, false);
            }
            else
            {
                ChosenMoveB = PlayerMovesB[interactId];
                ChosenCardB = interactId;
                PlayerMovesB[interactId] = -1;
                ChosenStealCardB = interactId;
                RemoveMoveVisualsClientRpc(player, animateCards, false, false);
            }
            if (ChosenMoveA != -1 && ChosenMoveB != -1)
            {
                CalculateImpulse = true;
                CalculateTimer = 1f;
            }
        }

        /// <summary>
        /// Flips and then vanishes every slot on both sides, used when Clear wipes the hands.
        /// </summary>
        [ClientRpc]
        private void RemoveAllCardsFromTableClientRpc(int lengthA, int lengthB)
        {
            int[] cards = new int[4];
            for (int i = 0; i < cards.Length; i++)
            {
                cards[i] = -1;
            }
            StartCoroutine(CardMoveCoroutine(cards, 0.2f, 0, true, true));
            StartCoroutine(CardMoveCoroutine(cards, 0.2f, 1, true, true));
        }

        /// <summary>
        /// Shrinks the two cards played this round on every client.
        /// </summary>
        [ClientRpc]
        private void RemoveCardsFromTableClientRpc(int interactIdA, int interactIdB)
        {
            StartCoroutine(CardVanishCoroutine(interactIdA, 0.3f, 0));
            StartCoroutine(CardVanishCoroutine(interactIdB, 0.3f, 1));
        }

        /// <summary>
        /// Flips the marked cards of the given side and optionally vanishes them. With
        /// stealLightsOff it switches off the opposite side's lamp, which belongs to the thief who
        /// took from this side.
        /// </summary>
        [ClientRpc]
        private void RemoveMoveVisualsClientRpc(int player, int[] animateCards, bool vanish, bool stealLightsOff)
        {
            if (player == 0)
            {
                StartCoroutine(CardMoveCoroutine(animateCards, 0.4f, 0, true, vanish));
                if (stealLightsOff)
                {
                    CardStealLightB.enabled = false;
                    TableSfx.PlayOneShot(CardStealLightClipOff);
                }
            }
            else
            {
                StartCoroutine(CardMoveCoroutine(animateCards, 0.4f, 1, true, vanish));
                if (stealLightsOff)
                {
                    CardStealLightA.enabled = false;
                    TableSfx.PlayOneShot(CardStealLightClipOff);
                }
            }
        }

        /// <summary>
        /// Server-side resolution of a round. It resyncs, snapshots health, applies toxic damage,
        /// then A's move and then B's, marks dead figures and reports to clients. Deaths are
        /// checked only after both moves, so both figures can fall in the same round, which
        /// EndGameServerRpc treats as a draw.
        /// </summary>
        private void CalculateMoves()
        {
            //Make sure we are synced
            CheckSyncServerRpc();

            if (FigureItemA == null || FigureItemB == null)
            {
                EndGameServerRpc(0);
                return;
            }

            PreviousHealthA = FigureA.Health;
            PreviousHealthB = FigureB.Health;

            int blockedBlastA = 0;
            int blockedBlastB = 0;
            // Block (id 1) cancels 1 point of every hit its side takes this round, including toxic
            // damage and the side's own Nuke.
            bool blockingA = ChosenMoveA == 1;
            bool blockingB = ChosenMoveB == 1;

            if (blockingA)
            {
                blockedBlastA += 1;
            }
            if (blockingB)
            {
                blockedBlastB += 1;
            }

            // Toxic damage goes through DamagePlayer, so Block and an active Defense can cancel
            // it.
            if (ToxicRound)
            {
                DamagePlayer(0, 1, 0, blockedBlastA);
                DamagePlayer(1, 1, 0, blockedBlastB);
                PlayToxicRoundSfxClientRpc();
                ToxicRound = false;
            }

            // Every move except Power clears the side's pending bonus, and attacks add it before
            // clearing. Power sets the bonus to 1 rather than adding, so it never exceeds 1: Power
            // and then Blast against an unguarded foe deals 2 + 1 = 3.
            switch (ChosenMoveA)
            {
                case 0:
                    DamagePlayer(1, 1, AdditionalDamageA, blockedBlastB);
                    AdditionalDamageA = 0;
                    break;
                case 1:
                    AdditionalDamageA = 0;
                    break;
                case 2:
                    DamagePlayer(1, 2, AdditionalDamageA, blockedBlastB);
                    AdditionalDamageA = 0;
                    break;
                case 3:
                    AdditionalDamageA = 1;
                    break;
                // Snatch only flags the steal here; the pick happens after the moves are shown, in
                // CardPickSequenceClientRpc and StealCardServerRpc.
                case 4:
                    CardStealSequenceA = true;
                    AdditionalDamageA = 0;
                    break;
                case 5:
                    HealPlayer(0, 2);
                    AdditionalDamageA = 0;
                    break;
                // Clear only raises the flag; ClearAllCards empties the hands after the steal
                // step, if any.
                case 6:
                    RemoveCardsImpulse = true;
                    AdditionalDamageA = 0;
                    break;
                // Nuke hits both figures for 3. Only the opponent's hit gets the bonus, and each
                // side's own Block still reduces what it takes.
                case 7:
                    DamagePlayer(1, 3, AdditionalDamageA, blockedBlastB);
                    DamagePlayer(0, 3, 0, blockedBlastA);
                    AdditionalDamageA = 0;
                    break;
                case 8:
                    AdditionalDamageA = 0;
                    break;
                case 9:
                    ViewCardsRoundCounterA = 3;
                    AdditionalDamageA = 0;
                    break;
                case 10:
                    HealPlayer(0, 4);
                    AdditionalDamageA = 0;
                    break;
                // Blind sets the opponent's counter, not the player's own.
                case 11:
                    BlindedRoundsCounterB = 3;
                    AdditionalDamageA = 0;
                    break;
            }

            switch (ChosenMoveB)
            {
                case 0:
                    DamagePlayer(0, 1, AdditionalDamageB, blockedBlastA);
                    AdditionalDamageB = 0;
                    break;
                case 1:
                    AdditionalDamageB = 0;
                    break;
                case 2:
                    DamagePlayer(0, 2, AdditionalDamageB, blockedBlastA);
                    AdditionalDamageB = 0;
                    break;
                case 3:
                    AdditionalDamageB = 1;
                    break;
                case 4:
                    CardStealSequenceB = true;
                    AdditionalDamageB = 0;
                    break;
                case 5:
                    HealPlayer(1, 2);
                    AdditionalDamageB = 0;
                    break;
                case 6:
                    RemoveCardsImpulse = true;
                    AdditionalDamageB = 0;
                    break;
                // B's Nuke mirrors A's: B takes 3 with no bonus, A takes 3 plus B's bonus.
                case 7:
                    DamagePlayer(1, 3, 0, blockedBlastB);
                    DamagePlayer(0, 3, AdditionalDamageB, blockedBlastA);
                    AdditionalDamageB = 0;
                    break;
                case 8:
                    AdditionalDamageB = 0;
                    break;
                case 9:
                    ViewCardsRoundCounterB = 3;
                    AdditionalDamageB = 0;
                    break;
                case 10:
                    HealPlayer(1, 4);
                    AdditionalDamageB = 0;
                    break;
                case 11:
                    BlindedRoundsCounterA = 3;
                    AdditionalDamageB = 0;
                    break;
            }

            // Defense is set after both moves resolve, so the new counter does not reduce this
            // round's damage; with the decrement in NextRoundServerRpc it covers the next two
            // rounds.
            if (ChosenMoveA == 8) ExtraDefenceRoundCounterA = 3;
            if (ChosenMoveB == 8) ExtraDefenceRoundCounterB = 3;

            // DamagePlayer already floors health at 0, so this test is met exactly when health is
            // 0.
            if (FigureA.Health <= 0)
            {
                FigureA.Dead = true;
            }
            if (FigureB.Health <= 0)
            {
                FigureB.Dead = true;
            }

            DisplayMovesClientRpc(FigureA.Dead, FigureB.Dead, ChosenMoveA, ChosenMoveB, FigureA.Health, FigureB.Health, PreviousHealthA, PreviousHealthB);
            // Both calls reach every client; each updates one side's vision counter and shows that
            // side's reveal set while Vision is active or a steal is pending.
            DisplayPreviewCardsClientRpc(0, ViewCardsRoundCounterA, ViewCardsRoundCounterB, CardStealSequenceA, CardStealSequenceB);
            DisplayPreviewCardsClientRpc(1, ViewCardsRoundCounterA, ViewCardsRoundCounterB, CardStealSequenceA, CardStealSequenceB);

            bool goToEnd = false;
            if (FigureA.Dead || FigureB.Dead)
            {
                goToEnd = true;
            }

            // A pending steal pauses the game: the next round starts from StealCardServerRpc once
            // every thief has picked. Otherwise the next round opens after 3 seconds, and
            // ClearAllCards empties the hands now, before that delay ends and NextRoundServerRpc
            // refills them.
            if (!goToEnd)
            {
                if (CardStealSequenceA) CardPickSequenceClientRpc(0, CardStealSequenceA, CardStealSequenceB);
                if (CardStealSequenceB) CardPickSequenceClientRpc(1, CardStealSequenceA, CardStealSequenceB);

                if (!CardStealSequenceA && !CardStealSequenceB)
                {
                    StartCoroutine(NextRoundDelayCoroutine(goToEnd));
                    ClearAllCards();
                }
            }
            else
            {
                // After a death the same delay leads to EndGameServerRpc instead of a new round.
                StartCoroutine(NextRoundDelayCoroutine(goToEnd));
            }
        }

        [ClientRpc]
        private void DisplayPreviewCardsClientRpc(int player, int roundCounterA, int roundCounterB, bool stealSequenceA, bool stealSequenceB)
        {
            if (player == 0)
            {
                ViewCardsRoundCounterA = roundCounterA;
                // The non-short-circuit | tests both values; either one makes the reveal set grow.
                if (ViewCardsRoundCounterA > 0 | stealSequenceA) StartCoroutine(RevealCardsCoroutine(0, false));
                else StartCoroutine(RevealCardsCoroutine(0, true));
            }
            else
            {
                ViewCardsRoundCounterB = roundCounterB;
                if (ViewCardsRoundCounterB > 0 | stealSequenceB) StartCoroutine(RevealCardsCoroutine(1, false));
                else StartCoroutine(RevealCardsCoroutine(1, true));
            }
        }

        /// <summary>
        /// Sent once per thief. With two players, only the thief's own client opens its steal
        /// triggers, while every client lights the lamp of each flagged side. When one player
        /// placed both figures, only that player's client opens triggers and lights lamps, for each
        /// flagged side.
        /// </summary>
        [ClientRpc]
        private void CardPickSequenceClientRpc(int player, bool cardStealSequenceA, bool cardStealSequenceB)
        {
            bool sameController = LocalPlayerAid == LocalPlayerBid;
            bool AisLocal = false;
            bool BisLocal = false;

            if (!sameController)
            {
                AisLocal = LocalPlayerAid == (int)GameNetworkManager.Instance.localPlayerController.playerClientId;
                BisLocal = LocalPlayerBid == (int)GameNetworkManager.Instance.localPlayerController.playerClientId;
                if (cardStealSequenceA)
                {
                    if (!BisLocal && AisLocal && player == 0)
                    {
                        SetStealInteracts(true, 0);
                    }
                    CardStealLightA.enabled = true;
                    TableSfx.PlayOneShot(CardStealLightClipOn);
                }
                if (cardStealSequenceB)
                {
                    if (!AisLocal && BisLocal && player == 1)
                    {
                        SetStealInteracts(true, 1);
                    }
                    CardStealLightB.enabled = true;
                    TableSfx.PlayOneShot(CardStealLightClipOn);
                }
            }
            else
            {
                if ((int)GameNetworkManager.Instance.localPlayerController.playerClientId == LocalPlayerAid)
                {
                    if (cardStealSequenceA)
                    {
                        SetStealInteracts(true, 0);
                        CardStealLightA.enabled = true;
                        TableSfx.PlayOneShot(CardStealLightClipOn);
                    }
                    if (cardStealSequenceB)
                    {
                        SetStealInteracts(true, 1);
                        CardStealLightB.enabled = true;
                        TableSfx.PlayOneShot(CardStealLightClipOn);
                    }
                }
            }
        }

        [ClientRpc]
        private void PlayToxicRoundSfxClientRpc()
        {
            TableSfx.PlayOneShot(ToxicRoundClip);
        }

        /// <summary>
        /// Server-side end of a battle. It blocks restarts for 1.5 seconds, stops the countdown,
        /// resets round, hands, toxic flag and caps, and clears Synced so the server's Update
        /// requests a fresh sync. It then tells clients who won and closes the server's own
        /// triggers and tokens.
        /// </summary>
        [ServerRpc]
        private void EndGameServerRpc(int overrideVictoriousPlayer)
        {
            bool hasWinner = false;
            bool winnerIsA = false;

            CanStartGame = false;
            StartCooldown = 1.5f;
            BattleEndCountdown = 0f;
            // The game counts as won if at least one figure is still alive. winnerIsA == true means
            // B died, which is why the win animation is played on figure A. Overrides 1 and 2 force
            // the winner when a player dies in-game: 1 means A's player died, so B wins.
            if (FigureA.Dead == false || FigureB.Dead == false)
            {
                hasWinner = true;
                if (FigureB.Dead) winnerIsA = true;
            }

            roundCounter = 0;
            InBattle = false;
            PlayerMovesA = new int[4] { -1, -1, -1, -1 };
            PlayerMovesB = new int[4] { -1, -1, -1, -1 };
            ToxicRound = false;
            Synced = false;
            ResetCardCaps();

            // An override ignores the figures' states for the winner but keeps hasWinner, which is
            // true here because only the dead player's check ran.
            if (overrideVictoriousPlayer == 1) EndGameClientRpc(hasWinner, false, PreviousHealthA, PreviousHealthB, CurrentTrack);
            else if (overrideVictoriousPlayer == 2) EndGameClientRpc(hasWinner, true, PreviousHealthA, PreviousHealthB, CurrentTrack);
            else EndGameClientRpc(hasWinner, winnerIsA, PreviousHealthA, PreviousHealthB, CurrentTrack);

            SetMoveInteracts(false, 2);
            SetStealInteracts(false, 0);
            SetStealInteracts(false, 1);
            HideAllSpecialTokens();
        }

        /// <summary>
        /// Shrinks all six special tokens; tokens already hidden are skipped inside
        /// DisplaySpecialToken.
        /// </summary>
        private void HideAllSpecialTokens()
        {
            StartCoroutine(DisplaySpecialToken(PowerTokenTransformA, false));
            StartCoroutine(DisplaySpecialToken(PowerTokenTransformB, false));
            StartCoroutine(DisplaySpecialToken(VisionTokenTransformA, false));
            StartCoroutine(DisplaySpecialToken(VisionTokenTransformB, false));
            StartCoroutine(DisplaySpecialToken(DefenseTokenTransformA, false));
            StartCoroutine(DisplaySpecialToken(DefenseTokenTransformB, false));
        }

        /// <summary>
        /// Skipped on a client missing either figure. Otherwise it fades music out, with the
        /// victory sound and the winner's BattleWin animation when there is a winner, turns off
        /// steal lamps, hides reveal sets and all hand cards, frees the figures and empties both
        /// health rows.
        /// </summary>
        [ClientRpc]
        private void EndGameClientRpc(bool hasWinner, bool winnerIsA, int previousHealthA, int previousHealthB, int track)
        {
            if (FigureItemA == null)
            {
                return;
            }
            if (FigureItemB == null)
            {
                return;
            }

            // Vision counters are zeroed first, since RevealCardsCoroutine refuses to hide while
            // they are positive.
            ViewCardsRoundCounterA = 0;
            ViewCardsRoundCounterB = 0;
            if (hasWinner)
            {
                StartCoroutine(SwitchBattleMusic(false, false, true, track));
                if (winnerIsA) FigureItemA.Animator.SetTrigger("BattleWin");
                else FigureItemB.Animator.SetTrigger("BattleWin");
            }
            else
            {
                StartCoroutine(SwitchBattleMusic(false, false, false, track));
            }

            if (CardStealLightA.enabled)
            {
                CardStealLightA.enabled = false;
                TableSfx.PlayOneShot(CardStealLightClipOff);
            }
            if (CardStealLightB.enabled)
            {
                CardStealLightB.enabled = false;
                TableSfx.PlayOneShot(CardStealLightClipOff);
            }

            StartCoroutine(RevealCardsCoroutine(0, true));
            StartCoroutine(RevealCardsCoroutine(1, true));
            SetBoardInteractables(true);
            for (int i = 0; i < PlayerMovesA.Length; i++)
            {
                StartCoroutine(CardVanishCoroutine(i, 0.2f, 0));
            }
            for (int i = 0; i < PlayerMovesB.Length; i++)
            {
                StartCoroutine(CardVanishCoroutine(i, 0.2f, 1));
            }
            // Shrinks both rows from the health snapshot down to none.
            DisplayCurrentHealth(0, previousHealthA, 0);
            DisplayCurrentHealth(0, previousHealthB, 1);
        }

        /// <summary>
        /// A move of -2 marks a forced end: the dead figure's lose animation plays, but no move
        /// animation or health update. Otherwise a living figure plays its move and the opponent's
        /// health row updates after that move's display time, and a dead figure's own row updates
        /// at once.
        /// </summary>
        [ClientRpc]
        private void DisplayMovesClientRpc(bool figureADead, bool figureBDead, int chosenMoveA, int chosenMoveB, int healthA, int healthB, int previousHealthA, int previousHealthB)
        {
            if (FigureItemA == null)
            {
                return;
            }
            if (FigureItemB == null)
            {
                return;
            }

            if (figureADead)
            {
                FigureItemA.Animator.SetTrigger("BattleLose");
                if (chosenMoveA != -2) StartCoroutine(HealthDisplayDelayCoroutine(healthA, previousHealthA, 0, 0));
            }
            else
            {
                if (chosenMoveA != -2)
                {
                    FigureItemA.Animator.SetTrigger(Moves[chosenMoveA].FigureAnimationTrigger);
                    // Each side's row is updated from the other side's branch, so a side's own
                    // heal only appears when the opponent's move display time has passed.
                    StartCoroutine(HealthDisplayDelayCoroutine(healthB, previousHealthB, 1, Moves[chosenMoveA].MoveHealthDisplayTime));
                }
            }

            if (figureBDead)
            {
                FigureItemB.Animator.SetTrigger("BattleLose");
                if (chosenMoveB != -2) StartCoroutine(HealthDisplayDelayCoroutine(healthB, previousHealthB, 1, 0));
            }
            else
            {
                if (chosenMoveB != -2)
                {
                    FigureItemB.Animator.SetTrigger(Moves[chosenMoveB].FigureAnimationTrigger);
                    StartCoroutine(HealthDisplayDelayCoroutine(healthA, previousHealthA, 0, Moves[chosenMoveB].MoveHealthDisplayTime));
                }
            }
        }

        /// <summary>
        /// Heals are capped at 16: a figure at 14 healed by 4 ends at 16.
        /// </summary>
        private void HealPlayer(int player, int healAmount)
        {
            if (player == 0)
            {
                FigureA.Health += healAmount;
                if (FigureA.Health > 16)
                {
                    FigureA.Health = 16;
                }
            }
            else
            {
                FigureB.Health += healAmount;
                if (FigureB.Health > 16)
                {
                    FigureB.Health = 16;
                }
            }
        }

        /// <summary>
        /// Damage is base plus bonus minus blocking, where an active Defense counter adds 1 to the
        /// block; both the damage and the resulting health are floored at 0. Punch (1) with the
        /// Power bonus into a Block with Defense active: 1 + 1 − 2 = 0. Blast (2) into a plain
        /// Block: 1.
        /// </summary>
        private void DamagePlayer(int player, int damage, int additionalDamage, int blockedDamage)
        {
            int damageDealt = damage;
            damageDealt += additionalDamage;
            if (player == 0 && ExtraDefenceRoundCounterA > 0) blockedDamage += 1;
            else if (player == 1 && ExtraDefenceRoundCounterB > 0) blockedDamage += 1;
            damageDealt -= blockedDamage;

            if (damageDealt < 0) damageDealt = 0;

            if (player == 0)
            {
                FigureA.Health -= damageDealt;
                if (FigureA.Health < 0)
                {
                    FigureA.Health = 0;
                }
            }
            else
            {
                FigureB.Health -= damageDealt;
                if (FigureB.Health < 0)
                {
                    FigureB.Health = 0;
                }
            }
        }

        /// <summary>
        /// Both sides run the same coroutine; the player argument chooses the token row inside it.
        /// </summary>
        private void DisplayCurrentHealth(int health, int previousHealth, int player)
        {
            if (player == 0)
            {
                StartCoroutine(DisplayHealthTokens(player, previousHealth, health));
            }
            else
            {
                StartCoroutine(DisplayHealthTokens(player, previousHealth, health));
            }
        }

        /// <summary>
        /// Sends the chosen opponent slot to the server, then closes this client's steal triggers.
        /// </summary>
        public void PickCardToStealA(int interactId)
        {
            StealCardServerRpc(0, interactId);
            SetStealInteracts(false, 0);
        }
        public void PickCardToStealB(int interactId)
        {
            StealCardServerRpc(1, interactId);
            SetStealInteracts(false, 1);
        }

        /// <summary>
        /// Rejects slots outside 0 to 3. It ends the picker's steal step and takes the opponent's
        /// card in that slot; if the opponent just played that slot, the thief gets the played move
        /// instead. The opponent's slot is emptied and redrawn next round, and the stolen move goes
        /// into the thief's played slot.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void StealCardServerRpc(int player, int interactId)
        {
            if (interactId < 0 || interactId >= PlayerMovesA.Length || interactId >= PlayerMovesB.Length)
            {
                return;
            }

            int[] animateCards = new int[4];
            for (int i = 0; i < animateCards.Length; i++)
            {
                animateCards[i] = 0;
            }

            animateCards[interactId] = -1;

            if (player == 0)
            {
                CardStealSequenceA = false;
                if (PlayerMovesB[interactId] == -1) ChosenStealMoveA = ChosenMoveB;
                else ChosenStealMoveA = PlayerMovesB[interactId];
                PlayerMovesB[interactId] = -1;
                RemoveMoveVisualsClientRpc(1, animateCards, true, true);
            }
            else
            {
                CardStealSequenceB = false;
                if (PlayerMovesA[interactId] == -1) ChosenStealMoveB = ChosenMoveA;
                else ChosenStealMoveB = PlayerMovesA[interactId];
                PlayerMovesA[interactId] = -1;
                RemoveMoveVisualsClientRpc(0, animateCards, true, true);
            }

            // Only when no steal is still pending: hide reveal sets, schedule the next round in 3
            // seconds and apply Clear.
            if (!CardStealSequenceA && !CardStealSequenceB)
            {
                StealCardClientRpc();
                StartCoroutine(NextRoundDelayCoroutine(false));
                ClearAllCards();
            }
        }

        [ClientRpc]
        private void StealCardClientRpc()
        {
            StartCoroutine(RevealCardsCoroutine(0, true));
            StartCoroutine(RevealCardsCoroutine(1, true));
        }

        /// <summary>
        /// Acts only after a Clear: every slot of both hands becomes -1, so NextRoundServerRpc
        /// deals fresh hands, and clients flip and vanish all cards. A stolen move still lands in
        /// its slot because that slot is refilled like the rest.
        /// </summary>
        private void ClearAllCards()
        {
            if (RemoveCardsImpulse)
            {
                for (int i = 0; i < PlayerMovesA.Length; i++)
                {
                    PlayerMovesA[i] = -1;
                }
                for (int i = 0; i < PlayerMovesB.Length; i++)
                {
                    PlayerMovesB[i] = -1;
                }
                RemoveAllCardsFromTableClientRpc(PlayerMovesA.Length, PlayerMovesB.Length);
                RemoveCardsImpulse = false;
            }
        }

        /// <summary>
        /// Scales a side's four reveal cards one after another, 0.25 seconds each, between 0 and
        /// (0.8, 1, 0.8). The last card's scale shows whether the set is already fully shown or
        /// hidden, and hiding is refused while that side's vision counter is positive. Showing
        /// plays the reveal sound once per card.
        /// </summary>
        private IEnumerator RevealCardsCoroutine(int player, bool hide)
        {
            float t = 0;
            float duration = 0.25f;

            Vector3 vector3Start;
            Vector3 vector3End;

            if (hide)
            {
                vector3Start = new Vector3(0.8f, 1f, 0.8f);
                vector3End = Vector3.zero;
                if (player == 0)
                {
                    if (CardsRevealA[3].localScale == vector3End) yield break;
                    if (ViewCardsRoundCounterA > 0) yield break;
                }
                if (player == 1)
                {
                    if (CardsRevealB[3].localScale == vector3End) yield break;
                    if (ViewCardsRoundCounterB > 0) yield break;
                }
            }
            else
            {
                vector3Start = Vector3.zero;
                vector3End = new Vector3(0.8f, 1f, 0.8f);
                if (CardsRevealA[3].localScale == vector3End && player == 0) yield break;
                if (CardsRevealB[3].localScale == vector3End && player == 1) yield break;
            }

            if (player == 0)
            {
                foreach (Transform card in CardsRevealA)
                {
                    t = 0f;
                    bool playedSound = false;
                    while (t < duration)
                    {
                        t += Time.deltaTime;
                        // The last step can carry t past duration; Vector3.Lerp clamps its factor,
                        // so the card stops at the end scale.
                        card.localScale = Vector3.Lerp(vector3Start, vector3End, t / duration);
                        if (!playedSound && !hide)
                        {
                            playedSound = true;
                            TableSfx.PlayOneShot(CardRevealClip);
                        }
                        yield return 0;
                    }
                }
            }
            else
            {
                foreach (Transform card in CardsRevealB)
                {
                    t = 0f;
                    bool playedSound = false;
                    while (t < duration)
                    {
                        t += Time.deltaTime;
                        card.localScale = Vector3.Lerp(vector3Start, vector3End, t / duration);
                        if (!playedSound && !hide)
                        {
                            playedSound = true;
                            TableSfx.PlayOneShot(CardRevealClip);
                        }
                        yield return 0;
                    }
                }
            }
            yield return 0;
        }

        /// <summary>
        /// Animates the slots whose entry is -1, one after another. Without flip it deals from the
        /// stack: each card grows from 0.8 to full scale while moving and turning from the stack
        /// pose to its slot along CardMoveCurve. With flip it turns the card over in place and,
        /// when vanish is set, starts its shrink as soon as the turn ends.
        /// </summary>
        private IEnumerator CardMoveCoroutine(int[] cardSet, float duration, int player, bool flip, bool vanish)
        {
            float t = 0f;
            if (!flip)
            {
                if (player == 0)
                {
                    //Move stack cards to transform
                    for (int i = 0; i < cardSet.Length; i++)
                    {
                        t = 0f;
                        bool soundPlayed = false;
                        if (cardSet[i] == -1)
                        {
                            Vector3 startScale = new Vector3(0.8f, 0.8f, 0.8f);
                            CardsA[i].localScale = startScale;
                            Quaternion startRotation = CardStackTransform.rotation;
                            Quaternion endRotation = CardTransformsA[i].rotation;
                            while (t < duration)
                            {
                                t += Time.deltaTime;
                                float lerpTime = t / duration;
                                float lerpCurved = CardMoveCurve.Evaluate(lerpTime);
                                // The slide sound fires once, after 5% of the duration on side A;
                                // side B waits for 10%.
                                if ((1f / duration) * t > 0.05f && !soundPlayed)
                                {
                                    soundPlayed = true;
                                    TableSfx.PlayOneShot(CardSlideClip);
                                }
                                CardsA[i].localScale = Vector3.Lerp(startScale, Vector3.one, lerpCurved);
                                CardsA[i].position = Vector3.Lerp(CardStackTransform.position, CardTransformsA[i].position, lerpCurved);
                                CardsA[i].transform.rotation = Quaternion.Slerp(startRotation, endRotation, lerpCurved);
                                yield return 0;
                            }
                        }
                    }
                }
                else
                {
                    // Side B starts 0.2 seconds after A, so the two hands are not dealt in the
                    // same frames.
                    yield return new WaitForSeconds(0.2f);
                    //Move stack cards to transform
                    for (int i = 0; i < cardSet.Length; i++)
                    {
                        bool soundPlayed = false;
                        t = 0f;
                        if (cardSet[i] == -1)
                        {
                            Vector3 startScale = new Vector3(0.8f, 0.8f, 0.8f);
                            CardsB[i].localScale = startScale;
                            Quaternion startRotation = CardStackTransform.rotation;
                            Quaternion endRotation = CardTransformsB[i].rotation;
                            while (t < duration)
                            {
                                t += Time.deltaTime;
                                float lerpTime = t / duration;
                                float lerpCurved = CardMoveCurve.Evaluate(lerpTime);
                                if ((1f / duration) * t > 0.1f && !soundPlayed)
                                {
                                    soundPlayed = true;
                                    TableSfx.PlayOneShot(CardSlideClip);
                                }
                                CardsB[i].localScale = Vector3.Lerp(startScale, Vector3.one, lerpCurved);
                                CardsB[i].position = Vector3.Lerp(CardStackTransform.position, CardTransformsB[i].position, lerpCurved);
                                CardsB[i].transform.rotation = Quaternion.Slerp(startRotation, endRotation, lerpCurved);
                                yield return 0;
                            }
                        }
                    }
                }
            }
            else
            {
                if (player == 0)
                {
                    //Flip cards in set and vanish them
                    for (int i = 0; i < cardSet.Length; i++)
                    {
                        bool soundPlayed = false;
                        t = 0;
                        if (cardSet[i] == -1)
                        {
                            Quaternion startRotation = CardTransformsA[i].rotation;
                            Vector3 currentEulerAngles = CardTransformsA[i].rotation.eulerAngles;
                            // The card turns half a circle about z. The rotation already reached
                            // is compared exactly, which skips flipping cards that are already
                            // flipped.
                            Quaternion endRotation = Quaternion.Euler(currentEulerAngles.x, currentEulerAngles.y, currentEulerAngles.z + 180f);
                            Vector3 cardPosition = CardTransformsA[i].position;
                            Vector3 cardHeightIncrease = new Vector3(0, 0.25f, 0);
                            if (CardsA[i].transform.rotation != endRotation)
                            {
                                while (t < duration)
                                {
                                    t += Time.deltaTime;
                                    float lerpTime = t / duration;
                                    float lerpCurved = CardMoveCurve.Evaluate(lerpTime);
                                    // PingPong with length 0.5 climbs to 0.5 at the curve's
                                    // midpoint and falls back to 0, so the card lifts at most 0.5
                                    // × 0.25 = 0.125 units and lands back on the slot.
                                    float lerpPingPong = Mathf.PingPong(lerpCurved, 0.5f);
                                    if ((1f / duration) * t > 0.3f && !soundPlayed)
                                    {
                                        soundPlayed = true;
                                        TableSfx.PlayOneShot(CardFlipClip);
                                    }
                                    CardsA[i].transform.rotation = Quaternion.Slerp(startRotation, endRotation, lerpCurved);
                                    CardsA[i].transform.position = Vector3.Lerp(cardPosition, cardPosition + cardHeightIncrease, lerpPingPong);
                                    yield return 0;
                                }
                            }
                            if (vanish)
                            {
                                // The shrink runs as its own coroutine, so the next card's flip
                                // does not wait for it.
                                StartCoroutine(CardVanishCoroutine(i, 0.2f, player));
                            }
                        }
                    }
                }
                else
                {
                    //Flip cards in set and vanish them
                    for (int i = 0; i < cardSet.Length; i++)
                    {
                        bool soundPlayed = false;
                        t = 0;
                        if (cardSet[i] == -1)
                        {
                            Quaternion startRotation = CardTransformsB[i].rotation;

                            Vector3 currentEulerAngles = CardTransformsB[i].rotation.eulerAngles;
                            Quaternion endRotation = Quaternion.Euler(currentEulerAngles.x, currentEulerAngles.y, currentEulerAngles.z + 180f);
                            Vector3 cardPosition = CardTransformsB[i].position;
                            Vector3 cardHeightIncrease = new Vector3(0, 0.25f, 0);
                            if (CardsB[i].transform.rotation != endRotation)
                            {
                                while (t < duration)
                                {
                                    t += Time.deltaTime;
                                    float lerpTime = t / duration;
                                    float lerpCurved = CardMoveCurve.Evaluate(lerpTime);
                                    float lerpPingPong = Mathf.PingPong(lerpCurved, 0.5f);
                                    if ((1f / duration) * t > 0.3f && !soundPlayed)
                                    {
                                        soundPlayed = true;
                                        TableSfx.PlayOneShot(CardFlipClip);
                                    }
                                    CardsB[i].transform.rotation = Quaternion.Slerp(startRotation, endRotation, lerpCurved);
                                    CardsB[i].transform.position = Vector3.Lerp(cardPosition, cardPosition + cardHeightIncrease, lerpPingPong);
                                    yield return 0;
                                }
                            }
                            if (vanish)
                            {
                                StartCoroutine(CardVanishCoroutine(i, 0.2f, player));
                            }
                        }
                    }
                }
            }
            yield return 0;
        }

        /// <summary>
        /// Shrinks one hand card from full scale to zero along CardMoveCurve; a card already at
        /// zero is left alone, so repeated calls for the same slot do nothing.
        /// </summary>
        private IEnumerator CardVanishCoroutine(int card, float duration, int player)
        {
            float t = 0f;
            if (player == 0)
            {
                Vector3 startScale = Vector3.one;
                Vector3 endScale = Vector3.zero;
                if (CardsA[card].localScale == endScale)
                {
                    yield break;
                }

                while (t < duration)
                {
                    t += Time.deltaTime;
                    float lerpTime = t / duration;
                    float lerpCurved = CardMoveCurve.Evaluate(lerpTime);
                    CardsA[card].localScale = Vector3.Lerp(startScale, endScale, lerpCurved);
                    yield return 0;
                }
            }
            else
            {
                Vector3 startScale = Vector3.one;
                Vector3 endScale = Vector3.zero;
                if (CardsB[card].localScale == endScale)
                {
                    yield break;
                }

                while (t < duration)
                {
                    t += Time.deltaTime;
                    float lerpTime = t / duration;
                    float lerpCurved = CardMoveCurve.Evaluate(lerpTime);
                    CardsB[card].localScale = Vector3.Lerp(startScale, endScale, lerpCurved);
                    yield return 0;
                }
            }
        }

        /// <summary>
        /// Waits 3 seconds for the move animations, then ends the game or opens the next round; it
        /// runs on the server, where CalculateMoves or StealCardServerRpc started it.
        /// </summary>
        private IEnumerator NextRoundDelayCoroutine(bool gameOver)
        {
            yield return new WaitForSeconds(3f);
            if (gameOver)
            {
                EndGameServerRpc(0);
            }
            else
            {
                NextRoundServerRpc();
            }
        }

        /// <summary>
        /// Holds a health update back until the move animation that caused it has played.
        /// </summary>
        private IEnumerator HealthDisplayDelayCoroutine(int health, int previousHealth, int player, float delay)
        {
            yield return new WaitForSeconds(delay);
            DisplayCurrentHealth(health, previousHealth, player);
        }

        /// <summary>
        /// Scales a token between zero and its shown size over 0.2 seconds; it exits at once if the
        /// token already has the target scale, so calling it every round only animates changes.
        /// </summary>
        private IEnumerator DisplaySpecialToken(Transform tokenTransform, bool reveal)
        {
            float t = 0;
            float duration = 0.2f;

            Vector3 startScale;
            Vector3 endScale;
            if (reveal)
            {
                startScale = Vector3.zero;
                endScale = new Vector3(0.5f, 1.1666f, 0.5f);
            }
            else
            {
                startScale = new Vector3(0.5f, 1.1666f, 0.5f);
                endScale = Vector3.zero;
            }

            if (tokenTransform.localScale == endScale)
            {
                yield break;
            }

            while (t < duration)
            {
                t += Time.deltaTime;
                float lerpTime = t / duration;
                tokenTransform.localScale = Vector3.Lerp(startScale, endScale, lerpTime);
                yield return 0;
            }
            yield return 0;
        }

        /// <summary>
        /// Growing animates indices previousHealth to targetHealth − 1, so 3 → 5 grows tokens 3 and
        /// 4. Shrinking starts one above the last shown token, passes over it through
        /// firstRemoveImpulse and shrinks down to index targetHealth, so 5 → 3 skips index 5 and
        /// shrinks 4 and 3, leaving 0–2. Equal values change nothing.
        /// </summary>
        private IEnumerator DisplayHealthTokens(int player, int previousHealth, int targetHealth)
        {
            int currentDisplayedHealth = previousHealth;
            int finalTargetHealth = targetHealth - 1;
            float t = 0;
            float duration = 0.2f;
            Vector3 VectorZero = Vector3.zero;
            Vector3 VectorFull = new Vector3(1f, 1.1666f, 1f);
            bool firstRemoveImpulse = true;
            bool direction = currentDisplayedHealth < targetHealth;

            if (player == 0)
            {
                if (direction)
                {
                    while (!(currentDisplayedHealth > finalTargetHealth))
                    {
                        t = 0;
                        while (t < duration)
                        {
                            t += Time.deltaTime;
                            float lerpTime = t / duration;
                            HealthTokenTransformsA[currentDisplayedHealth].localScale = Vector3.Lerp(VectorZero, VectorFull, lerpTime);
                            yield return 0;
                        }
                        currentDisplayedHealth += 1;
                    }
                }
                else
                {
                    while (currentDisplayedHealth > finalTargetHealth)
                    {
                        if (firstRemoveImpulse)
                        {
                            firstRemoveImpulse = false;
                        }
                        else
                        {
                            t = 0;
                            while (t < duration)
                            {
                                t += Time.deltaTime;
                                float lerpTime = t / duration;
                                HealthTokenTransformsA[currentDisplayedHealth].localScale = Vector3.Lerp(VectorFull, VectorZero, lerpTime);
                                yield return 0;
                            }
                        }
                        currentDisplayedHealth -= 1;
                    }
                }
            }
            else
            {
                if (direction)
                {
                    while (!(currentDisplayedHealth > finalTargetHealth))
                    {
                        t = 0;
                        while (t < duration)
                        {
                            t += Time.deltaTime;
                            float lerpTime = t / duration;
                            HealthTokenTransformsB[currentDisplayedHealth].localScale = Vector3.Lerp(VectorZero, VectorFull, lerpTime);
                            yield return 0;
                        }
                        currentDisplayedHealth += 1;
                    }
                }
                else
                {
                    while (currentDisplayedHealth > finalTargetHealth)
                    {
                        if (firstRemoveImpulse)
                        {
                            firstRemoveImpulse = false;
                        }
                        else
                        {
                            t = 0;
                            while (t < duration)
                            {
                                t += Time.deltaTime;
                                float lerpTime = t / duration;
                                HealthTokenTransformsB[currentDisplayedHealth].localScale = Vector3.Lerp(VectorFull, VectorZero, lerpTime);
                                yield return 0;
                            }
                        }
                        currentDisplayedHealth -= 1;
                    }
                }
            }
            yield return 0;
        }

        /// <summary>
        /// Fades the table music between 0 and 0.1 over 2 seconds. Enabling swaps in the chosen
        /// track if needed and starts it; disabling stops it after the fade. MusicPlaying changes
        /// at once, which SetValuesOnClientRpc reads so it does not start the music twice.
        /// </summary>
        private IEnumerator SwitchBattleMusic(bool enable, bool startSound, bool victorySound, int track)
        {
            float t = 0;
            float duration = 2f;
            MusicPlaying = enable;
            float targetVolume;
            float currentVolume;
            if (enable)
            {
                targetVolume = 0.1f;
                currentVolume = 0.0f;
                if (TableMusicSfx.clip != TableMusicTracks[track]) TableMusicSfx.clip = TableMusicTracks[track];
                TableMusicSfx.Play();
            }
            else
            {
                targetVolume = 0.0f;
                currentVolume = 0.1f;
            }
            // The start and victory sounds play on the radio source alongside the fade.
            if (startSound) RadioSfx.PlayOneShot(BattleStartClip);
            if (victorySound)
            {
                RadioSfx.PlayOneShot(BattleEndClip);
            }
            while (t < duration)
            {
                t += Time.deltaTime;
                float lerpTime = t / duration;
                TableMusicSfx.volume = Mathf.Lerp(currentVolume, targetVolume, lerpTime);
                yield return 0;
            }
            if (!enable) TableMusicSfx.Stop();
            yield return 0;
        }
    }
}

/*
 * Runs a staged, networked encounter: public methods route into ServerRpcs that start the event,
 * raise its stage or end it, and the server's Update ticks three timers that, when due and allowed
 * by the stage, fire animator triggers on all clients through ClientRpcs. Stage, timers and flags
 * change only on the server.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;
namespace SelroRia.Features
{
    internal class CitadelEventController : NetworkBehaviour
    {
        public Animator PillarAnimator;
        public Animator BigEyeAnimator;
        public Animator CitadelChamberAnimator;
        public List<Animator> SmallEyeHazards;

        /// <summary>
        /// Stays 0 until the start; Update allows pillar attacks above 0, small-eye searches above
        /// 1 and big-eye attacks above 2.
        /// </summary>
        private int EventStage = 0;
        public bool EventCompleted = false;
        public bool EventStarted = false;

        private float PillarAttackInterval = 42f;
        private float PillarAttackTimer = 0f;

        private float BigEyeAttackInterval = 50f;
        private float BigEyeAttackTimer = 0f;

        private float SmallEyeSearchInterval = 20f;
        private float SmallEyeSearchTimer = 0f;

        
        /// <summary>
        /// Index of the last searching small eye; since it starts at 0, the first search never
        /// picks eye 0.
        /// </summary>
        private int PreviousSmallEye = 0;


        public void StartEvent()
        {
            StartEventServerRpc();



        }

        public void EndEvent() 
        {
            EndEventServerRpc();
        }

        /// <summary>
        /// A plain ServerRpc, so Netcode accepts it only from the object's owner, unlike
        /// StartEventServerRpc. Setting EventCompleted here stops Update's timers.
        /// </summary>
        [ServerRpc]
        void EndEventServerRpc()
        {
            EventCompleted = true;
            EndEventClientRpc();
        }

        [ClientRpc]
        void EndEventClientRpc()
        {
            CitadelChamberAnimator.SetTrigger("open");
            PillarAnimator.SetBool("finished", true);
            BigEyeAnimator.SetTrigger("end");
        }

        void Update()
        {
            // Timers and flags live only on the server; clients just receive the RPCs.
            if (!IsServer) 
                return;
            if (!EventStarted || EventCompleted) 
                return;
            PillarAttackTimer += Time.deltaTime;
            BigEyeAttackTimer += Time.deltaTime;
            SmallEyeSearchTimer += Time.deltaTime;

            if (PillarAttackTimer >= PillarAttackInterval && EventStage > 0)
            {
                PillarAttackTimer = 0;
                PillarAttackClientRpc();
            }
            if (SmallEyeSearchTimer >= SmallEyeSearchInterval && EventStage > 1)
            {
                SmallEyeSearchTimer = 0;
                PickSmallEyeSearch();
            }
            if (BigEyeAttackTimer >= BigEyeAttackInterval && EventStage > 2)
            {
                BigEyeAttackTimer = 0;
                BigeyeAttackClientRpc();
            }
        }




        /// <summary>
        /// Stage 1 plus an immediate pillar attack; the pillar timer, idle until now, then counts
        /// from 0 to the next one.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        void StartEventServerRpc()
        {
            SetEventStage(1);
            EventStarted = true;
            PillarAttackClientRpc();
        }

        public void SetEventStageServer(int stage)
        {
            SetEventStageServerRpc(stage);

        }


        [ServerRpc]
        void SetEventStageServerRpc(int stage)
        {
            SetEventStage(stage);
        }


        void SetEventStage(int stage)
        {
            // Stages only rise: a repeat or lower stage is ignored, and a jump such as 1 to 3 runs
            // only the stage 3 block.
            if (stage <= EventStage) return;
            EventStage = stage;

            if (EventStage == 2)
            {
                SmallEyeSearchTimer = 0;
                PickSmallEyeSearch();
            }
            if (EventStage == 3)
            {
                BigEyeAttackTimer = 0;
                PillarAttackInterval = 30f;
                BigeyeAttackClientRpc();
                // A negative start delays the next pillar attack: it needs 60 s to reach 0 plus
                // the new 30 s interval, 90 s in all.
                PillarAttackTimer = -60;
                SmallEyeSearchInterval = 8f;
            }
            // Stage 4 only shortens intervals; running timers carry over.
            if (EventStage == 4)
            {
                BigEyeAttackInterval = 40;
                PillarAttackInterval = 20;
                SmallEyeSearchInterval = 3;

            }
        }

        void PickSmallEyeSearch()
        {
            bool completed = false;
            while (!completed)
            {
                // Redraws until the pick differs from the previous eye, so the same eye never
                // searches twice in a row.
                int pick = Random.Range(0, SmallEyeHazards.Count);
                if (pick == PreviousSmallEye)
                    continue;
                completed = true;
                PreviousSmallEye = pick;
                SmallEyeSearchClientRpc(pick);
            }
        }


       [ClientRpc]
        void PillarAttackClientRpc()
        {
            PillarAnimator.SetTrigger("startattack");
        }

        [ClientRpc]
        void BigeyeAttackClientRpc()
        {
            BigEyeAnimator.SetTrigger("attack");
        }

        [ClientRpc]
        void SmallEyeSearchClientRpc(int eye)
        {
            SmallEyeHazards[eye].SetTrigger("Search");

        }
    }
}

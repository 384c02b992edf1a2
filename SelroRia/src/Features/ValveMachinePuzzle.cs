/*
 * Runs a networked valve puzzle: the server advances a finish timer while valves pop open at
 * random, and players close them again. StartMachine asks the server to mark the machine started
 * and launch a self-rescheduling coroutine, which moves a random closed valve's id from
 * unpoppedIds to poppedIds and tells every client to open it. TurnValve sends a close request to
 * the server, which accepts only ids that are currently popped, moves them back and broadcasts the
 * close. Update advances MachineFinishTime faster the more valves are closed. When it reaches
 * MachineFinishTimer, the server invokes HostFinishEvent and every client shuts all valves and
 * stops the looping audio.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using Random = UnityEngine.Random;
using Unity.Netcode;
using UnityEngine.Events;

namespace SelroRia.Features
{
    public class ValveMachinePuzzle : NetworkBehaviour
    {
        public List<TurnableValve> Valves;
        public AudioSource LoopingAudioSource;
        public AudioSource MachineAudioSource;
        public AudioClip MachineStartClip;
        public AudioClip MachineFinishClip;
        public AudioClip ValvePopClip;
        public AudioClip ValveTurnClip;

        [Space]
        public float ValvePopTimeMin = 1f;
        public float ValvePopTimeMax = 2.5f;
        public float MachineFinishTimer = 20f;
       

        /// <summary>
        /// Finish progress. Only the server advances it, and how fast depends on how many valves
        /// are closed.
        /// </summary>
        private float MachineFinishTime;
        public bool Started;
        public bool Finished;

        [Space]
        public UnityEvent HostFinishEvent;

        private int ValveAmount;
        /// <summary>
        /// Starts equal to ValveAmount. Each pop lowers it by one and each accepted close raises it
        /// by one.
        /// </summary>
        private int ValveAmountClosed;

        /// <summary>
        /// On the server, each valve id sits in exactly one of these two lists: pops move ids from
        /// unpopped to popped, and accepted closes move them back.
        /// </summary>
        private List<int> poppedIds = new List<int>();
        private List<int> unpoppedIds = new List<int>();

        void Awake()
        {
            // Ids are list positions, and the client RPCs use them directly as indices into
            // Valves. Triggers start disabled until their valve pops.
            ValveAmount = Valves.Count;
            ValveAmountClosed = ValveAmount;
            int id = 0;
            foreach (TurnableValve valve in Valves)
            {
                valve.Trigger.interactable = false;
                valve.Id = id;
                unpoppedIds.Add(id);
                id += 1;
            }
        }

        void Update()
        {
            if (IsServer && !Finished)
            {
                if (Started)
                {
                    // For example, with 8 valves and 6 closed, the last branch adds deltaTime /
                    // (8/6), which is 0.75 of real time. With all 8 closed it runs at full speed.
                    if (MachineFinishTime < MachineFinishTimer)
                    {
                        // Fewer than ValveAmount - 4 closed means five or more valves are open,
                        // so progress runs at a tenth of real time; three or four open give 0.3,
                        // and fewer run at the share of valves closed.
                        if (ValveAmountClosed < ValveAmount - 4)     MachineFinishTime += Time.deltaTime * 0.1f;
                        else if (ValveAmountClosed < ValveAmount - 2) MachineFinishTime += Time.deltaTime * 0.3f;
                        else                                          MachineFinishTime += Time.deltaTime / ((float)ValveAmount / ValveAmountClosed);
                    }
                    else
                    {
                        // Setting Finished on the server stops this branch and also stops the pop
                        // coroutine at its next wake-up.
                        HostFinishEvent?.Invoke();
                        Finished = true;
                        FinishPuzzleClientRpc();
                    }
                    // Pitch rises linearly from 0.6 at zero progress to 1.0 at MachineFinishTimer.
                    // Because Update only does work on the server, only the server's looping
                    // source changes pitch.
                    LoopingAudioSource.pitch = 0.6f + (0.4f / MachineFinishTimer * MachineFinishTime);
                }
            }
        }

        [ClientRpc]
        void FinishPuzzleClientRpc()
        {
            // Any valve still open is closed and locked, so every client ends with all valves
            // shut.
            foreach (TurnableValve valve in Valves)
            {
                if (!valve.Turned)
                {
                    valve.Turned = true;
                    valve.Animator.SetBool("open", false);
                    valve.AudioSource.PlayOneShot(ValveTurnClip);
                    valve.Trigger.interactable = false;
                }
            }
            MachineAudioSource.PlayOneShot(MachineFinishClip);
            LoopingAudioSource.Stop();
        }

        /// <summary>
        /// Runs only on the server and reschedules itself after each pop until Finished. The delay
        /// is halved while more than (ValveAmount / 4) * 3 valves are closed, using integer
        /// division: with 8 valves the threshold is 6, so 7 or 8 closed halves it.
        /// </summary>
        IEnumerator PopValveCoroutine(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (!Finished)
            {
                // If every valve is already open, nothing pops, but the coroutine keeps
                // rescheduling.
                PickValveToPop();
                float nextDelay = Random.Range(ValvePopTimeMin, ValvePopTimeMax);
                if (ValveAmountClosed > (ValveAmount / 4) * 3) nextDelay /= 2f;
                StartCoroutine(PopValveCoroutine(nextDelay));
            }
        }

        public void StartMachine()
        {
            StartMachineServerRpc();
        }

        [ServerRpc(RequireOwnership = false)]
        void StartMachineServerRpc()
        {
            if (IsServer)
            {
                // This guard means repeated StartMachine calls from any client start only one
                // coroutine.
                if (!Started)
                {
                    Started = true;
                    StartMachineClientRpc();
                    float firstDelay = Random.Range(ValvePopTimeMin, ValvePopTimeMax);
                    StartCoroutine(PopValveCoroutine(firstDelay));
                }
            }
        }

        [ClientRpc]
        void StartMachineClientRpc()
        {
            MachineAudioSource.PlayOneShot(MachineStartClip);
            LoopingAudioSource.Play();
        }

        void PickValveToPop()
        {
            bool canPop = unpoppedIds.Count > 0;
            if (canPop)
            {
                // Picks uniformly among closed valves. Removing by slot keeps the two lists
                // disjoint.
                int slot = Random.Range(0, unpoppedIds.Count);
                int valveId = unpoppedIds[slot];
                unpoppedIds.RemoveAt(slot);
                poppedIds.Add(valveId);
                ValveAmountClosed -= 1;
                PopValveClientRpc(valveId);
            }
        }

        [ClientRpc]
        void PopValveClientRpc(int valve)
        {
            // Turned set to false marks the valve as open on this client.
            Valves[valve].Turned = false;
            Valves[valve].Animator.SetBool("open", true);
            Valves[valve].AudioSource.PlayOneShot(ValvePopClip);
            Valves[valve].Trigger.interactable = true;
        }

        public void TurnValve(int id)
        {
            CloseValveServerRpc(id);
        }

        [ServerRpc(RequireOwnership = false)]
        void CloseValveServerRpc(int id)
        {
            if (IsServer)
            {
                // Out-of-range ids and ids that are not currently popped are rejected, so
                // duplicate close requests for one valve count once.
                if (id < 0 || id >= Valves.Count || !poppedIds.Remove(id)) return;
                CloseValveClientRpc(id);
                ValveAmountClosed += 1;
                unpoppedIds.Add(id);
            }
        }

        [ClientRpc]
        void CloseValveClientRpc(int id)
        {
            Valves[id].Turned = true;
            Valves[id].Animator.SetBool("open", false);
            Valves[id].AudioSource.PlayOneShot(ValveTurnClip);
            Valves[id].Trigger.interactable = false;
        }

        [System.Serializable]
        public class TurnableValve
        {
            public int Id;
            public Animator Animator;
            public AudioSource AudioSource;
            public InteractTrigger Trigger;

            [Space]
            public bool Turned = true;
        }
    }
}

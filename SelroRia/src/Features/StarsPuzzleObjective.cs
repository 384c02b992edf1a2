/*
 * Runs a networked three-star alignment puzzle: players turn a two-axis glass with four buttons,
 * and a tower spotlight narrows as the aim gets closer to a hidden star direction. The server
 * picks three random (pitch, yaw) targets and sends them to every client. Each peer eases the
 * glass toward its target angles in Update and measures the angle to the current star. When that
 * angle drops under 2 degrees, a server RPC counts the find. A client RPC then snaps the aim,
 * places a star marker, locks input briefly and moves on to the next target. After the third find,
 * the completion events fire and the per-frame puzzle logic stops.
 */
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using Random = UnityEngine.Random;

namespace SelroRia.Features
{
	internal class StarsPuzzleObjective : NetworkBehaviour {
		/// <summary>
		/// Degrees per second added to a target angle while a turn button is held.
		/// </summary>
		public float RotationMultiplier = 8f;

		/// <summary>
		/// Target yaw and pitch set by the buttons. The glass angles below ease toward them each
		/// frame, and the star check measures from these targets, not from the eased glass angles.
		/// </summary>
		private float TargetYRot = 0f;

		private float TargetXRot = 0f;

		private float GlassXRot = 0f;

		private float GlassYRot = 0f;

		/// <summary>
		/// Three star directions stored as (pitch, yaw) pairs at indices 0-1, 2-3 and 4-5, filled
		/// by the server.
		/// </summary>
		public float[] PossibleStarPositions = new float[6];
		/// <summary>
		/// Pitch and yaw of the star currently being sought; the initial values are replaced by the
		/// first pair once the puzzle initialises.
		/// </summary>
		public float[] StarPositions = { -20, 120 };

		private bool IsTurningRight = false;

		private bool IsTurningLeft = false;

		private bool IsTurningUp = false;

		private bool IsTurningDown = false;

		public float MinimumLightWidth = 2;

		public float MinimumLightIntensity = 800;

		public float MaximumLightWidth = 24.7f;

		public float MaximumLightIntensity = 800;

		private bool PuzzleCompleted = false;

		private bool PuzzleInitialised = false;

		/// <summary>
		/// Blocks the slow intensity blend while input is locked after a find; the spot angle still
		/// updates.
		/// </summary>
		private bool LightChangeAllowed = true;

		private int StarsFound = 0;

		/// <summary>
		/// Seconds left before the server accepts another find, so repeated reports from every peer
		/// count once.
		/// </summary>
		private float StarsFoundDelay = 0;

		private float LightIntensity = 0;

		public Animator animator;
		public Transform GlassYTransform;
		public Transform GlassXTransform;

		public InteractTrigger LeftTrigger;
		public InteractTrigger RightTrigger;

		public InteractTrigger UpTrigger;
		public InteractTrigger DownTrigger;

		public Transform RaycastTransform;

		public Animator ButtonAnimator1;

		public Animator ButtonAnimator2;

		public Animator ButtonAnimator3;

		public Animator ButtonAnimator4;

		public Light TowerLight;

		public AudioSource TurnSfxA;

		public AudioSource TurnSfxB;

		public AudioSource StarsSfx;

		public AudioClip[] StarClips;

		public HDAdditionalLightData TowerLightHD;

		public GameObject StarPrefab;

		public UnityEvent CompletedEvent;
		public UnityEvent CompletedEventClients;

		void Awake()
		{
			// Start runs before this wait ends, so the lights show 3000 first and drop to 0 when
			// the stars are set.
			StartCoroutine(DelayCoroutine());

		}

		private void Start()
		{
			LightIntensity = MaximumLightIntensity;
			TowerLightHD.intensity = 3000;
			TowerLight.intensity = 3000;
			LightChangeAllowed = true;
		}

		IEnumerator DelayCoroutine()
		{
			yield return new WaitForSeconds(5f);

			SetStarValues();
		}

		IEnumerator EnableTriggersCoroutine()
		{
			yield return new WaitForSeconds(2f);

			LeftTrigger.interactable = true;
			RightTrigger.interactable = true;

			UpTrigger.interactable = true;
			DownTrigger.interactable = true;

			LightChangeAllowed = true;
		}

		void SetStarValues()
		{
            SetStarValuesServerRpc();

            // The light goes dark here and then brightens slowly through
            // CalculateLightWidthAndSetLights.
            LightIntensity = 0;
            TowerLightHD.intensity = LightIntensity;
		}

        [ServerRpc]
        void SetStarValuesServerRpc()
		{
            if (!IsServer && !IsHost) return;

            int index = 0;
            for (int i = 0; i < 3; i++)
            {
                // Pitch falls in [-90, 0], inside the [-90, 6.7] clamp on TargetXRot; yaw covers
                // the full circle.
                float randomX = Random.Range(-90f, 0);
                PossibleStarPositions[index] = randomX;

                float randomY = Random.Range(-180f, 180f);
                PossibleStarPositions[1 + index] = randomY;

                index += 2;
            }

            SetStarValuesClientRpc(PossibleStarPositions);
        }

        [ClientRpc]
        void SetStarValuesClientRpc(float[] possibleStarPositions)
        {
            if (!IsClient && !IsHost) return;

            for (int i = 0; i < possibleStarPositions.Length; i++)
            {
                PossibleStarPositions[i] = possibleStarPositions[i];
            }

            // The first target is pair 0-1; later pairs are loaded in StarFoundClientRpc.
            StarPositions[0] = PossibleStarPositions[0];
            StarPositions[1] = PossibleStarPositions[1];

            PuzzleInitialised = true;
        }

		void Update()
		{
			// Turn sounds fade by one volume unit per second, and turning adds 2 per second, so a
			// held button gains a net 1 per second. The fade runs before the completion check, so
			// it continues after the puzzle ends.
			if (TurnSfxA.volume > 0)
			{
				TurnSfxA.volume -= Time.deltaTime;
			}

			if (TurnSfxB.volume > 0)
			{
				TurnSfxB.volume -= Time.deltaTime;
			}

			if (PuzzleCompleted) return;

			if (!PuzzleInitialised) return;

			// LerpAngle takes the short way around, so yaw can pass ±180 without swinging back the
			// long way.
			GlassYRot = Mathf.LerpAngle(GlassYRot, TargetYRot, Time.deltaTime * 4);
			GlassXRot = Mathf.LerpAngle(GlassXRot, TargetXRot, Time.deltaTime * 4);
			GlassYTransform.localRotation = Quaternion.Euler(0, GlassYRot, 0);
			GlassXTransform.localRotation = Quaternion.Euler(GlassXRot, 0, 0);

			if (IsTurningLeft)
			{
				TargetYRot -= Time.deltaTime * RotationMultiplier;

				TurnSfxA.volume += 2 * Time.deltaTime;
			}

			if (IsTurningRight)
			{

				TargetYRot += Time.deltaTime * RotationMultiplier;
				TurnSfxA.volume += 2 * Time.deltaTime;
			}

			if (IsTurningUp)
			{
				// Pitch is clamped to [-90, 6.7]; yaw has no limit.
				TargetXRot = Mathf.Clamp(TargetXRot - Time.deltaTime * RotationMultiplier, -90f, 6.7f);

				TurnSfxB.volume += 2 * Time.deltaTime;
			}

			if (IsTurningDown)
			{
				TargetXRot = Mathf.Clamp(TargetXRot + Time.deltaTime * RotationMultiplier, -90f, 6.7f);

				TurnSfxB.volume += 2 * Time.deltaTime;
			}

			if (StarsFoundDelay > 0)
			{
				StarsFoundDelay -= Time.deltaTime;
			}

			CalculateLightWidthAndSetLights();
		}

		/// <summary>
		/// Runs on every peer each frame, so within 2 degrees each one sends the RPC, and the
		/// server's delay reduces that to a single count.
		/// </summary>
		void StarFoundCheck(float angle)
		{
			if (angle < 2)
			{
				StarFoundServerRpc();
			}
		}

        [ServerRpc(RequireOwnership = false)]
        void StarFoundServerRpc()
        {
            if (!IsServer && !IsHost) return;

            bool isDone = false;

            if (StarsFoundDelay <= 0)
            {
                // The five-second window absorbs the duplicate reports that keep arriving until
                // clients switch to the next target.
                StarsFoundDelay = 5;
                StarsFound++;

                if (StarsFound == 3)
                {
                    CompletedEvent.Invoke();

                    isDone = true;
                }

                // Sends the zero-based star index, so 0, 1 or 2 selects both the clip and the next
                // pair.
                StarFoundClientRpc(StarsFound - 1, isDone);
            }
        }

        [ClientRpc]
        void StarFoundClientRpc(int star, bool victory)
        {
            if (!IsClient && !IsHost) return;

            // Snaps both the eased and the target angles exactly onto the star, so the raycast
            // below aims at it.
            GlassXRot = StarPositions[0];
            TargetXRot = StarPositions[0];
            GlassYRot = StarPositions[1];
            TargetYRot = StarPositions[1];

            LightIntensity = 0;
            TowerLightHD.intensity = LightIntensity;
            StarsSfx.PlayOneShot(StarClips[star]);

            if (Physics.Raycast(RaycastTransform.position, RaycastTransform.forward, out var hitInfo, 20f, 1 << LayerMask.NameToLayer("Room")))
            {
                // Pulls the marker 0.12 units back from the hit surface toward the ray origin and
                // parents it to this object.
                Vector3 position = hitInfo.point - RaycastTransform.forward * 0.12f;
                Instantiate(StarPrefab, position, Quaternion.identity, transform);
            }

            LeftTrigger.interactable = false;
            RightTrigger.interactable = false;

            UpTrigger.interactable = false;
            DownTrigger.interactable = false;

            LightChangeAllowed = false;

            // After the first find, star becomes 1 and pair 2-3 loads; after the second, pair 4-5
            // loads. After the third, 3 matches no case and the target stays.
            star++;

            switch (star)
            {
                case 1:
                    StarPositions[0] = PossibleStarPositions[2];
                    StarPositions[1] = PossibleStarPositions[3];
                    break;

                case 2:
                    StarPositions[0] = PossibleStarPositions[4];
                    StarPositions[1] = PossibleStarPositions[5];
                    break;
            }

            if (victory)
            {
                CompletedEventClients.Invoke();

                PuzzleCompleted = true;
                TowerLightHD.intensity = 0;
                animator.SetTrigger("finish");
            }
            else
            {
                // Triggers and light blending come back after 2 seconds.
                StartCoroutine(EnableTriggersCoroutine());
            }
        }

        void CalculateLightWidthAndSetLights()
		{
			// Uses the target angles, not the eased glass angles, so the light reacts at once to
			// button input.
			Quaternion source = Quaternion.Euler(TargetXRot, TargetYRot, 0);
			Quaternion target = Quaternion.Euler(StarPositions[0], StarPositions[1], 0);
			var angle = Quaternion.Angle(source, target);

			var lightWidth = angle;

			// Maps 0-180 degrees of error linearly onto the range from MinimumLightWidth to
			// MaximumLightWidth; with the defaults, 90 degrees gives 22.7/180*90 + 2 = 13.35.
			lightWidth = ((MaximumLightWidth - MinimumLightWidth) / 180) * lightWidth + MinimumLightWidth;

			// Intensity is derived from the width. With both intensity defaults at 800, the slope
			// is zero and the result is 800.
			float calculatedIntensity = ((((MinimumLightIntensity - MaximumLightIntensity) / 180) * lightWidth - MinimumLightIntensity) * -1);

			TowerLight.spotAngle = lightWidth;

			if (LightChangeAllowed)
			{
				// A factor of 0.02 makes the blend very slow: at 60 fps, each frame closes about
				// 0.03% of the remaining gap.
				LightIntensity = Mathf.Lerp(LightIntensity, calculatedIntensity, Time.deltaTime * 0.02f);
				TowerLightHD.intensity = LightIntensity;
			}

			StarFoundCheck(angle);
		}

		public void StartTurning(int id)
		{
			// Routed through the server so every peer, including the caller, sets the same flag
			// and button animation.
			SetTurningServerRpc(id, true);
		}

		public void StopTurning(int id)
		{
            SetTurningServerRpc(id, false);
        }

        [ServerRpc(RequireOwnership = false)]
        void SetTurningServerRpc(int id, bool start)
        {
            if (!IsServer && !IsHost) return;

            SetTurningClientRpc(id, start);
        }

        [ClientRpc]
        void SetTurningClientRpc(int id, bool start)
        {
            if (!IsClient && !IsHost) return;

            if (start)
            {
                // Ids 0-3 are left, right, up and down; any other id changes nothing.
                switch (id)
                {
                    //Left
                    case 0:
                        ButtonAnimator1.SetBool("pressed", true);
                        IsTurningLeft = true;
                        break;

                    //Right
                    case 1:
                        ButtonAnimator2.SetBool("pressed", true);
                        IsTurningRight = true;
                        break;

                    //Up
                    case 2:
                        ButtonAnimator3.SetBool("pressed", true);
                        IsTurningUp = true;
                        break;

                    //Down
                    case 3:
                        ButtonAnimator4.SetBool("pressed", true);
                        IsTurningDown = true;
                        break;
                }
            }
            else
            {
                switch (id)
                {
                    //Left
                    case 0:
                        ButtonAnimator1.SetBool("pressed", false);
                        IsTurningLeft = false;
                        break;

                    //Right
                    case 1:
                        ButtonAnimator2.SetBool("pressed", false);
                        IsTurningRight = false;
                        break;

                    //Up
                    case 2:
                        ButtonAnimator3.SetBool("pressed", false); 
                        IsTurningUp = false;
                        break;

                    //Down
                    case 3:
                        ButtonAnimator4.SetBool("pressed", false);
                        IsTurningDown = false;
                        break;

                }
            }
        }
    }
}

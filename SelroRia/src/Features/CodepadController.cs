/*
 * Runs a networked keypad puzzle. Five seconds after Awake, the server is asked to generate a
 * code, which is sent to clients along with an optional hint text and Morse playback. Each press
 * goes to the server, which builds the input and checks it once it is long enough. The server then
 * echoes the result to clients, which play sounds and either reset for a retry or mark the puzzle
 * completed.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace SelroRia.Features;

internal class CodepadController : NetworkBehaviour {
    public string Code = "";
    private string InputCode = "";
    private string DisplayCode = ">";

    private bool AllowInput = true;
    public bool Completed = false;
    public bool UseCodeHint = true;
    public int CodeHintId = 0;

    public CodeGenerator CodeGenerator;
    public MorseCodePlayer MorseCodePlayer;

    [SerializeField] private AudioSource CodepadSfx;
    [SerializeField] private List<AudioClip> ButtonSounds;
    [SerializeField] private AudioClip FailSound;
    [SerializeField] private AudioClip CompleteSound;

    public TMP_Text ScreenText;

    public UnityEvent CorrectInputHostEvent;

    CodeHintObject HintObject;

    void Awake() {
        StartCoroutine(DelayCoroutine());
    }

    [ServerRpc(RequireOwnership = true)]
    private void GetCodeServerRpc() {
        if (!NetworkManager.IsListening) {
            return;
        }

        GetCode();
    }

    IEnumerator DelayCoroutine() {
        // GetCodeServerRpc and the RPCs below all return early while the NetworkManager is not
        // listening.
        yield return new WaitForSeconds(5);

        GetCodeServerRpc();
    }

    private void GetCode() {
        Code = CodeGenerator.GenerateCode();
        SetCodeClientRpc(Code);
    }

    [ClientRpc]
    private void SetCodeClientRpc(string code) {
        if (!NetworkManager.IsListening) {
            return;
        }

        // A zero CodeHintId skips the search; otherwise every hint object with a matching id shows
        // the code, and HintObject keeps the last match.
        if (CodeHintId != 0) {
            CodeHintObject[] hintObjects = FindObjectsByType<CodeHintObject>(FindObjectsSortMode.None);

            foreach (var hintObject in hintObjects) {
                if (hintObject.HintId == CodeHintId) {
                    HintObject = hintObject;

                    if (HintObject != null && UseCodeHint) {
                        HintObject.TMP_Text.text = code;
                    }
                }
            }
        }

        Code = code;
        MorseCodePlayer?.StartMorseCode();
    }

    private void UpdateScreenText(string text) {
        ScreenText.text = ">" + text;
    }

    public void NumberPressed(int number) {
        // AllowInput is checked locally, so a client that is blocked never sends its press to the
        // server.
        if (!AllowInput) return;

        UpdateCodepadNumbersServerRpc(number);
    }

    [ServerRpc(RequireOwnership = false)]
    void UpdateCodepadNumbersServerRpc(int number) {
        if (!NetworkManager.IsListening) {
            return;
        }

        var match = false;
        var fullCode = false;

        // With Code "4821", the fourth press makes InputCode four characters long, so fullCode
        // becomes true and match compares the strings exactly.
        InputCode += number.ToString();

        if (InputCode.Length >= Code.Length) {
            fullCode = true;
            match = InputCode.Equals(Code);
        }

        // The host event fires only here on the server, before clients receive the result.
        if (match) CorrectInputHostEvent.Invoke();

        UpdateCodePadClientRpc(match, fullCode, InputCode);
    }

    [ClientRpc]
    void UpdateCodePadClientRpc(bool match, bool fullCode, string inputCode) {
        if (!NetworkManager.IsListening) {
            return;
        }

        int soundIndex = UnityEngine.Random.Range(0, ButtonSounds.Count);
        CodepadSfx.PlayOneShot(ButtonSounds[soundIndex], 1);

        if (fullCode) {
            // Input stays blocked until the coroutine finishes, which takes 0.3 plus 1.2 seconds,
            // so 1.5 seconds pass before a retry after a wrong code.
            AllowInput = false;
            StartCoroutine(FullCodeSequenceCoroutine(match));
        }

        UpdateScreenText(inputCode);
    }

    IEnumerator FullCodeSequenceCoroutine(bool match) {
        yield return new WaitForSeconds(.3f);

        if (match)
            CodepadSfx.PlayOneShot(CompleteSound);
        else
            CodepadSfx.PlayOneShot(FailSound);

        yield return new WaitForSeconds(1.2f);

        // A wrong code clears the input and screen for another try, while a correct one leaves
        // input blocked and sets Completed.
        if (!match) {
            AllowInput = true;
            InputCode = "";
            UpdateScreenText(InputCode);
        }
        else {
            Completed = true;
        }
    }
}

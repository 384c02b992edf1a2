/*
 * A keypad button that sends its configured digit to the referenced codepad when pressed.
 */
using UnityEngine;

namespace SelroRia.Features;

internal class CodePadNumber : MonoBehaviour {
    public int CodepadNumber;
    [SerializeField] private CodepadController codepad;

    public void PressNumber() {
        codepad.NumberPressed(CodepadNumber);
    }
}

/*
 * Builds a random numeric code of CodeLength digits, storing it both as a string and digit by
 * digit in intCode.
 */
using UnityEngine;

namespace SelroRia.Features;

public class CodeGenerator : MonoBehaviour {
    public int[] intCode;

    public int CodeLength = 4;
    public string GeneratedCode = "";

    void Awake() {
        intCode = new int[CodeLength];
    }

    public string GenerateCode() {
        string code = "";
        for (int i = 0; i < CodeLength; i++) {
            // The integer Range excludes its upper bound, so each digit is 0 to 9.
            int digit = UnityEngine.Random.Range(0, 10);
            code += digit.ToString();
            intCode[i] = digit;
        }

        GeneratedCode = code;
        return GeneratedCode;
    }
}

/*
 * Tags a text element with a HintId that a codepad matches to show its code.
 */
using UnityEngine;

namespace SelroRia.Features;

internal class CodeHintObject : MonoBehaviour {
    public TMPro.TMP_Text TMP_Text;
    public int HintId = 1;
}

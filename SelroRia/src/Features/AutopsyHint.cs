/*
 * Replaces the text of the assigned TextMeshPro label with the given string.
 */
using TMPro;
using UnityEngine;

namespace SelroRia.Features
{
    internal class AutopsyHint : MonoBehaviour
    {
        public TMP_Text text;

        public void SetText(string newText)
        {
            text.text = newText;
        }
    }
}

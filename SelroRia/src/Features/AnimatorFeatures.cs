/*
 * Sets the animator boolean parameter named by BoolName to the value passed into SwitchBool.
 */
using UnityEngine;

namespace SelroRia.Features
{
    internal class AnimatorFeatures : MonoBehaviour
    {
        public Animator Animator;
        public string BoolName;

        public void SwitchBool(bool value)
        {
            Animator.SetBool(BoolName, value);
        }
    }
}

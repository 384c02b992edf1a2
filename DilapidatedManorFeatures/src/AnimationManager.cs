/*
 * Lets scene events set the animator bool parameter named by animationString to a given value.
 */
using UnityEngine;

namespace DilapidatedManor.Features
{
    class AnimationManager : MonoBehaviour
    {
        public Animator animator;

        public string animationString;

        public void Changebool(bool b)
        {
            animator.SetBool(animationString, b);
        }
    }
}

/*
 * Holds a figure's health, starting at zero, and a dead flag.
 */
using UnityEngine;

namespace SelroRia.Features
{
    class ActionFigure
    {
        public int Health = 0;
        public bool Dead = false;
    }
}

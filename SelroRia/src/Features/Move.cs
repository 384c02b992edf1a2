/*
 * Bundles one move's data: id, name, weight, a play cap with a running play count, trigger text,
 * an animation trigger name, a health display time and a card texture.
 */
using UnityEngine;

namespace SelroRia.Features
{
    class Move
    {
        public int Id;
        public string Name;
        public int Weight;

        public int MaxPlayed;
        /// <summary>
        /// Starts at zero for each new move; no code here compares it with MaxPlayed or changes it.
        /// </summary>
        public int CurrentlyPlayed = 0;

        public string TriggerDisplayText;
        public string FigureAnimationTrigger;

        public float MoveHealthDisplayTime;
        
        public Texture2D CardImage;

        public Move(int id, string name, int weight, int maxPlayed, string triggerDisplayText, string figureAnimationTrigger, float moveHealthDisplayTime, Texture2D cardImage)
        {
            Id = id;
            Name = name;
            Weight = weight;

            MaxPlayed = maxPlayed;
            TriggerDisplayText = triggerDisplayText;
            FigureAnimationTrigger = figureAnimationTrigger;

            MoveHealthDisplayTime = moveHealthDisplayTime;
            CardImage = cardImage;
        }
    }
}

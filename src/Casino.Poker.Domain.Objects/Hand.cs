using System;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class Hand
    {
        /// <summary>
        /// Gets or sets the cards.
        /// </summary>
        /// <value>
        /// The cards.
        /// </value>
        public Card[] Cards { get; set; }

        /// <summary>
        /// Gets or sets the amount of the win.
        /// </summary>
        /// <value>
        /// The win.
        /// </value>
        public HandWin HandWin { get; set; }

        /// <summary>
        /// Gets or sets the holds.
        /// </summary>
        /// <value>
        /// The holds.
        /// </value>
        public int[] Holds { get; set; }
    }
}

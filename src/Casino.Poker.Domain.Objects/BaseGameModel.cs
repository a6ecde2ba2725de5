using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    /// <summary>
    /// Contains all information about a BaseGame in the current Hand
    /// </summary>
    [Serializable]
    public class BaseGameModel
    {
        /// <summary>
        /// Gets or sets the win.
        /// </summary>
        /// <value>
        /// The win.
        /// </value>
        [XmlAttribute("win")]
        public decimal Win { get; set; }

        /// <summary>
        /// Gets or sets the deck.
        /// </summary>
        /// <value>
        /// The deck.
        /// </value>
        public Deck Deck { get; set; }

        /// <summary>
        /// Gets or sets the hand.
        /// </summary>
        /// <value>
        /// The hand.
        /// </value>
        public Hand Hand { get; set; }
    }
}

using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class PokerWin
    {
        /// <summary>
        /// Gets or sets the amount of the prize.
        /// </summary>
        /// <value>
        /// The win.
        /// </value>
        [XmlAttribute("win")]
        public decimal Win { get; set; }

        /// <summary>
        /// Gets or sets the type of the hand.
        /// </summary>
        /// <value>
        /// The type of the hand.
        /// </value>
        [XmlAttribute("handType")]
        public HandType HandType { get; set; }

        /// <summary>
        /// Gets or sets the hint that can be used to get this prize.
        /// </summary>
        /// <value>
        /// The hint.
        /// </value>
        public int[] Hint { get; set; }
    }
}

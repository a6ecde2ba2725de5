using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class Card
    {
        private string[] SuitString = { "", "H", "C", "D", "S" };
        private string[] RankString = { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "T", "J", "Q", "K", "A", "W" };

        /// <summary>
        /// Gets or sets the reel.
        /// </summary>
        /// <value>
        /// The reel.
        /// </value>
        [XmlAttribute("reel")]
        public int Reel { get; set; }

        /// <summary>
        /// Gets or sets the suit.
        /// </summary>
        /// <value>
        /// The suit.
        /// </value>
        [XmlAttribute("suit")]
        public int Suit { get; set; }

        /// <summary>
        /// Gets or sets the rank.
        /// </summary>
        /// <value>
        /// The rank.
        /// </value>
        [XmlAttribute("rank")]
        public int Rank { get; set; }

        public Card() { }
        public Card(Card card)
        {
            this.Reel = card.Reel;
            this.Suit = card.Suit;
            this.Rank = card.Rank;
        }
        public Card(int rank, int suit)
        {
            this.Rank = rank;
            this.Suit = suit;
        }

        public override string ToString()
        {
            return RankString[this.Rank] + SuitString[this.Suit];
        }
    }
}

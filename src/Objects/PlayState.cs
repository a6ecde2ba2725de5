/*
 * Serializable snapshot of one play: its id, completion flag, action and start code, stake and
 * stake per line, paylines, and the staked, won and paid amounts with their totals. Scalar values
 * are XML attributes, while BaseGame and GambleModel have no attribute mark and serialize as child
 * elements.
 */
using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class PlayState
    {
        [XmlAttribute("playId")]
        public Int64 PlayId { get; set; }
        // Play
        [XmlAttribute("isComplete")]
        public bool IsComplete { get; set; }
        [XmlAttribute("action")]
        public string Action { get; set; }
        [XmlAttribute("startCode")]
        public int StartCode { get; set; }
        [XmlAttribute("stake")]
        public decimal Stake { get; set; }
        [XmlAttribute("stakePerLine")]
        public decimal StakePerLine { get; set; }
        /// <summary>
        /// Paylines is held as a single string attribute, not a list.
        /// </summary>
        [XmlAttribute("paylines")]
        public string Paylines { get; set; }
        [XmlAttribute("totalStaked")]
        public decimal TotalStaked { get; set; }
        [XmlAttribute("totalWon")]
        public decimal TotalWon { get; set; }
        [XmlAttribute("staked")]
        public decimal Staked { get; set; }
        [XmlAttribute("won")]
        public decimal Won { get; set; }
        [XmlAttribute("totalPaid")]
        public decimal TotalPaid { get; set; }
        [XmlAttribute("paid")]
        public decimal Paid { get; set; }

        // Draw
        public BaseGameModel BaseGame { get; set; }
        // Gamble
        public GambleModel GambleModel { get; set; }
    }
}

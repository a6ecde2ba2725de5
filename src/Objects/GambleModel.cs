/*
 * Serializable record of one gamble round: the starting and current win, won and complete flags as
 * XML attributes, and the round's draw.
 */
using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class GambleModel
    {
        [XmlAttribute("initialWin")]
        public decimal InitialWin { get; set; }

        [XmlAttribute("currentWin")]
        public decimal CurrentWin { get; set; }

        [XmlAttribute("gambleWon")]
        public bool GambleWon { get; set; }

        [XmlAttribute("isComplete")]
        public bool IsComplete { get; set; }

        /// <summary>
        /// With no XmlAttribute mark, this serializes as a child element.
        /// </summary>
        public Draw Draw { get; set; }
    }
}

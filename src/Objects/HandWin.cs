/*
 * Records a hand's win amount and hand type as XML attributes, with the Hints integer array as a
 * child element.
 */
using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class HandWin
    {
        [XmlAttribute("win")]
        public decimal Win { get; set; }
        [XmlAttribute("handType")]
        public HandType HandType { get; set; }
        public int[] Hints { get; set; }
    }
}

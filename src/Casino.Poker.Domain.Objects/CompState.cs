/*
 * Holds three decimal values and one integer, which XmlSerializer writes as attributes rather than
 * child elements, under the lower-case names given below.
 */
using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class CompState
    {
        [XmlAttribute("vtp")]
        public decimal Vtp { get; set; }

        [XmlAttribute("vtw")]
        public decimal Vtw { get; set; }

        /// <summary>
        /// Unlike the other three values, this one is an integer.
        /// </summary>
        [XmlAttribute("pslw")]
        public int Pslw { get; set; }

        [XmlAttribute("baseComp")]
        public decimal BaseComp { get; set; }
    }
}

/*
 * Action goes in an XML attribute; Payload carries a serialized message as text.
 */
using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class GameRequest
    {
        [XmlAttribute("action")]
        public string Action { get; set; }
        public string Payload { get; set; }
    }
}

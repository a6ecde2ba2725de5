/*
 * Holds an action name as an XML attribute, with a string payload serialized as an element.
 */
using System;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class GameResponse
    {
        [XmlAttribute("action")]
        public string Action { get; set; }
        public string Payload { get; set; }
    }
}

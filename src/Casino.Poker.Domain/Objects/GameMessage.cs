/*
 * Holds a game message as data classes for XmlSerializer: a customer, config, comp state and game
 * state, whose gamble draws are cards with integer suit and rank.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class GameMessage
    {
        public Casino.Domain.Entities.Customer Customer { get; set; }

        public GameConfig GameConfig { get; set; }

        public CompState CompState { get; set; }

        public GameState GameState { get; set; }
    }

    [Serializable]
    public class GameConfig
    {
        [XmlAttribute("lineStakes")]
        public string LineStakes { get; set; }
    }

    [Serializable]
    public class GameState
    {
        public PlayState PlayState { get; set; }

        public CompState CompState { get; set; }

        public List<Draw> GambleDraws { get; set; }
    }

    [Serializable]
    public class Draw
    {
        [XmlAttribute("suit")]
        public int Suit { get; set; }

        [XmlAttribute("rank")]
        public int Rank { get; set; }

        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to rebuild draws when reading
        /// XML.
        /// </summary>
        public Draw() { }
        /// <summary>
        /// Rank comes first here, unlike the property order, so new Draw(12, 3) sets Rank 12 and
        /// Suit 3.
        /// </summary>
        public Draw(int rank, int suit) { Rank = rank; Suit = suit; }
    }
}

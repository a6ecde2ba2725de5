/*
 * Gathers the cards of a given rank from a hand, then reports whether the gathered cards share a
 * suit and lists their reels. Matches build up over every FindRank call and are never cleared, so
 * several ranks can be collected into one set, and a new instance is needed to start again.
 */
using System.Collections.Generic;

namespace Casino.Poker.Domain.Objects
{
    public class MatchMaker
    {
        private Card[] _cards;
        private List<Card> _matchingCards;
        public MatchMaker(Card[] cards)
        {
            _cards = cards;

            _matchingCards = new List<Card>();
        }

        public List<Card> MatchingCards
        {
            get { return _matchingCards; }
        }

        public bool FindRank(int rank)
        {
            bool found = false;

            // Assumes at least five cards: only the first five are checked, and a shorter array
            // throws.
            for (int i = 0; i < 5; i++)
            {
                if (_cards[i].Rank == rank)
                {
                    _matchingCards.Add(_cards[i]);
                    found = true;
                }
            }

            return found;
        }

        public bool AreMatchingCardsTheSameSuit()
        {
            if (_matchingCards.Count > 0)
            {
                int suit = _matchingCards[0].Suit;
                for (int i = 1; i < _matchingCards.Count; i++)
                {
                    if (_matchingCards[i].Suit != suit)
                    {
                        return false;
                    }
                }
                return true;
            }

            // An empty match list counts as not the same suit.
            return false;
        }
        public int[] GetHints()
        {
            int[] hints = new int[_matchingCards.Count];

            for (int i = 0; i < _matchingCards.Count; i++)
            {
                // Each hint is the reel of a matched card, in the order the cards were matched.
                hints[i] = _matchingCards[i].Reel;
            }

            return hints;
        }
    }
}

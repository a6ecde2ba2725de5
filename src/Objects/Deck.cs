/*
 * Deals five-card hands from a 52-card deck and marks which cards are already out. It records each
 * card in a rank-by-suit grid and in the Draws list. Shuffle clears the grid and re-marks any
 * Draws already present, so it must run before any card is drawn. GetCardsToDeal deals a fixed
 * hand for some start codes and a random one otherwise. GetCardsToDraw keeps the held cards and
 * replaces the rest with new random draws.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Casino.Poker.Domain.Objects
{
    [Serializable]
    public class Deck
    {
        /// <summary>
        /// Grid indexed [rank, suit], where 1 means the card is already out. Ranks run 2 to 14 and
        /// suits 1 to 4, so index 0 is never set.
        /// </summary>
        private int[,] _deck;
        /// <summary>
        /// Static, so every Deck shares one cryptographic generator.
        /// </summary>
        private static readonly RandomNumberGenerator _rnd = RandomNumberGenerator.Create();

        public List<Draw> Draws { get; set; }

        /// <summary>
        /// Allocates a fresh grid, then marks each card already in Draws so it cannot be dealt
        /// again.
        /// </summary>
        public void Shuffle(Int64 playId)
		{
            _deck   = new int[16, 5];

            if (this.Draws == null)
            {
                this.Draws = new List<Draw>();
            }
			else
			{
				for (int i = 0; i < this.Draws.Count; i++)
				{
					_deck[this.Draws[i].Rank, this.Draws[i].Suit] = 1;
				}
			}
        }

        private int NextRandom(int minValue, int maxValue)
        {
            uint range = (uint)(maxValue - minValue);
            // Rejection sampling keeps results unbiased: for NextRandom(2, 15), range is 13,
            // uint.MaxValue % 13 is 8, limit is 4294967287 = 13 × 330382099, so each remainder is
            // equally likely and the result lies in 2..14.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buffer = new byte[4];
            uint value;

            do
            {
                _rnd.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return minValue + (int)(value % range);
        }

        public Draw DrawCard(int rank, int suit)
        {
            int     r;
            int     s;
            Draw    draw;

            // A rank or suit of 0 is re-drawn at random on each try. A fixed card that is already
            // out repeats the same check, so after 100 tries it reaches the throw.
            for (int i = 0; i < 100; i++)
            {
                r = rank;
                s = suit;
                if (r == 0)
                    r = NextRandom(2, 15);
                if (s == 0)
                    s = NextRandom(1, 5);

                if (_deck[r , s] == 0)
                {
                    _deck[r, s] = 1;
                    draw = new Draw(r, s);
                    this.Draws.Add(draw);
                    return draw;
                }
            }

            throw new System.ApplicationException("Can't get card from deck");
        }

        public Card[] GetCardsToDeal(int startCode)
        {
            List<Draw> drawList = new List<Draw>();

			// Codes 1, 2, 3, 4, 7, 9, 10 and 11 deal a fixed hand, and any other code deals five
			// random cards.
			switch (startCode)
			{
				case 1:
					drawList.Add(DrawCard(14, 2));
					drawList.Add(DrawCard(11, 2));
					drawList.Add(DrawCard(12, 2));
					drawList.Add(DrawCard(13, 2));
					drawList.Add(DrawCard(10, 2));
					break;
				case 2:
					drawList.Add(DrawCard(3, 3));
					drawList.Add(DrawCard(5, 3));
					drawList.Add(DrawCard(6, 3));
					drawList.Add(DrawCard(4, 3));
					drawList.Add(DrawCard(2, 3));
					break;
				case 3:
					drawList.Add(DrawCard(9, 2));
					drawList.Add(DrawCard(8, 1));
					drawList.Add(DrawCard(9, 3));
					drawList.Add(DrawCard(9, 1));
					drawList.Add(DrawCard(9, 4));
					break;
				case 4:
					drawList.Add(DrawCard(12, 2));
					drawList.Add(DrawCard(12, 1));
					drawList.Add(DrawCard(13, 1));
					drawList.Add(DrawCard(13, 3));
					drawList.Add(DrawCard(11, 2));
					break;
				case 7:
					drawList.Add(DrawCard(2, 1));
					drawList.Add(DrawCard(3, 2));
					drawList.Add(DrawCard(4, 3));
					drawList.Add(DrawCard(5, 4));
					drawList.Add(DrawCard(6, 1));
					break;
				case 9:
					drawList.Add(DrawCard(14, 4));
					drawList.Add(DrawCard(10, 4));
					drawList.Add(DrawCard(10, 3));
					drawList.Add(DrawCard(2, 1));
					drawList.Add(DrawCard(14, 3));
					break;
				case 10:
					drawList.Add(DrawCard(3, 3));
					drawList.Add(DrawCard(14, 1));
					drawList.Add(DrawCard(13, 2));
					drawList.Add(DrawCard(5, 2));
					drawList.Add(DrawCard(14, 4));
					break;
				case 11:
					drawList.Add(DrawCard(2, 1));
					drawList.Add(DrawCard(3, 3));
					drawList.Add(DrawCard(14, 1));
					drawList.Add(DrawCard(11, 1));
					drawList.Add(DrawCard(5, 1));
					break;
				default:
					for (int i = 0; i < 5; i++)
					{
						drawList.Add(DrawCard(0, 0));
					}
					break;
			}

			Card[] cards = new Card[5];
			for (int i = 0; i < drawList.Count; i++)
			{
				cards[i] = new Card(drawList[i].Rank, drawList[i].Suit);
				// Reel is the position 0 to 4 that ties a card to its slot in holds for
				// GetCardsToDraw.
				cards[i].Reel = i;
			}

			return cards;
        }

        public Card[] GetCardsToDraw(int startCode, Card[] cards, int[] holds)
        {
            Card[] reels = new Card[5];
            for (int i = 0; i < reels.Length; i++)
            {
                reels[i] = new Card();
                
                reels[i].Reel = i;

                // A nonzero hold keeps cards[i]. For example, holds {1,0,1,0,0} keeps reels 0 and
                // 2 and draws three new cards.
                if (holds[i] != 0)
                {
                    reels[i].Suit = cards[i].Suit;
                    reels[i].Rank = cards[i].Rank;
                }
                else
                {
                    Draw draw = DrawCard(0, 0);
                    reels[i].Rank = draw.Rank;
                    reels[i].Suit = draw.Suit;
                }
            }
            return reels;
        }
    }
}

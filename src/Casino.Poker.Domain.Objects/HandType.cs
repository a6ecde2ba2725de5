/*
 * Poker hand ranks from royal flush down to high pair, plus None and three one-card-short draws.
 */
namespace Casino.Poker.Domain.Objects
{
    public enum HandType
    {
        None,
        RoyalFlush,
        StraightFlush,
        FourOfAKind,
        FullHouse,
        Flush,
        Straight,
        ThreeOfAKind,
        TwoPair,
        HighPair,
        OneFromRoyalFlush,
        OneFromInsideStraight,
        OneFromFlush
    }
}

/*
 * Drives the poker game services through their play entry point, handing each a client request and
 * a server state by reference and then checking the server state. Service picks an implementation
 * by short name, Cards parses written hands, and DrawHand presets a server state as if a deal had
 * already happened, so any chosen hand can be evaluated by one DrawCards request. The tests chain
 * calls on a single server state: a SpinReels deal, then DrawCards, then GambleRed, GambleBlack or
 * Collect while a gamble is open. The theories run the same rules over each service name, each
 * with its own paytable, max win and gamble limit.
 */
namespace Casino.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Casino.Game.Dal;
    using Casino.Poker.Domain;
    using Casino.Poker.Domain.Objects;
    using Casino.Poker.Domain.Services;
    using Xunit;

    /// <summary>
    /// The game rules, played through each service's DoPlay(ref clientGameState, ref serverGameState).
    /// </summary>
    public class PokerGameServiceTests
    {
        /// <summary>
        /// Any name not matched below, such as "JoB", falls to the default JacksOrBetterService,
        /// which takes the store three times. The store may be left null, as every test here does.
        /// </summary>
        public static IPokerGameService Service(string name, CasinoGameDal store = null)
        {
            switch (name)
            {
                case "C": return new KioskCatCPokerGameService(store);
                case "B3": return new KioskCatB3PokerGameService(store);
                case "B4": return new KioskCatB4PokerGameService(store);
                case "VV": return new VVJorBService(store);
                default: return new JacksOrBetterService(store, store, store);
            }
        }

        /// <summary>A hand written as "TH JH QH KH AH": ranks 2-9, T, J, Q, K, A; suits H, C, D, S.</summary>
        private static Card[] Cards(string hand)
        {
            // The ranks string has two placeholder characters in front, so a rank's index equals
            // its face value: "QH" gives rank 12, suit 1, and A gives 14. Suits index into "
            // HCDS", so H=1, C=2, D=3, S=4. Reel records each card's position in the hand, from 0
            // to 4.
            return hand.Split(' ').Select((c, i) => new Card("..23456789TJQKA".IndexOf(c[0]), " HCDS".IndexOf(c[1])) { Reel = i }).ToArray();
        }

        /// <summary>
        /// Builds the client side of a play. The stake, start code and holds matter only for the
        /// actions that read them, and unset holds stay null.
        /// </summary>
        private static GameState Request(string action, decimal stake = 0, int startCode = -1, int[] holds = null)
        {
            var playState = new PlayState { Action = action, Stake = stake, StartCode = startCode };
            playState.BaseGame = new BaseGameModel { Hand = new Hand { Holds = holds } };
            return new GameState { PlayState = playState };
        }

        private static GameState NewServerState()
        {
            // A fresh server state with an empty gamble draw history, so a gamble can append its
            // draw to it.
            return new GameState { PlayState = new PlayState(), CompState = new CompState(), GambleDraws = new List<Draw>() };
        }

        private static GameState Play(IPokerGameService service, GameState server, GameState request)
        {
            // The call takes both states by ref and may replace them, so the server value is
            // returned from the local after the call.
            service.DoPlay(ref request, ref server);
            return server;
        }

        /// <summary>Deals the given hand at the stake and draws holding all five cards, so the hand is evaluated as dealt.</summary>
        private static GameState DrawHand(IPokerGameService service, string hand, decimal stake)
        {
            var server = NewServerState();
            var cards = Cards(hand);
            // Staged as though a SpinReels deal had just happened: only TotalStaked is set, and
            // the deck's draws repeat the hand, so whatever DrawCards reads from the deck matches
            // the cards.
            server.PlayState.Action = "SpinReels";
            server.PlayState.TotalStaked = stake;
            server.PlayState.BaseGame = new BaseGameModel { Deck = new Deck { Draws = cards.Select(c => new Draw(c.Rank, c.Suit)).ToList() }, Hand = new Hand { Cards = cards } };
            return Play(service, server, Request("DrawCards", holds: new[] { 1, 1, 1, 1, 1 }));
        }

        [Fact]
        public void DealStakesAndDealsFiveCardsButPaysNothing()
        {
            // Start code 1 fixes the dealt hand, which the next assert expects to be a royal flush
            // in clubs. The deal charges the stake but pays nothing until the draw.
            var server = Play(Service("C"), NewServerState(), Request("SpinReels", 1.0M, startCode: 1));

            Assert.Equal("AC, JC, QC, KC, TC", string.Join(", ", server.PlayState.BaseGame.Hand.Cards.Select(c => c.ToString())));
            Assert.Equal(HandType.RoyalFlush, server.PlayState.BaseGame.Hand.HandWin.HandType);
            Assert.Equal(1.0M, server.PlayState.Staked);
            Assert.Equal(1.0M, server.PlayState.TotalStaked);
            Assert.Equal(0.0M, server.PlayState.Won);
            Assert.Null(server.PlayState.GambleModel);
            Assert.False(server.PlayState.IsComplete);
        }

        [Fact]
        public void DrawKeepsTheHeldCardsAndReplacesTheOthers()
        {
            var service = Service("C");
            var server = Play(service, NewServerState(), Request("SpinReels", 1.0M, startCode: 3));
            // Start code 3 deals four nines with another card at position 1. The hinted holds keep
            // the nines, and position 1 must come back as some card other than 8H.
            var holds = CasinoGameDalTests.HintedHolds(server);

            server = Play(service, server, Request("DrawCards", holds: holds));

            var drawn = server.PlayState.BaseGame.Hand;
            Assert.Equal(new[] { 1, 0, 1, 1, 1 }, holds);
            Assert.Equal(new[] { "9C", "9D", "9H", "9S" }, new[] { 0, 2, 3, 4 }.Select(i => drawn.Cards[i].ToString()));
            Assert.NotEqual("8H", drawn.Cards[1].ToString());
            Assert.Equal(HandType.FourOfAKind, drawn.HandWin.HandType);
            Assert.Equal(0.0M, server.PlayState.Staked);
            // Four of a kind pays 25 times the stake here, so 25 at a stake of 1. The win sits in
            // the gamble model rather than being paid.
            Assert.Equal(25.0M, server.PlayState.Won);
            Assert.Equal(25.0M, server.PlayState.GambleModel.CurrentWin);
            Assert.Equal(0.0M, server.PlayState.Paid);
        }

        [Fact]
        public void GambleDrawsARedOrBlackCardAndDoublesOrLosesTheWin()
        {
            var service = Service("C");
            foreach (string action in new[] { "GambleRed", "GambleBlack" })
            {
                // A pair of jacks at stake 10 wins 10 at the draw, which opens a gamble. Hearts
                // (1) and diamonds (3) count as red.
                var server = Play(service, DrawHand(service, "JH JS 2C 5D 9H", 10.0M), Request(action));

                var gamble = server.PlayState.GambleModel;
                bool red = gamble.Draw.Suit == 1 || gamble.Draw.Suit == 3;
                Assert.Equal(action == "GambleRed", red == gamble.GambleWon);
                // A won gamble doubles 10 to 20, and a lost one leaves nothing and ends the play.
                Assert.Equal(gamble.GambleWon ? 20.0M : 0.0M, gamble.CurrentWin);
                Assert.Equal(!gamble.GambleWon, server.PlayState.IsComplete);
                Assert.Same(gamble.Draw, server.GambleDraws.Last());
            }
        }

        [Fact]
        public void CollectPaysTheWinAndEndsThePlay()
        {
            var service = Service("C");
            var server = Play(service, DrawHand(service, "JH JS 2C 5D 9H", 10.0M), Request("Collect"));

            Assert.True(server.PlayState.IsComplete);
            Assert.Equal(10.0M, server.PlayState.Paid);
            Assert.Equal(10.0M, server.PlayState.TotalPaid);
            // Collecting moves the open win of 10 into Paid, TotalPaid and the comp state's Vtw
            // alike.
            Assert.Equal(10.0M, server.CompState.Vtw);
        }

        // Royal flush, straight flush, four of a kind, full house, flush, straight, three of a kind,
        // two pair and jacks or better. The flush and the straight hold four cards to a royal flush.
        private static readonly string[] Hands =
        {
            "TH JH QH KH AH", "2S 3S 4S 5S 6S", "9C 9D 9H 9S 2C", "QH QS QD 7C 7D", "TH JH QH KH 2H",
            "9C TH JH QH KH", "8C 8D 8H 2S 5C", "4C 4D 7H 7S KC", "JH JS 2C 5D 9H",
        };

        [Theory]
        [InlineData("C", "10 5 2.5 1 0.6 0.4 0.2 0.15 0.1")]
        [InlineData("VV", "10 5 2.5 1 0.6 0.4 0.2 0.15 0.1")]
        [InlineData("B3", "25 5 2.5 1 0.6 0.4 0.2 0.15 0.1")]
        [InlineData("B4", "20 5 2.5 1 0.6 0.4 0.2 0.15 0.1")]
        [InlineData("JoB", "100 50 25 10 6 4 2 1.5 1")]
        public void EachHandPaysAtTheDrawByThePaytable(string name, string pays)
        {
            var service = Service(name);
            var expected = pays.Split(' ').Select(decimal.Parse).ToArray();
            // The hand at index i must evaluate to HandType i+1, so the order of Hands follows the
            // HandType values from royal flush down to jacks or better.
            for (int i = 0; i < Hands.Length; i++)
            {
                // At stake 0.1 the expected pays are the paytable multiples divided by ten:
                // category C pays 100 times the stake for a royal flush, and JoB pays 1000 times.
                var server = DrawHand(service, Hands[i], 0.1M);
                Assert.Equal((HandType)(i + 1), server.PlayState.BaseGame.Hand.HandWin.HandType);
                Assert.Equal(expected[i], server.PlayState.Won);
            }

            // A pair below jacks is not a winning hand.
            Assert.Equal(0.0M, DrawHand(service, "TH TS 2C 5D 9H", 0.1M).PlayState.Won);

            // The ace also plays low
            var aceLowFlush = DrawHand(service, "AH 2H 3H 4H 5H", 0.1M);
            // The same ace-to-five run that is not all one suit scores as a plain straight.
            var aceLow = DrawHand(service, "5C 4H 3H 2H AH", 0.1M);
            Assert.Equal(HandType.StraightFlush, aceLowFlush.PlayState.BaseGame.Hand.HandWin.HandType);
            Assert.Equal(expected[1], aceLowFlush.PlayState.Won);
            Assert.Equal(HandType.Straight, aceLow.PlayState.BaseGame.Hand.HandWin.HandType);
            Assert.Equal(expected[5], aceLow.PlayState.Won);
        }

        [Theory]
        [InlineData("C", 100)]
        [InlineData("VV", 100)]
        [InlineData("B3", 250)]
        [InlineData("B4", 200)]
        [InlineData("JoB", 100)]
        public void WinningsAreClippedAtTheMaxWinAndPaid(string name, decimal maxWin)
        {
            // At stake 2 the royal flush would pay 200 on C and VV, 500 on B3, 400 on B4 and 2000
            // on JoB, so each is cut to its max win. A win this large is paid at once with no
            // gamble.
            var server = DrawHand(Service(name), "TH JH QH KH AH", 2.0M);

            Assert.Equal(maxWin, server.PlayState.Won);
            Assert.Equal(maxWin, server.PlayState.Paid);
            Assert.True(server.PlayState.IsComplete);
            Assert.Null(server.PlayState.GambleModel);
        }

        [Fact]
        public async Task ACategoryCDealIsAnsweredOnceThePlayerIsFiftyUp()
        {
            var service = Service("C");
            // A royal flush at stake 1 pays 100 on C, and the comp state it leaves behind must
            // show a base comp of at least 50.
            var royal = DrawHand(service, "TH JH QH KH AH", 1.0M);
            var next = NewServerState();
            next.CompState = royal.CompState;

            // The next deal carries that comp state over. It runs on a worker task and must finish
            // within ten seconds, as the race against Task.Delay checks.
            var deal = Task.Run(() => Play(service, next, Request("SpinReels", 1.0M)));

            Assert.True(royal.CompState.BaseComp >= 50.0M);
            Assert.Same(deal, await Task.WhenAny(deal, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal(5, (await deal).PlayState.BaseGame.Hand.Cards.Length);
        }

        [Theory]
        [InlineData("C", 50, 1)]
        [InlineData("VV", 50, 1)]
        [InlineData("B3", 125, 1)]
        [InlineData("B4", 100, 1)]
        [InlineData("JoB", 50, 10)]
        public void GambleIsOfferedForAWinUpToTheLimitAndEndsOnALossOrAtTheLimit(string name, decimal limit, decimal pairPays)
        {
            var service = Service(name);
            // The stake is set so that a pair of jacks wins exactly the limit. On JoB a pair pays
            // 10 times the stake, so a stake of 5 wins 50; the other services pay the stake once.
            var atLimit = DrawHand(service, "JH JS 2C 5D 9H", limit / pairPays);
            // One unit over the limit is paid straight away with no gamble. A pair of tens wins
            // nothing, so neither a gamble nor a payment follows.
            var overLimit = DrawHand(service, "JH JS 2C 5D 9H", (limit + 1) / pairPays);
            var noWin = DrawHand(service, "TH TS 2C 5D 9H", limit / pairPays);

            Assert.Equal(limit, atLimit.PlayState.GambleModel.InitialWin);
            Assert.False(atLimit.PlayState.IsComplete);
            Assert.Equal(0.0M, atLimit.PlayState.Paid);
            Assert.Null(overLimit.PlayState.GambleModel);
            Assert.Equal(limit + 1, overLimit.PlayState.Paid);
            Assert.Null(noWin.PlayState.GambleModel);
            Assert.Equal(0.0M, noWin.PlayState.Paid);

            // Gambling a quarter of the limit: two wins reach it, a loss ends the gamble with nothing
            bool lost = false;
            bool capped = false;
            // The loop stops once both outcomes have been seen, or after 200 rounds. The colour
            // called alternates with the round.
            for (int i = 0; i < 200 && !(lost && capped); i++)
            {
                // A win of a quarter of the limit doubles twice to reach it, for example 12.5 to
                // 25 to 50 on C. The gamble then ends and pays the limit, while a loss pays
                // nothing.
                var server = DrawHand(service, "JH JS 2C 5D 9H", limit / 4 / pairPays);
                int gambles = 0;
                while (!server.PlayState.IsComplete)
                {
                    server = Play(service, server, Request(i % 2 == 0 ? "GambleRed" : "GambleBlack"));
                    gambles++;
                }

                var gamble = server.PlayState.GambleModel;
                Assert.True(gamble.IsComplete);
                Assert.Equal(gamble.GambleWon ? limit : 0.0M, server.PlayState.Paid);
                // A gamble that ends won must have taken exactly two doublings. A lost one may end
                // after either call.
                Assert.Equal(gamble.GambleWon ? 2 : gambles, gambles);
                capped |= gamble.GambleWon;
                lost |= !gamble.GambleWon;
            }

            Assert.True(lost && capped);
        }

        [Theory]
        [InlineData("C")]
        [InlineData("VV")]
        [InlineData("B3")]
        [InlineData("B4")]
        [InlineData("JoB")]
        public void ActionsOutOfTurnAndDealsWithoutAStakeAreRefused(string name)
        {
            var service = Service(name);
            // A pair of tens completes the play at the draw, so a further deal on that state is
            // refused.
            var complete = DrawHand(service, "TH TS 2C 5D 9H", 1.0M);
            var noGamble = NewServerState();
            var gambleOver = DrawHand(service, "JH JS 2C 5D 9H", 1.0M);
            // Marking the gamble complete makes both Collect and another gamble call fail, though
            // the win itself is still held in the model.
            gambleOver.PlayState.GambleModel.IsComplete = true;

            Assert.Equal("Play is complete", Assert.Throws<ApplicationException>(() => Play(service, complete, Request("SpinReels", 1.0M))).Message);
            Assert.Equal("No gamble model found", Assert.Throws<ApplicationException>(() => Play(service, noGamble, Request("Collect"))).Message);
            Assert.Equal("No gamble model found", Assert.Throws<ApplicationException>(() => Play(service, noGamble, Request("GambleRed"))).Message);
            Assert.Equal("Gamble is already complete", Assert.Throws<ApplicationException>(() => Play(service, gambleOver, Request("Collect"))).Message);
            Assert.Equal("Gamble is already complete", Assert.Throws<ApplicationException>(() => Play(service, gambleOver, Request("GambleBlack"))).Message);
            // The refusal message carries the stake as given, so -1 and the default of 0 each show
            // up in their own message.
            Assert.Equal("Invalid Stake -1", Assert.Throws<ApplicationException>(() => Play(service, NewServerState(), Request("SpinReels", -1M))).Message);
            Assert.Equal("Invalid Stake 0", Assert.Throws<ApplicationException>(() => Play(service, NewServerState(), Request("SpinReels"))).Message);
        }
    }
}

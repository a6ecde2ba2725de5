namespace Casino.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;
    using Casino.Game.Dal;
    using Casino.Poker.Domain;
    using Casino.Poker.Domain.Objects;
    using Casino.Poker.Domain.Services;
    using Xunit;

    /// <summary>
    /// Whole plays through a service's ProcessRequest, sent as its callers send it, with the store the service is given.
    /// </summary>
    public class CasinoGameDalTests : IDisposable
    {
        private const string App = "JackpotPoker.C";

        private readonly string _fileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

        public void Dispose()
        {
            File.Delete(_fileName);
        }

        private CasinoGameDal Store(decimal balance)
        {
            var store = new CasinoGameDal(_fileName);
            store.UpdateCustomer(new Customer { CustNo = "anon", Balance = balance });
            return store;
        }

        /// <summary>A GameRequest whose Payload is a GameMessage, both as XML, as the callers send it.</summary>
        public static string Request(string action, GameState gameState = null, string custNo = "anon")
        {
            var message = new GameMessage { Customer = new Customer { CustNo = custNo }, GameState = gameState };
            return XmlHelper.SerializeObject(new GameRequest { Action = action, Payload = XmlHelper.SerializeObject(message) });
        }

        public static GameMessage Answer(string action, string response)
        {
            var gameResponse = XmlHelper.DeserializeObject<GameResponse>(response);
            Assert.Equal(action, gameResponse.Action);
            return XmlHelper.DeserializeObject<GameMessage>(gameResponse.Payload);
        }

        private static GameMessage Send(IPokerGameService service, string action, GameState gameState = null, string custNo = "anon", string app = App)
        {
            return Answer(action, service.ProcessRequest(app, Request(action, gameState, custNo)));
        }

        public static GameState Client(long playId, string action, decimal stake = 0, int startCode = -1, int[] holds = null)
        {
            var playState = new PlayState { PlayId = playId, Action = action, Stake = stake, StartCode = startCode };
            playState.BaseGame = new BaseGameModel { Hand = new Hand { Holds = holds } };
            return new GameState { PlayState = playState };
        }

        /// <summary>Holds the cards that the deal's HandWin hints.</summary>
        public static int[] HintedHolds(GameState dealt)
        {
            var holds = new int[5];
            foreach (int reel in dealt.PlayState.BaseGame.Hand.HandWin?.Hints ?? new int[0])
            {
                holds[reel] = 1;
            }
            return holds;
        }

        [Fact]
        public void IniAnswersANewPlayerWithANewGame()
        {
            var message = Send(new KioskCatCPokerGameService(new CasinoGameDal(_fileName)), "ini");

            Assert.Equal("anon", message.Customer.CustNo);
            Assert.Equal(0.0M, message.Customer.Balance);
            Assert.Equal("0.025|0.050", message.GameConfig.LineStakes);
            Assert.Equal(0, message.GameState.PlayState.PlayId);
        }

        [Fact]
        public void AWholePlayMovesTheBalanceByStakeAndPayout()
        {
            var store = Store(10.0M);
            var service = new KioskCatCPokerGameService(store);

            var dealt = Send(service, "play", Client(0, "SpinReels", 1.0M, startCode: 3));
            long playId = dealt.GameState.PlayState.PlayId;
            var drawn = Send(service, "play", Client(playId, "DrawCards", holds: HintedHolds(dealt.GameState)));
            var collected = Send(service, "play", Client(playId, "Collect"));

            Assert.Equal(9.0M, dealt.Customer.Balance);
            Assert.Equal(9.0M, drawn.Customer.Balance);
            Assert.Equal(25.0M, drawn.GameState.PlayState.GambleModel.CurrentWin);
            Assert.Equal(34.0M, collected.Customer.Balance);
            Assert.Equal(1.0M, collected.Customer.TotalSpent);
            Assert.Equal(25.0M, collected.Customer.TotalWon);
            Assert.True(collected.GameState.PlayState.IsComplete);
            Assert.True(store.GetLastPlay("anon", App).IsComplete);
            Assert.Equal(34.0M, new CasinoGameDal(_fileName).GetCustomer("anon").Balance);
        }

        [Fact]
        public void APlayInProgressIsHandedBackByIniAfterARestartAndFinished()
        {
            var dealt = Send(new KioskCatCPokerGameService(Store(10.0M)), "play", Client(0, "SpinReels", 1.0M, startCode: 3));
            var drawn = Send(new KioskCatCPokerGameService(new CasinoGameDal(_fileName)), "play", Client(dealt.GameState.PlayState.PlayId, "DrawCards", holds: HintedHolds(dealt.GameState)));

            var service = new KioskCatCPokerGameService(new CasinoGameDal(_fileName));
            var ini = Send(service, "ini");
            var gambled = Send(service, "play", Client(ini.GameState.PlayState.PlayId, "GambleRed"));

            Assert.Equal(dealt.GameState.PlayState.PlayId, ini.GameState.PlayState.PlayId);
            Assert.Equal(drawn.GameState.PlayState.BaseGame.Hand.Cards.Select(c => c.ToString()), ini.GameState.PlayState.BaseGame.Hand.Cards.Select(c => c.ToString()));
            Assert.Equal(6, ini.GameState.PlayState.BaseGame.Deck.Draws.Count);
            Assert.Equal(25.0M, ini.GameState.PlayState.GambleModel.CurrentWin);
            Assert.True(gambled.GameState.PlayState.IsComplete);
            Assert.Equal(gambled.GameState.PlayState.GambleModel.GambleWon ? 59.0M : 9.0M, gambled.Customer.Balance);
        }

        [Fact]
        public void RequestsOutOfTurnAreRefused()
        {
            var store = Store(0.0M);
            var service = new KioskCatCPokerGameService(store);
            Func<Action, string> error = send => Assert.ThrowsAny<Exception>(send).Message;

            Assert.Equal("Unknown customer", error(() => Send(service, "ini", custNo: "nobody")));
            Assert.Equal("Unknown customer", error(() => Send(service, "play", Client(0, "SpinReels", 1.0M), "nobody")));
            Assert.Equal("Unknown action", error(() => Send(service, "spin")));
            Assert.Equal("Invalid Action DrawCards", error(() => Send(service, "play", Client(0, "DrawCards"))));
            Assert.Equal("Not enough funds", error(() => Send(service, "play", Client(0, "SpinReels", 1.0M))));
            Assert.Equal("Invalid Stake -1", error(() => Send(service, "play", Client(0, "SpinReels", -1M))));
            Assert.Equal(0, Send(service, "ini").GameState.PlayState.PlayId);

            store.UpdateCustomer(new Customer { CustNo = "anon", Balance = 1.0M });
            var dealt = Send(service, "play", Client(0, "SpinReels", 1.0M, startCode: 7));
            long playId = dealt.GameState.PlayState.PlayId;
            Assert.Equal(0.0M, dealt.Customer.Balance);
            Assert.Equal(string.Format("Play {0} is not the last play", playId - 1), error(() => Send(service, "play", Client(playId - 1, "DrawCards"))));

            Send(service, "play", Client(playId, "DrawCards", holds: new[] { 1, 1, 1, 1, 1 }));
            Assert.Equal(4.0M, Send(service, "play", Client(playId, "Collect")).Customer.Balance);
            Assert.Equal(string.Format("Play {0} is already over", playId), error(() => Send(service, "play", Client(playId, "Collect"))));
        }

        [Fact]
        public void JacksOrBetterServicePlaysThroughTheSameStore()
        {
            var store = Store(10.0M);
            var service = new JacksOrBetterService(store, store, store);

            var dealt = Send(service, "play", Client(0, "SpinReels", 0.1M, startCode: 3));
            long playId = dealt.GameState.PlayState.PlayId;
            Send(service, "play", Client(playId, "DrawCards", holds: HintedHolds(dealt.GameState)));
            var collected = Send(service, "play", Client(playId, "Collect"));

            Assert.Equal(9.9M + 25.0M, collected.Customer.Balance);
            Assert.Equal(3, XmlHelper.DeserializeObject<CasinoGameDal.Store>(File.ReadAllText(_fileName)).Pacts.Count(p => p.PlayId == playId));
            Assert.Equal(playId, new CasinoGameDal(_fileName).GetLastPlay("anon", App).PlayId);
        }

        [Fact]
        public void DeleteOldPlaysKeepsTheNewestPlaysWithTheirPacts()
        {
            var store = Store(10.0M);
            var service = new JacksOrBetterService(store, store, store);
            for (int i = 0; i < 3; i++)
            {
                Send(service, "play", Client(0, "SpinReels", 1.0M));
            }
            Send(service, "play", Client(0, "SpinReels", 1.0M), app: "OtherApp");

            store.DeleteOldPlays("anon", App, 2);

            var kept = XmlHelper.DeserializeObject<CasinoGameDal.Store>(File.ReadAllText(_fileName));
            Assert.Equal(new long[] { 2, 3, 4 }, kept.Plays.Select(p => p.PlayId).OrderBy(id => id));
            Assert.Equal(new long[] { 2, 3, 4 }, kept.Pacts.Select(p => p.PlayId).OrderBy(id => id));
        }
    }
}

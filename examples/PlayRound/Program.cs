// Example: one round of Jacks or Better through VVJorBService or JacksOrBetterService, played as their
// caller, a casino's server, plays it: it hands the service a store and sends it ProcessRequest.
namespace PlayRound
{
    using System;
    using System.Linq;
    using Casino.Domain.Entities;
    using Casino.Domain.Helpers;
    using Casino.Game.Dal;
    using Casino.Poker.Domain;
    using Casino.Poker.Domain.Objects;
    using Casino.Poker.Domain.Services;

    public static class Program
    {
        /// <summary>
        /// Sent as the app id with each request, so all three calls address the same app.
        /// </summary>
        private const string AppPid = "PlayRound";

        public static int Main(string[] args)
        {
            // Exactly one argument, VV or JoB, picks the service; anything else prints the usage
            // and exits with 1.
            if (args.Length != 1 || (args[0] != "VV" && args[0] != "JoB"))
            {
                Console.WriteLine("usage: mono PlayRound.exe VV|JoB");
                return 1;
            }

            // The caller's store, and a balance for its player
            var store = new CasinoGameDal();
            // GetCustomer returns a copy, so the balance set next reaches the store and its file
            // only through UpdateCustomer.
            Customer anon = store.GetCustomer("anon");
            anon.Balance = 10.0M;
            store.UpdateCustomer(anon);

            IPokerGameService service;
            if (args[0] == "VV")
            {
                service = new VVJorBService(store);
            }
            else
            {
                service = new JacksOrBetterService(store, store, store);
            }

            // With no PlayState the message carries only the customer number; the reply carries
            // the balance and the game config.
            GameMessage ini = Send(service, "ini", null);
            Console.WriteLine("Balance {0}, line stakes {1}", ini.Customer.Balance, ini.GameConfig.LineStakes);

            GameMessage dealt = Send(service, "play", new PlayState() { Action = "SpinReels", Stake = 1.0M, StartCode = -1 });
            Hand hand = dealt.GameState.PlayState.BaseGame.Hand;
            Console.WriteLine("Dealt {0} ({1}); balance {2}", Cards(hand), hand.HandWin?.HandType ?? HandType.None, dealt.Customer.Balance);

            // Hold the cards that the deal hints
            var holds = new int[5];
            // Each hint is used as a card position from 0 to 4: hints {0, 3} give holds 1 0 0 1 0.
            // A missing HandWin leaves all zeros, so no card is held.
            foreach (int reel in hand.HandWin?.Hints ?? new int[0])
            {
                holds[reel] = 1;
            }
            // The PlayId from the deal's reply names the play to draw in; Holds marks each kept
            // card with 1.
            var draw = new PlayState() { PlayId = dealt.GameState.PlayState.PlayId, Action = "DrawCards" };
            draw.BaseGame = new BaseGameModel() { Hand = new Hand() { Holds = holds } };
            GameMessage drawn = Send(service, "play", draw);
            hand = drawn.GameState.PlayState.BaseGame.Hand;
            Console.WriteLine("Held {0}; drew {1} ({2}), win {3}", string.Join(" ", holds), Cards(hand), hand.HandWin?.HandType ?? HandType.None, drawn.GameState.PlayState.TotalWon);

            GameMessage last = drawn;
            GambleModel gamble = drawn.GameState.PlayState.GambleModel;
            // Collect is sent only for an offered gamble that is not complete; otherwise the
            // draw's reply is the last one.
            if (gamble != null && !gamble.IsComplete)
            {
                last = Send(service, "play", new PlayState() { PlayId = draw.PlayId, Action = "Collect" });
                Console.WriteLine("Gamble offered for {0}: collected", gamble.CurrentWin);
            }

            Console.WriteLine("Paid {0}; balance {1}", last.GameState.PlayState.TotalPaid, last.Customer.Balance);
            return 0;
        }

        private static GameMessage Send(IPokerGameService service, string action, PlayState playState)
        {
            // Every request names customer anon; GameState stays null when no PlayState is given.
            var message = new GameMessage() { Customer = new Customer() { CustNo = "anon" } };
            if (playState != null)
            {
                message.GameState = new GameState() { PlayState = playState };
            }

            // The message is serialized to XML and carried as text inside the serialized request.
            // The response's Payload is unpacked the same way.
            var request = new GameRequest() { Action = action, Payload = XmlHelper.SerializeObject(message) };
            var response = XmlHelper.DeserializeObject<GameResponse>(service.ProcessRequest(AppPid, XmlHelper.SerializeObject(request)));
            return XmlHelper.DeserializeObject<GameMessage>(response.Payload);
        }

        private static string Cards(Hand hand)
        {
            return string.Join(" ", hand.Cards.Select(c => c.ToString()));
        }
    }
}

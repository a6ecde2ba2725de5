/*
 * Runs a server-side video poker round with a double-or-nothing gamble, taking XML requests and
 * returning XML responses. ProcessRequest decodes the request and routes "ini" to ProcessIni,
 * which returns the customer's stored game state, and "play" to ProcessPlay, which validates the
 * play record, runs DoPlay and then writes the pact, play, balance and play end through the game
 * DAL. DoPlay picks a handler by client action: DoStart deals, DoDraw replaces cards, and DoGamble
 * and DoCollect run the gamble. It then applies the win cap, settles the totals and updates the
 * comp state. Hand scoring sorts the five cards by rank and by suit and tests pay patterns from
 * strongest to weakest. A play spans several requests, so each step reloads the previous state
 * from the last play's stored XML rather than keeping it in the instance.
 */
namespace Casino.Poker.Domain.Services
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using Casino.Domain.Entities;
    using Casino.Domain.Objects;
    using Casino.Domain.Helpers;
    using Casino.Game.Dal;
    using Casino.Poker.Domain.Objects;


    /// <summary>
    /// Each call to ProcessRequest overwrites the per-request fields _appPid, _gameRequest and
    /// _customer, so one instance holds the state of whichever request ran last.
    /// </summary>
    public class KioskCatCPokerGameService : IPokerGameService
    {
        #region Fields

        /// <summary>
        /// Every persistent read and write in ProcessIni and ProcessPlay goes through this DAL:
        /// customers, last play, new play, pacts, play updates, balance and play end.
        /// </summary>
        private ICasinoGameDal _casinoGameDal;

        /// <summary>
        /// Supplies Rtp, which DoPlay uses to charge BaseComp a percentage of each stake.
        /// </summary>
        private ICasinoGameConfiguration _casinoGameConfiguration;

        /// <summary>
        /// App id of the current request; it is passed with the customer number to GetLastPlay and
        /// stored as AppNo on new plays and their pacts.
        /// </summary>
        private string _appPid;

        private GameRequest _gameRequest;

        /// <summary>
        /// Loaded fresh from the DAL by ProcessIni and ProcessPlay; its Balance is checked against
        /// the step's stake, and it is echoed back in the response message.
        /// </summary>
        private Customer _customer;
        #endregion

        #region Properties

        /// <summary>
        /// Cryptographic source behind NextRandom, which decides gamble outcomes and the shown
        /// gamble card; dealing and drawing use Deck.Shuffle instead.
        /// </summary>
        private readonly RandomNumberGenerator _rnd = RandomNumberGenerator.Create();

        /// <summary>
        /// When true, which is the constructor default, DoPlay caps a play's total win at MAX_WIN
        /// and MaxWinReached can end the play early.
        /// </summary>
        public bool ClipWinnings { get; set; }

        #endregion

        /// <summary>
        /// Logs the configured Rtp to the console on creation and turns win clipping on.
        /// </summary>
        public KioskCatCPokerGameService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
        {
            _casinoGameDal = casinoGameDal;
            _casinoGameConfiguration = casinoGameConfiguration;
            System.Console.WriteLine("KioskCatCPokerGameService: Rtp {0}", _casinoGameConfiguration.Rtp);
            this.ClipWinnings = true;
        }

        /// <summary>
        /// Supplies a configuration with Rtp 80, so BaseComp is charged 80% of each stake.
        /// </summary>
        public KioskCatCPokerGameService(ICasinoGameDal casinoGameDal)
            : this(casinoGameDal, new CasinoGameConfiguration()
            {
                Rtp = 80.0M
            })
        {
        }

        /// <summary>
        /// Stores the app id for the DAL lookups made later in the request, decodes the GameRequest
        /// envelope, and re-encodes the resulting GameResponse as XML; errors from decoding or from
        /// the action propagate to the caller as exceptions.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            _appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);
            var res = this.ProcessAction(_gameRequest.Action, _gameRequest.Payload);
            return XmlHelper.SerializeObject(res);
        }

        /// <summary>
        /// Only "ini" and "play" are accepted, matched case-sensitively; any other action throws.
        /// </summary>
        private GameResponse ProcessAction(string action, string payload)
        {
            switch (action)
            {
                case "ini":
                    return this.ProcessIni(payload);
                case "play":
                    return this.ProcessPlay(payload);
                default:
                    throw new Exception("Unknown action");
            }
        }

        /// <summary>
        /// Gives the client what it needs to resume or start: the stored GameState of the last play
        /// for this customer and app, or else a blank state with an empty base game. Nothing is
        /// written.
        /// </summary>
        private GameResponse ProcessIni(string payload)
        {
            var gameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);

            // Get Customer
            _customer = _casinoGameDal.GetCustomer(gameMessage.Customer.CustNo);
            // An unknown customer number stops the request before any further DAL call.
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            var newGameMessage = new GameMessage();
            newGameMessage.GameConfig = new GameConfig();
            // Stake options are sent as one pipe-separated string, fixed in code here.
            newGameMessage.GameConfig.LineStakes = "0.025|0.050";

            newGameMessage.Customer = _customer;

            // Get Last Play
            var lastPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);

            GameState lastGameState = null;
            if (lastPlay == null)
            {
                // A customer with no previous play gets a state without a CompState; ProcessPlay
                // creates one when it starts that customer's first play.
                newGameMessage.GameState = new GameState();
                newGameMessage.GameState.PlayState = new PlayState();
                newGameMessage.GameState.PlayState.BaseGame = new BaseGameModel();
            }
            else
            {
                // A last play with no saved state cannot be resumed, so the request fails instead
                // of sending an empty state.
                if (lastPlay.GameState == null)
                {
                    throw new Exception("GameState Not Found");
                }
                lastGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                newGameMessage.GameState = lastGameState;
            }

            var response = new GameResponse();
            response.Action = "ini";
            response.Payload = XmlHelper.SerializeObject(newGameMessage);
            return response;
        }

        /// <summary>
        /// Advances a play by one step. A PlayId of 0 in the client state starts a new play, which
        /// is allowed only through SpinReels. A non-zero id continues the stored last play, which
        /// must match by id and customer and must not be complete. After DoPlay, the stake is
        /// checked against the balance, a pact is written, and then the play and balance are
        /// updated. If the message has no GameState, nothing is played and the response carries a
        /// null state.
        /// </summary>
        private GameResponse ProcessPlay(string payload)
        {
            GameMessage responseGameMessage = null;
            var gameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);

            // Get Customer
            _customer = _casinoGameDal.GetCustomer(gameMessage.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameState serverGameState = null;
            // The client state supplies the requested action and its inputs, such as stake, start
            // code, play id and holds; every result is computed into serverGameState.
            GameState clientGameState = gameMessage.GameState;

            Play play;
            if (clientGameState != null)
            {
                if (clientGameState.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // Get Last Play
                play = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
                if (play != null)
                {
                    // The stored state is loaded even when a new play starts, so that CompState
                    // and GambleDraws carry over from the previous play.
                    serverGameState = XmlHelper.DeserializeObject<GameState>(play.GameState);
                }

                if (clientGameState.PlayState.PlayId != 0) // Continue play
                {
                    // The checks below reject a missing play, a stale play id, a play owned by
                    // another customer and a play that has already ended; each check runs before
                    // any state changes.
                    if (play == null)
                    {
                        throw new ApplicationException(string.Format("Play {0} not found", clientGameState.PlayState.PlayId));
                    }

                    // Validate play
                    if (play.PlayId != clientGameState.PlayState.PlayId)
                    {
                        throw new ApplicationException(string.Format("Play {0} is not the last play", clientGameState.PlayState.PlayId));
                    }
                    if (play.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException("Mismatching CustNo");
                    }
                    if (play.IsComplete)
                    {
                        throw new ApplicationException(string.Format("Play {0} is already over", clientGameState.PlayState.PlayId));
                    }

                    // For a continued step, the stake fields come from the client and Staked is
                    // preset to the stake. DoDraw, DoGamble and DoCollect reset Staked to 0, so
                    // only a SpinReels step charges it.
                    serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
                    serverGameState.PlayState.StakePerLine = clientGameState.PlayState.StakePerLine;
                    serverGameState.PlayState.Paylines = clientGameState.PlayState.Paylines;
                    serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;

                    // Do the Play
                    this.DoPlay(ref clientGameState, ref serverGameState);
                }
                else // Start new Play
                {
                    // Create new Play
                    play = new Play();
                    play.CustNo = _customer.CustNo;
                    play.AppNo = _appPid;
                    play.WhenStartedUtc = System.DateTime.UtcNow;
                    play.IsComplete = false;
                    play.State = "Start";

                    // NewPlay runs before the action is validated. play.PlayId is then read from
                    // this same object for the server state and for the pact.
                    _casinoGameDal.NewPlay(_customer, play);

                    if (clientGameState.PlayState.Action == "SpinReels")
                    {
                        // On a first play for this customer and app, a new CompState is created so
                        // that comp tracking applies from the start.
                        if (serverGameState == null)
                        {
                            serverGameState = new GameState();
                            serverGameState.CompState = new CompState();
                        }
                        // Each new play gets a fresh PlayState. Totals, the gamble model and the
                        // completion flag from the previous play are dropped, while CompState and
                        // GambleDraws are kept.
                        serverGameState.PlayState = new PlayState();
                        serverGameState.PlayState.StartCode = clientGameState.PlayState.StartCode;
                        serverGameState.PlayState.PlayId = play.PlayId;
                        // Seeds the gamble history with two cards when it is missing or empty;
                        // DoGamble appends to this list and keeps only the newest 13.
                        if (serverGameState.GambleDraws == null || serverGameState.GambleDraws.Count == 0)
                        {
                            serverGameState.GambleDraws = new List<Draw>();
                            serverGameState.GambleDraws.Add(new Draw(2, 1));
                            serverGameState.GambleDraws.Add(new Draw(3, 1));
                        }

                        // Do the Play
                        DoPlay(ref clientGameState, ref serverGameState);
                    }
                    else
                    {
                        throw new ApplicationException(string.Format("Invalid Action {0}", clientGameState.PlayState.Action));
                    }
                }

                // Checked after DoPlay, so it tests the stake this step actually charges, which is
                // 0 for draw, gamble and collect. It runs before the pact, play and balance
                // writes, so a refused step changes none of them.
                if (_customer.Balance < serverGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                // Play End
                if (serverGameState.PlayState.IsComplete)
                {
                    play.State = "Complete";
                    play.IsComplete = true;
                }

                // new Pact
                var pact = new Pact();
                // A pact is written for every step of a play and records the step's stake, its
                // win, and the full server state as XML.
                pact.PlayId = play.PlayId;
                pact.CustNo = play.CustNo;
                pact.AppNo = play.AppNo;
                pact.Vtp = serverGameState.PlayState.Staked;
                pact.Vtw = serverGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject(serverGameState);

                _casinoGameDal.InsertPact(pact);
                // PactId is read only after InsertPact. The same XML becomes the play's GameState,
                // which the next GetLastPlay call deserializes.
                play.PactId = pact.PactId;
                play.GameState = pact.Data;

                // Update database
                _casinoGameDal.UpdatePlay(play);
                // The balance moves by this step's Staked and Paid. Paid is non-zero only on the
                // step that settles the play.
                _casinoGameDal.UpdateBalance(_customer, play, serverGameState.PlayState.Staked, serverGameState.PlayState.Paid);

                // EndPlay runs after UpdatePlay, so the final state is already stored when the
                // play is ended.
                if (play.IsComplete)
                {
                    _casinoGameDal.EndPlay(play);
                }
            }

            responseGameMessage = new GameMessage();
            responseGameMessage.Customer = _customer;
            responseGameMessage.GameState = serverGameState;

            var response = new GameResponse();
            response.Action = "play";
            response.Payload = XmlHelper.SerializeObject(responseGameMessage);
            return response;
        }

        /// <summary>
        /// Cap on one play's total win, in the same units as stakes and wins; it is used by the
        /// clipping in DoPlay and by MaxWinReached.
        /// </summary>
        private static readonly decimal MAX_WIN = 100.0M;
        /// <summary>
        /// Returns true when clipping is on and the accumulated win has reached the cap; for
        /// example, TotalWon 100 ends the play and 99.99 does not.
        /// </summary>
        private bool MaxWinReached(decimal totalWin)
        {
            if (!this.ClipWinnings)
            {
                return false;
            }
            return totalWin >= MAX_WIN;
        }

        /// <summary>
        /// Returns a uniform integer in [minValue, maxValue), or minValue when the range is empty.
        /// It draws 32-bit values and redraws any at or above the largest multiple of the range, so
        /// the modulo carries no bias. For NextRandom(0, 100): 2^32 mod 100 is 96, so the limit is
        /// 4294967200, and only draws from 4294967200 to 4294967295 are repeated.
        /// </summary>
        private int NextRandom(int minValue, int maxValue)
        {
            if (maxValue <= minValue)
            {
                return minValue;
            }
            // The subtraction is done in long, so even a range from int.MinValue to int.MaxValue
            // is computed without overflow.
            ulong range = (ulong)((long)maxValue - minValue);
            ulong limit = (1UL << 32) - ((1UL << 32) % range);
            var bytes = new byte[4];
            ulong value;
            do
            {
                _rnd.GetBytes(bytes);
                value = BitConverter.ToUInt32(bytes, 0);
            }
            while (value >= limit);
            return (int)(minValue + (long)(value % range));
        }

        /// <summary>
        /// Runs one step of the play on serverGameState and then settles it. Won and Paid are
        /// per-step values and are reset first, while TotalWon, TotalStaked and TotalPaid
        /// accumulate across the steps of one play. An action outside the five known names runs no
        /// handler but still goes through settlement. Throws if the play is already complete.
        /// </summary>
        public void DoPlay(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.IsComplete)
            {
                throw new ApplicationException("Play is complete");
            }

            serverGameState.PlayState.Won = 0;
            serverGameState.PlayState.Paid = 0;

            // Action names are compared case-sensitively. GambleRed and GambleBlack share
            // DoGamble, which reads the action again to choose the card's suit.
            if (clientGameState.PlayState.Action == "SpinReels")
            {
                this.DoStart(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "DrawCards")
            {
                this.DoDraw(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "GambleRed")
            {
                this.DoGamble(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "GambleBlack")
            {
                this.DoGamble(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "Collect")
            {
                this.DoCollect(ref clientGameState, ref serverGameState);
            }

            // Clip the winner if total win exceeds the max win
            if (this.ClipWinnings && serverGameState.PlayState.TotalWon + serverGameState.PlayState.Won > MAX_WIN)
            {
                // Worked example: TotalWon 80 plus a step win of 40 gives 120, which is over 100,
                // so Won becomes 20 and TotalWon ends at exactly 100.
                decimal availableWin = MAX_WIN - serverGameState.PlayState.TotalWon;
                serverGameState.PlayState.Won = availableWin;
            }

            // Add to the play totals
            serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;
            serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;

            // Determine wether to collect or gamble
            bool collect = false;
            // The order matters. An open gamble alone decides completion; otherwise the cap can
            // end the play, and after a draw the play either offers a gamble or settles. After
            // SpinReels none of these match unless the cap is hit, so the play stays open for the
            // draw.
            if (serverGameState.PlayState.GambleModel != null)
            {
                if (serverGameState.PlayState.GambleModel.IsComplete)
                {
                    collect = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }
            else if (this.MaxWinReached(serverGameState.PlayState.TotalWon))
            {
                collect = true;
                serverGameState.PlayState.IsComplete = true;
            }
            else if (serverGameState.PlayState.Action == "DrawCards")
            {
                bool doGamble = true;
                // A gamble is offered only for a total win above 0 and at most 50. For example, 30
                // opens a gamble at 30, while 0 or 60 settles the play at once.
                if (serverGameState.PlayState.TotalWon <= 0.0M || serverGameState.PlayState.TotalWon > 50.0M)
                {
                    doGamble = false;
                }
                if (doGamble)
                {
                    GambleModel gambleModel = new GambleModel();
                    gambleModel.InitialWin = gambleModel.CurrentWin = serverGameState.PlayState.TotalWon;
                    serverGameState.PlayState.GambleModel = gambleModel;
                }
                else
                {
                    collect = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }

            // If not gamble, player wins total amount
            if (collect)
            {
                // Settlement pays the play's full TotalWon in one step. DoGamble and DoCollect
                // have already replaced TotalWon with the gamble result when a gamble was played.
                serverGameState.PlayState.Paid = serverGameState.PlayState.TotalWon;
                serverGameState.PlayState.TotalPaid += serverGameState.PlayState.Paid;
            }

            // Once a play is complete, everything won must have been paid exactly once. Any
            // difference throws before ProcessPlay writes the pact or balance.
            if (serverGameState.PlayState.IsComplete)
            {
                if (serverGameState.PlayState.TotalPaid < serverGameState.PlayState.TotalWon)
                {
                    throw new ApplicationException("TotalPaid < TotalWon");
                }
                if (serverGameState.PlayState.TotalPaid > serverGameState.PlayState.TotalWon)
                {
                    throw new ApplicationException("TotalPaid > TotalWon");
                }
            }

            if (serverGameState.CompState != null)
            {
                // Vtp and Vtw accumulate stake and payout across plays, because CompState survives
                // into new plays.
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Paid;
                // BaseComp moves by payout minus the Rtp share of the stake. With Rtp 80, a stake
                // of 1 with no payout lowers it by 0.8, while a payout of 5 on that step would
                // raise it by 4.2 net.
                serverGameState.CompState.BaseComp -= _casinoGameConfiguration.Rtp / 100.0M * serverGameState.PlayState.Staked;
                serverGameState.CompState.BaseComp += serverGameState.PlayState.Paid;

                System.Console.WriteLine("Rtp: {0}", _casinoGameConfiguration.Rtp);
                System.Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);

                // Pslw counts staked steps since the last payout: it rises on each step with a
                // stake and returns to 0 on any step that pays.
                if (serverGameState.PlayState.Staked > 0)
                {
                    serverGameState.CompState.Pslw += 1;
                }
                if (serverGameState.PlayState.Paid > 0)
                {
                    serverGameState.CompState.Pslw = 0;
                }
            }
        }

        /// <summary>
        /// Handles SpinReels by dealing a new hand. It requires a positive stake and charges it as
        /// this step's Staked. It builds a fresh BaseGameModel with a deck shuffled using the
        /// client's play id, deals the cards the start code selects, and scores the hand.
        /// </summary>
        private void DoStart(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (clientGameState.PlayState.Stake <= 0.0M)
            {
                throw new ApplicationException(string.Format("Invalid Stake {0}", clientGameState.PlayState.Stake));
            }

            serverGameState.PlayState.Action = "SpinReels";
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0;

            int noOfTimes = 0;
            bool accepted = false;
            int startCode = clientGameState.PlayState.StartCode;
            // Every path through the loop body ends in break, so exactly one hand is dealt per
            // call whatever BaseComp holds.
            while (!accepted)
            {
                noOfTimes++;

                decimal total = 0.0M;

                serverGameState.PlayState.BaseGame = new BaseGameModel();
                var deck = new Deck();
                deck.Shuffle(clientGameState.PlayState.PlayId);
                serverGameState.PlayState.BaseGame.Deck = deck;
                var hand = new Hand();
                hand.Cards = deck.GetCardsToDeal(startCode);
                serverGameState.PlayState.BaseGame.Hand = hand;

                var handWin = this.HandWinCheck(hand.Cards);
                if (handWin != null)
                {
                    // HandWinCheck returns a paytable multiplier, which is scaled here by
                    // PlayState.TotalStaked.
                    handWin.Win *= serverGameState.PlayState.TotalStaked;
                    total += handWin.Win;

                    serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
                }

                serverGameState.PlayState.BaseGame.Win = total;
                serverGameState.PlayState.Won = total;

                // Without a CompState, the deal is taken as it is.
                if (serverGameState.CompState == null)
                    break;

                if (serverGameState.CompState.BaseComp <= -50.0M) // Client Loses
                {
                    break; // Accept
                }
                else if (serverGameState.CompState.BaseComp >= 50.0M) // Client Wins
                {
                    break; // Accept
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Handles DrawCards by replacing cards and carries no stake. It reuses the dealt deck and
        /// shuffles it again with the client's play id. It then asks the deck for the new hand
        /// using the start code, the stored hand and the client's holds, and scores the result.
        /// </summary>
        private void DoDraw(ref GameState clientGameState, ref GameState serverGameState)
        {
            serverGameState.PlayState.Action = "DrawCards";
            serverGameState.PlayState.Staked = 0;
            serverGameState.PlayState.Won = 0;

            int noOfTimes = 0;
            bool accepted = false;
            int startCode = clientGameState.PlayState.StartCode;
            // As in DoStart, every path ends in break, so one draw is made per call.
            while (!accepted)
            {
                noOfTimes++;

                decimal total = 0.0M;

                var deck = serverGameState.PlayState.BaseGame.Deck;
                deck.Shuffle(clientGameState.PlayState.PlayId);
                var hand = new Hand();
                hand.Cards = deck.GetCardsToDraw(startCode, serverGameState.PlayState.BaseGame.Hand.Cards, clientGameState.PlayState.BaseGame.Hand.Holds);
                serverGameState.PlayState.BaseGame.Hand = hand;

                var handWin = this.HandWinCheck(hand.Cards);
                if (handWin != null)
                {
                    // Same scaling as in DoStart. This step's win replaces the deal's win in
                    // BaseGame.Win and in Won.
                    handWin.Win *= serverGameState.PlayState.TotalStaked;
                    total += handWin.Win;
                    
                    serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
                }

                serverGameState.PlayState.BaseGame.Win = total;
                serverGameState.PlayState.Won = total;

                if (serverGameState.CompState == null)
                    break;

                if (serverGameState.CompState.BaseComp <= -50.0M) // Client Loses
                {
                    break; // Accept
                }
                else if (serverGameState.CompState.BaseComp >= 50.0M) // Client Wins
                {
                    break; // Accept
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Ends an open gamble and banks the current gamble amount: TotalWon becomes CurrentWin,
        /// and DoPlay then sees a complete gamble and pays it. An open gamble is required, and the
        /// step has no stake or win of its own.
        /// </summary>
        private void DoCollect(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.GambleModel == null)
            {
                throw new ApplicationException("No gamble model found");
            }
            if (serverGameState.PlayState.GambleModel.IsComplete)
            {
                throw new ApplicationException("Gamble is already complete");
            }

            serverGameState.PlayState.Action = "Collect";
            serverGameState.PlayState.Staked = 0;
            serverGameState.PlayState.Won = 0;

            serverGameState.PlayState.GambleModel.IsComplete = true;
            serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
        }

        /// <summary>
        /// Plays one double-or-nothing round on the open gamble. A win doubles CurrentWin, and the
        /// gamble ends once CurrentWin reaches 50; a loss sets it to 0 and ends the gamble. A card
        /// matching the outcome is stored in the model and in GambleDraws. When the gamble ends,
        /// TotalWon is replaced by CurrentWin, which DoPlay then pays.
        /// </summary>
        private void DoGamble(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.GambleModel == null)
            {
                throw new ApplicationException("No gamble model found");
            }
            if (serverGameState.PlayState.GambleModel.IsComplete)
            {
                throw new ApplicationException("Gamble is already complete");
            }

            serverGameState.PlayState.Action = "Gamble";
            serverGameState.PlayState.Staked = 0;
            serverGameState.PlayState.Won = 0;

            // The win chance is 50 in 100, or 47 in 100 once BaseComp has reached 50.
            var winOdds = serverGameState.CompState.BaseComp >= 50.0M ? 47 : 50;

            Draw draw = null;
            if (this.NextRandom(0, 100) < winOdds)
            {
                serverGameState.PlayState.GambleModel.GambleWon = true;
                serverGameState.PlayState.GambleModel.CurrentWin *= 2;
                // Example: 20 doubles to 40 and the gamble continues; 30 doubles to 60 and the
                // gamble ends with 60 to collect.
                if (serverGameState.PlayState.GambleModel.CurrentWin >= 50.0M)
                {
                    serverGameState.PlayState.GambleModel.IsComplete = true;
                }

                // On a win, the suit comes from the pair matching the guess: 1 or 3 for GambleRed,
                // 2 or 4 for GambleBlack. On a loss, it comes from the other pair.
                int suit = 0;
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    suit = this.NextRandom(0, 100) < 50 ? 1 : 3;
                }
                else // GambleBlack
                {
                    suit = this.NextRandom(0, 100) < 50 ? 2 : 4;
                }

                // The rank is drawn uniformly from 2 to 14, because NextRandom excludes its upper
                // bound.
                draw = new Draw(this.NextRandom(2, 15), suit);
            }
            else
            {
                serverGameState.PlayState.GambleModel.GambleWon = false;
                serverGameState.PlayState.GambleModel.CurrentWin = 0;
                serverGameState.PlayState.GambleModel.IsComplete = true;

                int suit = 0;
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    suit = this.NextRandom(0, 100) < 50 ? 2 : 4;
                }
                else // GambleBlack
                {
                    suit = this.NextRandom(0, 100) < 50 ? 1 : 3;
                }

                draw = new Draw(this.NextRandom(2, 15), suit);
            }

            serverGameState.GambleDraws.Add(draw);
            // Keeps only the newest 13 draws by dropping entries from the front.
            while (serverGameState.GambleDraws.Count > 13)
            {
                serverGameState.GambleDraws.RemoveAt(0);
            }

            serverGameState.PlayState.GambleModel.Draw = draw;

            if (serverGameState.PlayState.GambleModel.IsComplete)
            {
                serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
            }
        }

        /// <summary>
        /// Scores the hand, logs the cards and any hint to the console, and sets Win to the
        /// paytable multiplier, from 100 for a royal flush down to 1 for a high pair. Near-miss
        /// types have no paytable entry and keep Win 0, but they are still returned so their hints
        /// are stored with the hand. Returns null when nothing matches.
        /// </summary>
        private HandWin HandWinCheck(Card[] cards)
        {
            this.PrintCards(cards);
            var handWin = this.GetHandWin(cards);
            if (handWin != null && handWin.HandType != HandType.None)
            {
                this.PrintHint(handWin.HandType.ToString(), handWin.Hints);

                decimal win = 0.0M;
                switch (handWin.HandType)
                {
                    case HandType.RoyalFlush:
                        win = 100.0M;
                        break;

                    case HandType.StraightFlush:
                        win = 50.0M;
                        break;

                    case HandType.FourOfAKind:
                        win = 25.0M;
                        break;

                    case HandType.FullHouse:
                        win = 10.0M;
                        break;

                    case HandType.Flush:
                        win = 6.0M;
                        break;

                    case HandType.Straight:
                        win = 4.0M;
                        break;

                    case HandType.ThreeOfAKind:
                        win = 2.0M;
                        break;

                    case HandType.TwoPair:
                        win = 1.5M;
                        break;

                    case HandType.HighPair:
                        win = 1.0M;
                        break;
                }

                handWin.Win = win;
            }
            return handWin;
        }

        /// <summary>
        /// Classifies the hand by testing patterns from strongest to weakest and returning the
        /// first match with its hint. The rank-sorted and suit-sorted copies are made once and
        /// shared by the tests. Later tests depend on stronger patterns having been ruled out
        /// first; for example, ThreeOfAKind would also match a full house.
        /// </summary>
        private HandWin GetHandWin(Card[] cards)
        {
            var handWin = new HandWin();
            Card[] rankSortedHand = this.SortByRank(cards);
            Card[] suitSortedHand = this.SortBySuit(cards);

            int[] straight = this.Straight(rankSortedHand);
            int[] flush = this.Flush(suitSortedHand);
            if (straight != null && flush != null)
            {
                // With both a straight and a flush, a lowest rank of 10 means ten to ace, which is
                // a royal flush. The ace-low straight flush has lowest rank 2 and so counts as a
                // straight flush.
                if (rankSortedHand[0].Rank == 10)
                {
                    handWin.HandType = HandType.RoyalFlush;
                    handWin.Hints = flush;
                    return handWin;
                }
                else
                {
                    handWin.HandType = HandType.StraightFlush;
                    handWin.Hints = flush;
                    return handWin;
                }
            }

            int[] four = this.FourOfAKind(rankSortedHand);
            if (four != null)
            {
                handWin.HandType = HandType.FourOfAKind;
                handWin.Hints = four;
                return handWin;
            }

            var fullHouse = this.FullHouse(rankSortedHand);
            if (fullHouse != null)
            {
                handWin.HandType = HandType.FullHouse;
                handWin.Hints = fullHouse;
                return handWin;
            }

            if (flush != null)
            {
                handWin.HandType = HandType.Flush;
                handWin.Hints = flush;
                return handWin;
            }

            if (straight != null)
            {
                handWin.HandType = HandType.Straight;
                handWin.Hints = straight;
                return handWin;
            }

            var trip = this.ThreeOfAKind(rankSortedHand);
            if (trip != null)
            {
                handWin.HandType = HandType.ThreeOfAKind;
                handWin.Hints = trip;
                return handWin;
            }

            var twoPair = this.TwoPair(rankSortedHand);
            if (twoPair != null)
            {
                handWin.HandType = HandType.TwoPair;
                handWin.Hints = twoPair;
                return handWin;
            }

            var highPair = this.HighPair(rankSortedHand);
            if (highPair != null)
            {
                handWin.HandType = HandType.HighPair;
                handWin.Hints = highPair;
                return handWin;
            }

            // Draw patterns are tested only after every paying pattern fails. OneFromRoyalFlush
            // works on the unsorted cards.
            var oneFromRoyalFlush = this.OneFromRoyalFlush(cards);
            if (oneFromRoyalFlush != null)
            {
                handWin.HandType = HandType.OneFromRoyalFlush;
                handWin.Hints = oneFromRoyalFlush;
                return handWin;
            }

            // Both four-card draws are computed, but a straight draw is reported ahead of a flush
            // draw.
            var fourStraight = this.Straight4(rankSortedHand);
            var fourFlush = this.Flush4(suitSortedHand);
            if (fourStraight != null)
            {
                handWin.HandType = HandType.OneFromInsideStraight;
                handWin.Hints = fourStraight;
                return handWin;
            }
            if (fourFlush != null)
            {
                handWin.HandType = HandType.OneFromFlush;
                handWin.Hints = fourFlush;
                return handWin;
            }

            return null;
        }

        /// <summary>
        /// Expects rank-sorted cards and returns the reels of five consecutive ranks, listed from
        /// the highest card down, or null. The loop runs once, with i = 4; for example, ranks
        /// 5,6,7,8,9 reach found = 5. It also accepts 2,3,4,5,14 as a straight, with the ace last
        /// in the hint.
        /// </summary>
        private int[] Straight(Card[] hand)
        {
            for (int i = 4; i >= 4; i--) // rank sorted
            {
                int[] hint = new int[5];
                int found = 0;
                for (int k = 0; k < 5; k++)
                {
                    int j = i - k;
                    if (hand[j].Rank != (hand[i].Rank - k))
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 5)
                {
                    return hint;
                }
            }
            // ace low: 2 3 4 5 A
            if (hand[0].Rank == 2 && hand[1].Rank == 3 && hand[2].Rank == 4 && hand[3].Rank == 5 && hand[4].Rank == 14)
            {
                return new int[] { hand[3].Reel, hand[2].Reel, hand[1].Reel, hand[0].Reel, hand[4].Reel };
            }
            return null;
        }

        /// <summary>
        /// Looks for four consecutive ranks ending at position 4 or position 3 of a rank-sorted
        /// hand. For example, 3,6,7,8,9 matches at positions 1 to 4, and 6,7,8,9,13 matches at
        /// positions 0 to 3. Runs with the ace low are not checked.
        /// </summary>
        private int[] Straight4(Card[] hand)
        {
            for (int i = 4; i >= 3; i--) // rank sorted
            {
                int[] hint = new int[4];
                int found = 0;
                for (int k = 0; k < 4; k++)
                {
                    int j = i - k;
                    if (hand[j].Rank != (hand[i].Rank - k))
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 4)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// Same search for three consecutive ranks ending at position 4, 3 or 2 of a rank-sorted
        /// hand.
        /// </summary>
        private int[] Straight3(Card[] hand)
        {
            for (int i = 4; i >= 2; i--) // rank sorted
            {
                int[] hint = new int[3];
                int found = 0;
                for (int k = 0; k < 3; k++)
                {
                    int j = i - k;
                    if (hand[j].Rank != (hand[i].Rank - k))
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 3)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// Expects suit-sorted cards, all five of which must share the suit of the last card.
        /// Returns their reels from position 4 down, or null.
        /// </summary>
        private int[] Flush(Card[] hand)
        {
            for (int i = 4; i >= 4; i--) // suit sorted
            {
                int[] hint = new int[5];
                int found = 0;
                for (int k = 0; k < 5; k++)
                {
                    int j = i - k;
                    if (hand[j].Suit != hand[i].Suit)
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 5)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// In a suit-sorted hand, four cards of one suit sit at positions 1 to 4 or 0 to 3, which
        /// are the two windows checked here.
        /// </summary>
        private int[] Flush4(Card[] hand)
        {
            for (int i = 4; i >= 3; i--) // suit sorted
            {
                int[] hint = new int[4];
                int found = 0;
                for (int k = 0; k < 4; k++)
                {
                    int j = i - k;
                    if (hand[j].Suit != hand[i].Suit)
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 4)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds three cards of one suit as a run ending at position 4, 3 or 2 of a suit-sorted
        /// hand.
        /// </summary>
        private int[] Flush3(Card[] hand)
        {
            for (int i = 4; i >= 2; i--) // suit sorted
            {
                int[] hint = new int[3];
                int found = 0;
                for (int k = 0; k < 3; k++)
                {
                    int j = i - k;
                    if (hand[j].Suit != hand[i].Suit)
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 3)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// In a rank-sorted hand, four equal ranks occupy positions 1 to 4 or 0 to 3. Returns their
        /// reels, or null.
        /// </summary>
        private int[] FourOfAKind(Card[] hand)
        {
            for (int i = 4; i >= 3; i--) // rank sorted
            {
                int[] hint = new int[4];
                int found = 0;
                for (int k = 0; k < 4; k++)
                {
                    int j = i - k;
                    if (hand[j].Rank != hand[i].Rank)
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 4)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds three equal ranks ending at position 4, 3 or 2 of a rank-sorted hand. GetHandWin
        /// calls it only after FourOfAKind and FullHouse have failed.
        /// </summary>
        private int[] ThreeOfAKind(Card[] hand)
        {
            for (int i = 4; i >= 2; i--) // rank sorted
            {
                int[] hint = new int[3];
                int found = 0;
                for (int k = 0; k < 3; k++)
                {
                    int j = i - k;
                    if (hand[j].Rank != hand[i].Rank)
                    {
                        break;
                    }
                    found++;
                    hint[k] = hand[j].Reel;
                }
                if (found == 3)
                {
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// In a rank-sorted hand, pairs sit in adjacent slots, so the only two-pair layouts are
        /// slots 0-1 with 2-3, 0-1 with 3-4, and 1-2 with 3-4. The inequality tests keep trips out;
        /// for example, ranks 4,4,8,8,12 match the first layout.
        /// </summary>
        private int[] TwoPair(Card[] cards)
        {
            int[] hint = new int[4];

            if (cards[0].Rank == cards[1].Rank)
            {
                if (cards[0].Rank != cards[2].Rank)
                {
                    if (cards[2].Rank == cards[3].Rank && cards[2].Rank != cards[4].Rank)
                    {
                        hint[0] = cards[0].Reel;
                        hint[1] = cards[1].Reel;
                        hint[2] = cards[2].Reel;
                        hint[3] = cards[3].Reel;
                        return hint;
                    }
                    if (cards[3].Rank == cards[4].Rank && cards[3].Rank != cards[2].Rank)
                    {
                        hint[0] = cards[0].Reel;
                        hint[1] = cards[1].Reel;
                        hint[2] = cards[3].Reel;
                        hint[3] = cards[4].Reel;
                        return hint;
                    }
                }
            }
            else
            {
                if ((cards[1].Rank == cards[2].Rank) && (cards[3].Rank != cards[1].Rank) && (cards[4].Rank == cards[3].Rank))
                {
                    hint[0] = cards[1].Reel;
                    hint[1] = cards[2].Reel;
                    hint[2] = cards[3].Reel;
                    hint[3] = cards[4].Reel;
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans down from the top of a rank-sorted hand for an adjacent equal pair of rank 11 or
        /// higher. For example, 3,5,11,11,14 matches at slots 2 and 3, while a pair of 10s does
        /// not.
        /// </summary>
        private int[] HighPair(Card[] cards)
        {
            for (int i = 3; i >= 0; i--)
            {
                if (cards[i].Rank >= 11 && cards[i].Rank == cards[i + 1].Rank)
                {
                    int[] hint = new int[2];
                    hint[0] = cards[i].Reel;
                    hint[1] = cards[i + 1].Reel;
                    return hint;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the run of equal ranks from the top of a rank-sorted hand, then the run just
        /// below it; a 3 and 2 split either way round is a full house. For example, 3,3,9,9,9 gives
        /// a first run of 3 nines and a second run of 2 threes. The hint marks all five positions.
        /// </summary>
        private int[] FullHouse(Card[] cards)
        {
            int three = 0;
            int two = 0;

            int i = 4;
            int last = i;
            for (; i >= 0; i--) // rank sorted
            {
                if (cards[i].Rank != cards[last].Rank) break;
                two++;
            }

            last = i;
            for (; i >= 0; i--)
            {
                if (cards[i].Rank != cards[last].Rank) break;
                three++;
            }

            if ((two == 3 && three == 2) || (two == 2 && three == 3))
            {
                int[] hint = { 0, 1, 2, 3, 4 };
                return hint;
            }

            return null;
        }

        /// <summary>
        /// Asks MatchMaker for ranks 10 through 14 in the given cards. Returns its hints when five
        /// cards matched and they pass the same-suit check, otherwise null.
        /// </summary>
        private int[] RoyalFlush(Card[] cards)
        {
            MatchMaker mm = new MatchMaker(cards);
            mm.FindRank(10);
            mm.FindRank(11);
            mm.FindRank(12);
            mm.FindRank(13);
            mm.FindRank(14);

            if (mm.MatchingCards.Count == 5 && mm.AreMatchingCardsTheSameSuit())
            {
                return mm.GetHints();
            }
            return null;
        }

        /// <summary>
        /// Same search, but it accepts exactly four matched cards of one suit.
        /// </summary>
        private int[] OneFromRoyalFlush(Card[] cards)
        {
            MatchMaker mm = new MatchMaker(cards);
            mm.FindRank(10);
            mm.FindRank(11);
            mm.FindRank(12);
            mm.FindRank(13);
            mm.FindRank(14);

            if (mm.MatchingCards.Count == 4 && mm.AreMatchingCardsTheSameSuit())
            {
                return mm.GetHints();
            }
            return null;
        }

        /// <summary>
        /// Returns the index of the first of the five cards with the given rank and suit, or -1 if
        /// there is none.
        /// </summary>
        private int FindCardInHand(Card[] hand, int rank, int suit)
        {
            for (int i = 0; i < 5; i++)
            {
                if (hand[i].Suit == suit && hand[i].Rank == rank)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a rank-ascending copy by looking up each rank from 2 to 14 and, within it, each
        /// suit from 1 to 4, so equal ranks end up ordered by suit. The cards are copied. A card
        /// with a rank or suit outside those ranges, or a second identical card, is not placed,
        /// which leaves null slots at the end.
        /// </summary>
        private Card[] SortByRank(Card[] hand)
        {
            Card[] sortedHand = new Card[5];

            int cnt = 0;
            for (int i = 2; i <= 14; i++)
            {
                for (int j = 1; j <= 4; j++)
                {
                    int k = this.FindCardInHand(hand, i, j);
                    if (k >= 0)
                    {
                        Card card = new Card(hand[k]);
                        sortedHand[cnt] = card;
                        if (++cnt >= 5)
                        {
                            return sortedHand;
                        }
                    }
                }
            }
            return sortedHand;
        }

        /// <summary>
        /// Suit-major counterpart of SortByRank: it orders by suits 1 to 4, with ranks ascending
        /// inside each suit, so cards of one suit end up adjacent for the flush tests.
        /// </summary>
        private Card[] SortBySuit(Card[] hand)
        {
            Card[] sortedHand = new Card[5];

            int cnt = 0;
            for (int i = 1; i <= 4; i++) // suits
            {
                for (int j = 2; j <= 14; j++) // ranks
                {
                    int k = this.FindCardInHand(hand, j, i);
                    if (k >= 0)
                    {
                        Card card = new Card(hand[k]);
                        sortedHand[cnt] = card;
                        if (++cnt >= 5)
                        {
                            return sortedHand;
                        }
                    }
                }
            }
            return sortedHand;
        }

        /// <summary>
        /// Writes one console line with "^^" under each of the five positions listed in the hint,
        /// then the message.
        /// </summary>
        public void PrintHint(string msg, int[] hint)
        {
            for (int i = 0; i < 5; i++)
            {
                bool found = false;
                for (int j = 0; j < hint.Length; j++)
                {
                    if (hint[j] == i)
                    {
                        found = true;
                        break;
                    }
                }
                if (found)
                {
                    Console.Write("^^  ");
                }
                else
                {
                    Console.Write("    ");
                }
            }
            Console.WriteLine(" " + msg);
        }

        /// <summary>
        /// Writes each card's string form followed by a comma on a single console line.
        /// </summary>
        public void PrintCards(Card[] cards)
        {
            for (int i = 0; i < cards.Length; i++)
            {
                Console.Write(string.Format("{0}, ", cards[i].ToString()));
            }
            Console.WriteLine();
        }
    }
}

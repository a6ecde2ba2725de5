/*
 * Runs a five-card draw poker game with a double-or-nothing gamble stage behind an XML request and
 * response interface. ProcessRequest deserializes a GameRequest and routes "ini" to ProcessIni,
 * which loads the customer and the stored state of their last play, and "play" to ProcessPlay,
 * which checks the client's play against the last stored Play, runs DoPlay on the server's copy of
 * the state, then stores a Pact, the Play and the balance change through the DAL. DoPlay picks a
 * deal, draw, gamble or collect handler from the client's action, then applies the win cap,
 * running totals, the payout and the CompState accounting. Hands are scored by sorting the five
 * cards by rank and by suit and testing patterns from strongest to weakest. The fields _appPid,
 * _gameRequest and _customer are overwritten by each request and read by the methods it leads to.
 */
using Casino.Domain.Objects;
using Casino.Game.Dal;
using Casino.Poker.Domain.Objects;
using Casino.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Casino.Domain.Helpers;

namespace Casino.Poker.Domain.Services
{
    /// <summary>
    /// Besides ProcessRequest, DoPlay is public, so a caller can drive a single step directly with
    /// a client and a server GameState.
    /// </summary>
    public class VVJorBService : IPokerGameService
    {
        private ICasinoGameDal _casinoGameDal;
        private ICasinoGameConfiguration _casinoGameConfiguration;
        /// <summary>
        /// Set by each ProcessRequest; used to find the customer's last Play and stamped on new
        /// plays as AppNo.
        /// </summary>
        private string _appPid;
        private GameRequest _gameRequest;
        /// <summary>
        /// Reloaded from the DAL on every ini and play. Its Balance is checked before a stake is
        /// charged, and it is passed to UpdateBalance.
        /// </summary>
        private Customer _customer;
        /// <summary>
        /// Set to true by the constructor. While true, DoPlay caps a play's TotalWon at MAX_WIN and
        /// MaxWinReached can end the play.
        /// </summary>
        public bool ClipWinnings { get; set; }

        /// <summary>
        /// Per-play cap on TotalWon, in stake units. With TotalWon 90 and a new step Won of 25,
        /// DoPlay cuts Won to 10.
        /// </summary>
        private const decimal MAX_WIN = 100.0M;
        /// <summary>
        /// Used only by NextRandom for the gamble result and the drawn gamble card. Dealing goes
        /// through Deck.Shuffle instead.
        /// </summary>
        private RandomNumberGenerator _rnd = RandomNumberGenerator.Create();

        /// <summary>
        /// Rtp is read as a percentage in DoPlay's BaseComp step, so 80 means 0.8 of each stake is
        /// taken off BaseComp.
        /// </summary>
        public VVJorBService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
        {
            _casinoGameDal = casinoGameDal;
            _casinoGameConfiguration = casinoGameConfiguration;
            System.Console.WriteLine("VVCatCService: Rtp {0}", _casinoGameConfiguration.Rtp);
            ClipWinnings = true;
        }

        /// <summary>
        /// Uses an Rtp of 80 when no configuration is supplied.
        /// </summary>
        public VVJorBService(ICasinoGameDal casinoGameDal) : this(casinoGameDal, new CasinoGameConfiguration { Rtp = 80.0M })
        {
        }

        /// <summary>
        /// Exceptions from deserializing or from an unknown action reach the caller unchanged; no
        /// error response XML is built.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            _appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);
            GameResponse gameResponse = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
            string responseXml = XmlHelper.SerializeObject<GameResponse>(gameResponse);
            return responseXml;
        }

        private GameResponse ProcessAction(string action, string payload)
        {
            // The match is case-sensitive, so "Play" or "INI" fall to the default and throw.
            switch (action)
            {
                case "ini":
                    return ProcessIni(payload);

                case "play":
                    return ProcessPlay(payload);

                default:
                    throw new Exception("Unknown action");
            }
        }

        /// <summary>
        /// Returns the customer, the offered line stakes and either an empty new state (no earlier
        /// play for this app) or the stored state of the last play, so a client can resume an
        /// unfinished play.
        /// </summary>
        private GameResponse ProcessIni(string payload)
        {
            GameMessage gameMessageIn = XmlHelper.DeserializeObject<GameMessage>(payload);

            // The customer number comes from the request payload; a number the DAL does not know
            // ends the request with an ApplicationException.
            _customer = _casinoGameDal.GetCustomer(gameMessageIn.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameMessage gameMessageOut = new GameMessage();
            gameMessageOut.GameConfig = new GameConfig();
            // Pipe-separated stake values, sent to the client as a plain string.
            gameMessageOut.GameConfig.LineStakes = "0.025|0.050";
            gameMessageOut.Customer = _customer;

            Play lastPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
            if (lastPlay == null)
            {
                gameMessageOut.GameState = new GameState();
                gameMessageOut.GameState.PlayState = new PlayState();
                gameMessageOut.GameState.PlayState.BaseGame = new BaseGameModel();
            }
            else
            {
                // A stored play without serialized state cannot be resumed, so ini fails instead
                // of sending an empty state.
                if (lastPlay.GameState == null)
                {
                    throw new Exception("GameState Not Found");
                }
                GameState gameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                gameMessageOut.GameState = gameState;
            }

            GameResponse gameResponse = new GameResponse();
            gameResponse.Action = "ini";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(gameMessageOut);
            return gameResponse;            
        }

        /// <summary>
        /// The client's GameState supplies only the action, stake fields, PlayId, StartCode and
        /// holds. The server copy, rebuilt from the last stored Play, is the one changed and
        /// stored. When the client sends no GameState, nothing is stored and the response carries a
        /// null state.
        /// </summary>
        private GameResponse ProcessPlay(string payload)
        {
            GameMessage gameMessageOut = null;

            GameMessage gameMessageIn = XmlHelper.DeserializeObject<GameMessage>(payload);

            _customer = _casinoGameDal.GetCustomer(gameMessageIn.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameState lastGameState = null;
            GameState thisGameState = gameMessageIn.GameState;

            if (thisGameState != null)
            {
                if (thisGameState.PlayState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // The customer's latest Play for this app; its stored state becomes the server
                // copy that DoPlay works on.
                Play thisPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
                if (thisPlay != null)
                {
                    lastGameState = XmlHelper.DeserializeObject<GameState>(thisPlay.GameState);
                }

                // A nonzero PlayId continues a play (draw, gamble or collect); zero starts a new
                // one.
                if (thisGameState.PlayState.PlayId != 0)
                {
                    // Existing Play

                    if (thisPlay == null)
                    {
                        throw new ApplicationException(String.Format("Play {0} not found",
                            thisGameState.PlayState.PlayId));
                    }

                    // Only the latest play can be continued; an older PlayId is rejected even if
                    // that play never finished.
                    if (thisPlay.PlayId != thisGameState.PlayState.PlayId)
                    {
                        throw new ApplicationException(String.Format("Play {0} is not the last play",
                            thisGameState.PlayState.PlayId));
                    }

                    if (thisPlay.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException("Mismatching CustNo");
                    }

                    // A finished play cannot take further actions; the client must start a new one
                    // with PlayId 0.
                    if (thisPlay.IsComplete)
                    {
                        throw new ApplicationException(String.Format("Play {0} is already over",
                            thisGameState.PlayState.PlayId));
                    }

                    // The stake fields are copied from the client onto the server state before
                    // DoPlay. DoDraw, DoGamble and DoCollect set Staked back to zero, so those
                    // steps charge nothing.
                    lastGameState.PlayState.Stake = thisGameState.PlayState.Stake;
                    lastGameState.PlayState.StakePerLine = thisGameState.PlayState.StakePerLine;
                    lastGameState.PlayState.Paylines = thisGameState.PlayState.Paylines;

                    lastGameState.PlayState.Staked = thisGameState.PlayState.Stake;

                    DoPlay(ref thisGameState, ref lastGameState);
                }
                else
                {
                    // New Play
                    thisPlay = new Play();
                    // The new Play is stored through NewPlay before the game runs, and its PlayId
                    // is read from thisPlay afterwards and copied into the state.
                    thisPlay.CustNo = _customer.CustNo;
                    thisPlay.AppNo = _appPid;
                    thisPlay.WhenStartedUtc = DateTime.UtcNow;
                    thisPlay.IsComplete = false;
                    thisPlay.State = "Start";
                    _casinoGameDal.NewPlay(_customer, thisPlay);

                    // Only SpinReels can open a new play.
                    if (thisGameState.PlayState.Action == "SpinReels")
                    {
                        // First play for this customer and app: a fresh state with a new
                        // CompState, so comp accounting starts from the CompState defaults.
                        if (lastGameState == null)
                        {
                            lastGameState = new GameState();
                            lastGameState.CompState = new CompState();
                        }

                        // A new PlayState replaces the previous play's, clearing its totals and
                        // any gamble, while CompState and GambleDraws carry over from earlier
                        // plays.
                        lastGameState.PlayState = new PlayState();
                        lastGameState.PlayState.StartCode = thisGameState.PlayState.StartCode;
                        lastGameState.PlayState.PlayId = thisPlay.PlayId;
                        // Seeds the gamble history with two draws (rank 2 and rank 3, both suit 1)
                        // whenever it is missing or empty.
                        if (lastGameState.GambleDraws == null || lastGameState.GambleDraws.Count == 0)
                        {
                            lastGameState.GambleDraws = new List<Draw>();
                            lastGameState.GambleDraws.Add(new Draw(2, 1));
                            lastGameState.GambleDraws.Add(new Draw(3, 1));
                        }
                        DoPlay(ref thisGameState, ref lastGameState);
                    }
                    else
                    {
                        throw new ApplicationException(String.Format("Invalid Action {0}", thisGameState.PlayState.Action));
                    }
                }

                // Checked after DoPlay, so it compares against what this step actually charges;
                // steps with Staked 0 always pass. An exception here comes before the Pact, the
                // Play update and the balance update.
                if (_customer.Balance < lastGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                // Mirrors the state's completion onto the Play record so EndPlay below runs and
                // later requests reject the play.
                if (lastGameState.PlayState.IsComplete)
                {
                    thisPlay.State = "Complete";
                    thisPlay.IsComplete = true;
                }

                // We are saving two copies of lastgamestate currently.
                // We're saving the whole gamestate because we can't rely on stake per 
                // line history. If we change the stakeperline in play 10, we need to
                // know about the old value in play 8 to calculate accurate profit and
                // loss statements.
                Pact pact = new Pact();
                // One Pact per step: Vtp is the amount staked on this step and Vtw is the amount
                // won on this step, with the full serialized server state kept beside them.
                pact.PlayId = thisPlay.PlayId;
                pact.CustNo = thisPlay.CustNo;
                pact.AppNo = thisPlay.AppNo;
                pact.Vtp = lastGameState.PlayState.Staked;
                pact.Vtw = lastGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject<GameState>(lastGameState);

                // Must run before the Play update because thisPlay.PactId is read from the pact
                // after insertion.
                _casinoGameDal.InsertPact(pact);
                thisPlay.PactId = pact.PactId;
                thisPlay.GameState = pact.Data;
                _casinoGameDal.UpdatePlay(thisPlay);

                // Paid is nonzero only on the step that completes the play, so winnings are
                // credited once, at the end, while stakes are charged on the step that takes them.
                _casinoGameDal.UpdateBalance(_customer, thisPlay, lastGameState.PlayState.Staked,
                    lastGameState.PlayState.Paid);
            
                // Closes the play after the balance update, only once the state says it is
                // complete.
                if (thisPlay.IsComplete)
                {
                    _casinoGameDal.EndPlay(thisPlay);
                }
            }

            // The response carries the server-side state, never the client's copy.
            gameMessageOut = new GameMessage();
            gameMessageOut.Customer = _customer;
            gameMessageOut.GameState = lastGameState;
           
            GameResponse gameResponse = new GameResponse();
            gameResponse.Action = "play";
            gameResponse.Payload = XmlHelper.SerializeObject<GameMessage>(gameMessageOut);
            return gameResponse;
        }

        /// <summary>
        /// Always false when clipping is off. Otherwise TotalWon 100 returns true and 99.99 returns
        /// false.
        /// </summary>
        private bool MaxWinReached(decimal totalWin)
        {
            if (!ClipWinnings) return false;
            return (totalWin >= MAX_WIN);
        }

        /// <summary>
        /// One step of a play. Order matters: reset the per-step Won and Paid, run the action
        /// handler, clip, add the step into the totals, decide completion and payout, check the
        /// totals, then update CompState. An action matching no handler still goes through every
        /// later stage.
        /// </summary>
        public void DoPlay(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.IsComplete)
            {
                throw new ApplicationException("Play is complete");
            }

            // Won and Paid hold this step only. Resetting them keeps the previous step's values
            // from being added again into TotalWon and TotalPaid.
            serverGameState.PlayState.Won = 0;
            serverGameState.PlayState.Paid = 0;

            if (clientGameState.PlayState.Action == "SpinReels")
            {
                DoStart(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "DrawCards")
            {
                DoDraw(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "GambleRed")
            {
                // Red and black share DoGamble, which reads the client action itself to choose the
                // drawn suit.
                DoGamble(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "GambleBlack")
            {
                DoGamble(ref clientGameState, ref serverGameState);
            }
            else if (clientGameState.PlayState.Action == "Collect")
            {
                DoCollect(ref clientGameState, ref serverGameState);
            }

            if (ClipWinnings)
            {
                // With TotalWon 80 and Won 30 the total would be 110, so Won becomes 100 - 80 = 20
                // and TotalWon ends at exactly 100.
                if ((serverGameState.PlayState.TotalWon + serverGameState.PlayState.Won) > MAX_WIN)
                {
                    decimal won = MAX_WIN - serverGameState.PlayState.TotalWon;
                    serverGameState.PlayState.Won = won;
                }
            }

            // TotalStaked is added only after the handler returns, so DoStart and DoDraw multiply
            // by the stake from earlier steps of this play, not the current one.
            serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;
            serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;

            bool paytime = false;

            // Completion rules, tried in order. If a gamble is open, the play ends only when the
            // gamble ends. Otherwise the play ends when the cap is reached. After a draw, the
            // player is offered a gamble or paid out. After a deal below the cap, the play stays
            // open for the draw.
            if (serverGameState.PlayState.GambleModel != null)
            {
                if (serverGameState.PlayState.GambleModel.IsComplete == true)
                {
                    paytime = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }
            else if (MaxWinReached(serverGameState.PlayState.TotalWon))
            {
                paytime = true;
                serverGameState.PlayState.IsComplete = true;
            }
            else if (serverGameState.PlayState.Action == "DrawCards")
            {
                bool gamble = true;

                // Only totals in (0, 50] may be gambled. TotalWon 0 completes the play with
                // nothing paid. TotalWon 60 completes it paying 60. TotalWon 20 opens a gamble and
                // leaves the play running.
                if (serverGameState.PlayState.TotalWon <= 0.0M ||
                    serverGameState.PlayState.TotalWon > 50.0M)
                {
                    gamble = false;
                }

                if (gamble == true)
                {
                    GambleModel gambleModel = new GambleModel();
                    // The gamble starts from the whole total won so far. DoGamble doubles or
                    // clears CurrentWin, and DoCollect takes it.
                    gambleModel.InitialWin = gambleModel.CurrentWin = serverGameState.PlayState.TotalWon;
                    serverGameState.PlayState.GambleModel = gambleModel;
                }
                else
                {
                    paytime = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }

            if (paytime == true)
            {
                // The whole TotalWon is paid in one step, so TotalPaid on a finished play should
                // equal TotalWon.
                serverGameState.PlayState.Paid = serverGameState.PlayState.TotalWon;
                serverGameState.PlayState.TotalPaid += serverGameState.PlayState.Paid;
            }

            if (serverGameState.PlayState.IsComplete)
            {
                // Both checks throw before ProcessPlay stores anything for this step, so a
                // mismatch leaves the stored play unchanged.
                if (serverGameState.PlayState.TotalPaid < serverGameState.PlayState.TotalWon)
                {
                    throw new ApplicationException("TotalPaid < TotalWon");
                }
                if (serverGameState.PlayState.TotalPaid > serverGameState.PlayState.TotalWon)
                {
                    throw new ApplicationException("TotalPaid > TotalWon");
                }

            }

            // This could be done different if the pact is shared with another game with VVs.
            // E.g. bet behind games.
            if (serverGameState.CompState != null)
            {
                // Vtp and Vtw accumulate stakes and payouts across all plays, because CompState is
                // carried from one play's state to the next.
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Paid;
                // BaseComp drops by Rtp percent of the stake and rises by what is paid. With Rtp
                // 80, a stake of 1 that pays nothing moves it by -0.8, and a later payout of 10
                // adds 10.
                serverGameState.CompState.BaseComp -= (_casinoGameConfiguration.Rtp/100.0M) * 
                    serverGameState.PlayState.Staked;
                serverGameState.CompState.BaseComp += serverGameState.PlayState.Paid;

                System.Console.WriteLine("Rtp: {0}", _casinoGameConfiguration.Rtp);
                System.Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);
                if (serverGameState.PlayState.Staked > 0)
                {
                    // Pslw counts staked steps since the last payout. A step that both stakes and
                    // pays ends at 0, because the reset below runs after the increment.
                    serverGameState.CompState.Pslw += 1;
                }
                if (serverGameState.PlayState.Paid > 0)
                {
                    serverGameState.CompState.Pslw = 0;
                }

            }
        }

        /// <summary>
        /// Deals a new hand. Non-positive stakes are rejected, a fresh deck is built and shuffled,
        /// five cards are dealt by the client's StartCode, and the hand is scored. Every branch at
        /// the end sets done, so the loop body runs once whatever BaseComp holds.
        /// </summary>
        private void DoStart(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (clientGameState.PlayState.Stake <= 0)
                throw new ApplicationException(String.Format("Invalid Stake {0}", clientGameState.PlayState.Stake));
            serverGameState.PlayState.Action = "SpinReels";
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0;

            int trys = 0;

            bool done = false;

            while (done == false)
            {
                trys++;

                decimal won = 0.0M;

                // A new BaseGameModel drops any hand or deck left from an earlier deal in this
                // play.
                serverGameState.PlayState.BaseGame = new BaseGameModel();
                Deck deck = new Deck();
                // The shuffle takes the client's PlayId, and the cards dealt depend on the
                // client's StartCode; how these turn into cards is handled inside Deck.
                deck.Shuffle(clientGameState.PlayState.PlayId);
                serverGameState.PlayState.BaseGame.Deck = deck;

                Hand hand = new Hand();
                hand.Cards = deck.GetCardsToDeal(clientGameState.PlayState.StartCode);
                serverGameState.PlayState.BaseGame.Hand = hand;
                HandWin handWin = HandWinCheck(hand.Cards);
                if (handWin != null)
                {
                    // The table multiplier is scaled by TotalStaked. On the first deal of a play
                    // TotalStaked does not yet include this stake (see DoPlay), so a deal on a
                    // fresh PlayState scores zero.
                    handWin.Win *= serverGameState.PlayState.TotalStaked;
                    won += handWin.Win;
                    serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
                }

                serverGameState.PlayState.BaseGame.Win = won;
                serverGameState.PlayState.Won = won;

                if (serverGameState.CompState == null)
                {
                    done = true;
                }
                else if (serverGameState.CompState.BaseComp <= -50.0M)
                {
                    done = true;
                }
                else if (serverGameState.CompState.BaseComp >= 50.0M)
                {
                    done = true;
                }
                else
                {
                    done = true;
                }
            }
        }

        /// <summary>
        /// Replaces the non-held cards, charging nothing. It needs the deck and hand stored by a
        /// deal earlier in this play. The dealt cards come from the server state, and only the hold
        /// choices come from the client.
        /// </summary>
        private void DoDraw(ref GameState clientGameState, ref GameState serverGameState)
        {
            serverGameState.PlayState.Action = "DrawCards";
            serverGameState.PlayState.Staked = 0.0M;
            serverGameState.PlayState.Won = 0.0M;

            int trys = 0;

            bool done = false;

            while (done == false)
            {
                trys++;

                decimal won = 0.0M;

                // Reuses the deck saved with the deal and shuffles it again with the client's
                // PlayId before drawing.
                Deck deck = serverGameState.PlayState.BaseGame.Deck;
                deck.Shuffle(clientGameState.PlayState.PlayId);

                Hand hand = new Hand();
                hand.Cards = deck.GetCardsToDraw(clientGameState.PlayState.StartCode,
                        serverGameState.PlayState.BaseGame.Hand.Cards,
                    clientGameState.PlayState.BaseGame.Hand.Holds);
                serverGameState.PlayState.BaseGame.Hand = hand;
                HandWin handWin = HandWinCheck(hand.Cards);
                if (handWin != null)
                {
                    // If 2 was staked on the deal, TotalStaked is 2 here, so a FullHouse pays 10 ×
                    // 2 = 20.
                    handWin.Win *= serverGameState.PlayState.TotalStaked;
                    won += handWin.Win;
                    serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
                }

                serverGameState.PlayState.BaseGame.Win = won;
                serverGameState.PlayState.Won = won;

                // As in DoStart, every branch sets done, so a single draw is made.
                if (serverGameState.CompState == null)
                {
                    done = true;
                }
                else if (serverGameState.CompState.BaseComp <= -50.0M)
                {
                    done = true;
                }
                else if (serverGameState.CompState.BaseComp >= 50.0M)
                {
                    done = true;
                }
                else
                {
                    done = true;
                }
            }
        }

        /// <summary>
        /// Ends an open gamble and takes the current gamble value as the play's total. DoPlay then
        /// sees the finished gamble and pays it out. A draw win of 20 doubled once and then
        /// collected pays 40.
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
            serverGameState.PlayState.Staked = 0.0M;
            serverGameState.PlayState.Won = 0.0M;
            serverGameState.PlayState.GambleModel.IsComplete = true;
            // TotalWon is replaced, not added to, since CurrentWin already started from the
            // earlier TotalWon.
            serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
        }

        /// <summary>
        /// One double-or-nothing round. A win doubles CurrentWin and ends the gamble once it
        /// reaches 50. A loss sets it to zero and ends the gamble. A card whose suit agrees with
        /// the result is added to the draw history.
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
            serverGameState.PlayState.Staked = 0.0M;
            serverGameState.PlayState.Won = 0.0M;

            int odds = 50;

            Draw draw = null;

            // NextRandom(0, 100) yields 0 to 99, so values 0 to 49 win: 50 chances in 100.
            if (NextRandom(0, 100) < odds)
            {
                serverGameState.PlayState.GambleModel.GambleWon = true;
                serverGameState.PlayState.GambleModel.CurrentWin *= 2;
                // 20 doubles to 40 and the gamble stays open; 30 doubles to 60 and the gamble
                // ends.
                if (serverGameState.PlayState.GambleModel.CurrentWin >= 50.0M)
                {
                    serverGameState.PlayState.GambleModel.IsComplete = true;
                }
                int suit = 0;
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    // On a win the suit comes from the pair {1, 3} for GambleRed and {2, 4}
                    // otherwise; the loss branch below swaps the pairs.
                    suit = (NextRandom(0, 100) < 50) ? 1 : 3;
                }
                else
                {
                    suit = (NextRandom(0, 100) < 50) ? 2 : 4;
                }
                // Rank is drawn from 2 to 14, since NextRandom excludes its upper bound.
                draw = new Draw(NextRandom(2, 15), suit);
            }
            else
            {
                serverGameState.PlayState.GambleModel.GambleWon = false;
                serverGameState.PlayState.GambleModel.CurrentWin = 0.0M;
                serverGameState.PlayState.GambleModel.IsComplete = true;

                int suit = 0;

                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    suit = (NextRandom(0, 100) < 50) ? 2 : 4;
                }
                else
                {
                    suit = (NextRandom(0, 100) < 50) ? 1 : 3;
                }

                draw = new Draw(NextRandom(2, 15), suit);

            }

            serverGameState.GambleDraws.Add(draw);

            // Keeps the newest 13 draws by dropping the oldest from the front.
            while (serverGameState.GambleDraws.Count > 13)
            {
                serverGameState.GambleDraws.RemoveAt(0);
            }

            serverGameState.PlayState.GambleModel.Draw = draw;

            if (serverGameState.PlayState.GambleModel.IsComplete)
            {
                // TotalWon changes only when the gamble ends. While it is open, TotalWon keeps the
                // draw result and nothing is paid.
                serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
            }

        }

        /// <summary>
        /// Returns a value in [minValue, maxValue) by taking four random bytes as a uint and
        /// reducing them modulo the range. maxValue must be greater than minValue; equal bounds
        /// make the modulus zero and throw DivideByZeroException.
        /// </summary>
        private int NextRandom(int minValue, int maxValue)
        {
            byte[] bytes = new byte[4];
            _rnd.GetBytes(bytes);
            uint value = BitConverter.ToUInt32(bytes, 0);
            return minValue + (int)(value % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Logs the hand and scores it. Paying types get a multiplier of the stake from the table
        /// below. The near-miss types (one from a royal, straight or flush) fall to the default
        /// with 0, so they carry hints but add nothing. Null means no pattern matched at all.
        /// </summary>
        private HandWin HandWinCheck(Card[] hand)
        {
            PrintCards(hand);
            HandWin handWin = GetHandWin(hand);
            if (handWin != null && handWin.HandType != HandType.None)
            {
                PrintHint(handWin.HandType.ToString(), handWin.Hints);
                decimal win = 0;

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
                    default:
                        win = 0;
                        break;
                }
                handWin.Win = win;
            }
            return handWin;
        }

        /// <summary>
        /// Tests patterns from strongest to weakest and returns the first match. Straight and flush
        /// are computed first because the royal flush, straight flush, flush and straight checks
        /// all need them. Hints hold the Reel value of each contributing card, and PrintHint
        /// matches these against positions 0-4.
        /// </summary>
        private HandWin GetHandWin(Card[] cards)
        {
            HandWin handWin = new HandWin();
            Card[] byRank = SortByRank(cards);
            Card[] bySuit = SortBySuit(cards);
            int[] straight = Straight(byRank);
            int[] flush = Flush(bySuit);
            if (straight != null && flush != null)
            {
                // byRank is ascending, so a straight flush whose lowest card is 10 must be
                // 10-J-Q-K-A. The ace-low straight flush has a lowest rank of 2 and scores as
                // StraightFlush.
                if (byRank[0].Rank == 10)
                {
                    handWin.HandType = HandType.RoyalFlush;
                    handWin.Hints = flush;
                    return handWin;
                }
                handWin.HandType = HandType.StraightFlush;
                handWin.Hints = flush;
                return handWin;
            }
            int[] fourOfAKind = FourOfAKind(byRank);
            if (fourOfAKind != null)
            {
                handWin.HandType = HandType.FourOfAKind;
                handWin.Hints = fourOfAKind;
                return handWin;
            }
            int[] fullHouse = FullHouse(byRank);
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
            int[] threeOfAKind;
            if ((threeOfAKind = ThreeOfAKind(byRank)) != null)
            {
                handWin.HandType = HandType.ThreeOfAKind;
                handWin.Hints = threeOfAKind;
                return handWin;
            }
            int[] twoPair;
            if ((twoPair = TwoPair(byRank)) != null)
            {
                handWin.HandType = HandType.TwoPair;
                handWin.Hints = twoPair;
                return handWin;
            }
            int[] highPair;
            if ((highPair = HighPair(byRank)) != null)
            {
                handWin.HandType = HandType.HighPair;
                handWin.Hints = highPair;
                return handWin;
            }
            int[] oneFromRoyal;
            // Works on the unsorted cards, since MatchMaker looks for specific ranks rather than
            // adjacent ones.
            if ((oneFromRoyal = OneFromRoyalFlush(cards)) != null)
            {
                handWin.HandType = HandType.OneFromRoyalFlush;
                handWin.Hints = oneFromRoyal;
                return handWin;
            }
            int[] straight4 = Straight4(byRank);
            int[] flush4 = Flush4(bySuit);

            // Four to a straight is reported before four to a flush when a hand has both.
            if (straight4 != null)
            {
                handWin.HandType = HandType.OneFromInsideStraight;
                handWin.Hints = straight4;
                return handWin;
            }
            if (flush4 != null)
            {
                handWin.HandType = HandType.OneFromFlush;
                handWin.Hints = flush4;
                return handWin;
            }

            return null;
        }

        /// <summary>
        /// Needs cards sorted ascending by rank. The outer loop runs only for i = 4, checking that
        /// ranks fall by one from the top card down. For 5-6-7-8-9, j walks 9, 8, 7, 6, 5. Any pair
        /// breaks the run.
        /// </summary>
        private int[] Straight(Card[] hand)
        {
            for (int i = 4; i >= 4; i--)
            {
                int[] holds = new int[5];
                int count = 0;
                for (int j = 0; j < 5; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Rank != hand[i].Rank - j) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 5) return holds;
            }
            // ace low: 2 3 4 5 A
            if (hand[0].Rank == 2 && hand[1].Rank == 3 && hand[2].Rank == 4 && hand[3].Rank == 5 && hand[4].Rank == 14)
                return new int[] { hand[3].Reel, hand[2].Reel, hand[1].Reel, hand[0].Reel, hand[4].Reel };
            // The ace-low case above reports the ace last, so its hints read 5, 4, 3, 2, A.
            return null;
        }

        /// <summary>
        /// Finds four consecutive ranks in sorted positions 1-4 or 0-3. For 3-5-6-7-8, the pass at
        /// i = 4 finds 8, 7, 6, 5.
        /// </summary>
        private int[] Straight4(Card[] hand)
        {
            for (int i = 4; i >= 3; i--)
            {
                int[] holds = new int[4];
                int count = 0;
                for (int j = 0; j < 4; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Rank != hand[i].Rank - j) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 4) return holds;
            }
            return null;
        }

        /// <summary>
        /// Same as Straight4 for three consecutive ranks ending at sorted position 4, 3 or 2.
        /// </summary>
        private int[] Straight3(Card[] hand)
        {
            for (int i = 4; i >= 2; i--)
            {
                int[] holds = new int[3];
                int count = 0;
                for (int j = 0; j < 3; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Rank != hand[i].Rank - j) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 3) return holds;
            }
            return null;
        }

        /// <summary>
        /// Needs cards sorted by suit first, so the hand is a flush exactly when all five share the
        /// suit of the last card.
        /// </summary>
        private int[] Flush(Card[] hand)
        {
            for (int i = 4; i >= 4; i--)
            {
                int[] holds = new int[5];
                int count = 0;
                for (int j = 0; j < 5; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Suit != hand[i].Suit) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 5) return holds;
            }
            return null;
        }

        /// <summary>
        /// With suit-sorted input, four cards of one suit sit next to each other in positions 1-4
        /// or 0-3.
        /// </summary>
        private int[] Flush4(Card[] hand)
        {
            for (int i = 4; i >= 3; i--)
            {
                int[] holds = new int[4];
                int count = 0;
                for (int j = 0; j < 4; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Suit != hand[i].Suit) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 4) return holds;
            }
            return null;
        }

        /// <summary>
        /// Same test for three cards of one suit ending at sorted position 4, 3 or 2.
        /// </summary>
        private int[] Flush3(Card[] hand)
        {
            for (int i = 4; i >= 2; i--)
            {
                int[] holds = new int[3];
                int count = 0;
                for (int j = 0; j < 3; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Suit != hand[i].Suit) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 3) return holds;
            }
            return null;
        }

        /// <summary>
        /// Rank-sorted input puts four equal ranks side by side, either at positions 1-4 or 0-3.
        /// </summary>
        private int[] FourOfAKind(Card[] hand)
        {
            for (int i = 4; i >= 3; i--)
            {
                int[] holds = new int[4];
                int count = 0;
                for (int j = 0; j < 4; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Rank != hand[i].Rank) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 4) return holds;
            }
            return null;
        }

        /// <summary>
        /// Run after FourOfAKind and FullHouse, so a match here means exactly three of a kind.
        /// </summary>
        private int[] ThreeOfAKind(Card[] hand)
        {
            for (int i = 4; i >= 2; i--)
            {
                int[] holds = new int[3];
                int count = 0;
                for (int j = 0; j < 3; j++)
                {
                    int cardIndex = i - j;
                    if (hand[cardIndex].Rank != hand[i].Rank) break;
                    count++;
                    holds[j] = hand[cardIndex].Reel;
                }
                if (count == 3) return holds;
            }
            return null;
        }

        /// <summary>
        /// With rank-sorted cards, two pair can only be AABBC, AACBB or CAABB. The inequality
        /// checks keep three of a kind out. For 3-3-7-9-9 the second branch holds positions 0, 1, 3
        /// and 4.
        /// </summary>
        private int[] TwoPair(Card[] cards)
        {
            int[] holds = new int[4];
            if (cards[0].Rank == cards[1].Rank)
            {
                if (cards[0].Rank != cards[2].Rank)
                {
                    if ((cards[2].Rank == cards[3].Rank) && (cards[2].Rank != cards[4].Rank))
                    {
                        holds[0] = cards[0].Reel;
                        holds[1] = cards[1].Reel;
                        holds[2] = cards[2].Reel;
                        holds[3] = cards[3].Reel;
                        return holds;
                    }
                    else if ((cards[3].Rank == cards[4].Rank) && (cards[3].Rank != cards[2].Rank))
                    {
                        holds[0] = cards[0].Reel;
                        holds[1] = cards[1].Reel;
                        holds[2] = cards[3].Reel;
                        holds[3] = cards[4].Reel;
                        return holds;
                    }
                }
            }
            else if ((cards[1].Rank == cards[2].Rank) &&
                (cards[3].Rank != cards[1].Rank) &&
                (cards[4].Rank == cards[3].Rank))
            {
                holds[0] = cards[1].Reel;
                holds[1] = cards[2].Reel;
                holds[2] = cards[3].Reel;
                holds[3] = cards[4].Reel;
                return holds;
            }
            return null;
        }

        /// <summary>
        /// Scans from the top so the highest adjacent pair of rank 11 or more wins. For 4-J-J-K-A
        /// it returns the two jacks. Pairs of 10 or lower do not count.
        /// </summary>
        private int[] HighPair(Card[] cards)
        {
            for (int i = 3; i >= 0; i--)
            {
                if ((cards[i].Rank >= 11) && (cards[i].Rank == cards[i + 1].Rank))
                {
                    int[] holds = new int[2];
                    holds[0] = cards[i].Reel;
                    holds[1] = cards[i + 1].Reel;
                    return holds;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts the run of equal ranks from the top card down, then the run that starts where it
        /// stopped, and accepts 3+2 or 2+3. For 5-5-5-K-K the first run is the two kings (i stops
        /// at 2), then the three fives.
        /// </summary>
        private int[] FullHouse(Card[] cards)
        {
            int pairCount = 0;
            int threeCount = 0;
            int i = 4;
            int j = i;
            for (; i >= 0; i--)
            {
                if (cards[i].Rank != cards[j].Rank) break;
                threeCount++;
            }
            // j moves to the first card that broke the top run, so the second loop compares
            // against that card's rank.
            j = i;
            for (; i >= 0; i--)
            {
                if (cards[i].Rank != cards[j].Rank) break;
                pairCount++;
            }
            if ((threeCount == 3 && pairCount == 2) ||
                (threeCount == 2 && pairCount == 3))
            {
                // A full house uses every card, so the hints are simply positions 0 to 4.
                return new int[] { 0, 1, 2, 3, 4 };
            }
            return null;
        }

        /// <summary>
        /// Looks up ranks 10 through 14 with MatchMaker and accepts only when five cards were
        /// matched and they share a suit.
        /// </summary>
        private int[] RoyalFlush(Card[] cards)
        {
            MatchMaker matchMaker = new MatchMaker(cards);
            matchMaker.FindRank(10);
            matchMaker.FindRank(11);
            matchMaker.FindRank(12);
            matchMaker.FindRank(13);
            matchMaker.FindRank(14);
            if (matchMaker.MatchingCards.Count == 5 && matchMaker.AreMatchingCardsTheSameSuit())
            {
                return matchMaker.GetHints();
            }
            return null;
        }

        /// <summary>
        /// Like RoyalFlush but needs exactly four of the five royal ranks in one suit.
        /// </summary>
        private int[] OneFromRoyalFlush(Card[] cards)
        {
            MatchMaker matchMaker = new MatchMaker(cards);
            matchMaker.FindRank(10);
            matchMaker.FindRank(11);
            matchMaker.FindRank(12);
            matchMaker.FindRank(13);
            matchMaker.FindRank(14);
            if (matchMaker.MatchingCards.Count == 4 && matchMaker.AreMatchingCardsTheSameSuit())
            {
                return matchMaker.GetHints();
            }
            return null;
        }

        /// <summary>
        /// Returns the position (0-4) of the first card with this rank and suit, or -1. It always
        /// reads five entries.
        /// </summary>
        private int FindCardInHand(Card[] hand, int rank, int suit)
        {
            for (int reel = 0; reel < 5; reel++)
            {
                if (hand[reel].Suit == suit)
                {
                    if (hand[reel].Rank == rank)
                    {
                        return reel;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds ascending rank order, ties broken by suit 1-4, by probing all 52 rank and suit
        /// pairs and copying each card found into a new Card. A rank outside 2-14 or a suit outside
        /// 1-4 is never found. If two cards share rank and suit, only the first is found and the
        /// trailing slots stay null.
        /// </summary>
        private Card[] SortByRank(Card[] hand)
        {
            Card[] cards = new Card[5];
            int index = 0;
            for (int rank = 2; rank <= 14; rank++)
            {
                for (int suit = 1; suit <= 4; suit++)
                {
                    int reel = FindCardInHand(hand, rank, suit);
                    if (reel >= 0)
                    {
                        cards[index] = new Card(hand[reel]);
                        // Stops once five cards are placed, so the remaining rank and suit pairs
                        // are not probed.
                        if (++index >= 5) return cards;
                    }
                }
            }
            return cards;
        }

        /// <summary>
        /// Same probing as SortByRank with the loops swapped: grouped by suit 1-4, ascending rank
        /// within each suit.
        /// </summary>
        private Card[] SortBySuit(Card[] hand)
        {
            Card[] cards = new Card[5];
            int index = 0;
            for (int suit = 1; suit <= 4; suit++)
            {
                for (int rank = 2; rank <= 14; rank++)
                {
                    int reel = FindCardInHand(hand, rank, suit);
                    if (reel >= 0)
                    {
                        cards[index] = new Card(hand[reel]);
                        if (++index >= 5) return cards;
                    }
                }
            }
            return cards;
        }

        /// <summary>
        /// Prints a console line with "^^" under each of the five positions whose index appears in
        /// hint, then the message.
        /// </summary>
        public void PrintHint(string msg, int[] hint)
        {
            for (int i = 0; i < 5; i++)
            {
                bool isHold = false;
                for (int j = 0; j < hint.Length; j++)
                {
                    if (hint[j] == i) { isHold = true; break; }
                }
                if (isHold) System.Console.Write("^^  ");
                else System.Console.Write("    ");
            }
            System.Console.WriteLine(" " + msg);
        }

        /// <summary>
        /// Writes each card's ToString output on one console line, separated by commas.
        /// </summary>
        public void PrintCards(Card[] cards)
        {
            for (int i = 0; i < cards.Length; i++)
            {
                System.Console.Write(String.Format("{0}, ", cards[i].ToString()));
            }
            System.Console.WriteLine();
        }
    }
}

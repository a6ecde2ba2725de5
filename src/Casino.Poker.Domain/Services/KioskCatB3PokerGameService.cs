/*
 * Runs a server-side five-card draw poker game with a double-or-nothing gamble, and answers XML
 * requests. ProcessRequest deserializes a GameRequest, and ProcessAction sends "ini" to
 * ProcessIni, which looks up the customer and resumes the stored state. It sends "play" to
 * ProcessPlay, which checks the step against the last stored Play, runs DoPlay and then writes a
 * Pact, the Play and the balance through ICasinoGameDal. DoPlay passes the client's action to
 * DoStart, DoDraw, DoGamble or DoCollect, then caps the win, decides whether to pay and updates
 * the compensation counters. GetHandWin rates hands on rank-sorted and suit-sorted copies, and
 * HandWinCheck turns the hand type into a multiplier of the stake. The fields _appPid and
 * _customer are overwritten by every request and read by the later steps of that request.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography;

using Casino.Domain.Entities;
using Casino.Domain.Objects;
using Casino.Domain.Helpers;
using Casino.Poker.Domain.Objects;
using Casino.Game.Dal;

namespace Casino.Poker.Domain.Services
{
    /// <summary>
    /// Per-request values live in fields rather than parameters, so overlapping calls on the same
    /// instance would share them.
    /// </summary>
    public class KioskCatB3PokerGameService : IPokerGameService
    {
        private ICasinoGameDal _casinoGameDal;
        /// <summary>
        /// Supplies Rtp, read as a percentage: DoPlay takes Rtp/100 of each stake off BaseComp.
        /// </summary>
        private ICasinoGameConfiguration _casinoGameConfiguration;

        /// <summary>
        /// Cryptographic generator behind NextRandom, which draws the gamble outcomes and the
        /// gamble card; the poker deal itself comes from Deck.Shuffle.
        /// </summary>
        private RandomNumberGenerator _rng = RandomNumberGenerator.Create();
        /// <summary>
        /// Set by ProcessRequest, then passed to GetLastPlay and stored as a new Play's AppNo, so
        /// stored plays are tied to this id.
        /// </summary>
        private string _appPid;
        /// <summary>
        /// Last deserialized request; only its Action and Payload are read, in ProcessRequest.
        /// </summary>
        private GameRequest _gameRequest = null;
        /// <summary>
        /// Customer loaded by ProcessIni or ProcessPlay; its CustNo and Balance feed the play
        /// checks and it is passed to NewPlay and UpdateBalance.
        /// </summary>
        private Customer _customer = null;

        /// <summary>
        /// When true, DoPlay caps a play's total win at MAX_WIN and MaxWinReached can end the play.
        /// </summary>
        public bool ClipWinnings { get;set; }

        public KioskCatB3PokerGameService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
        {
            _casinoGameDal = casinoGameDal;
            _casinoGameConfiguration = casinoGameConfiguration;
            Console.WriteLine("KioskCatB3PokerGameService: Rtp {0}", _casinoGameConfiguration.Rtp);

            // Winnings are capped by default; the public setter can turn the cap off after
            // construction.
            ClipWinnings = true;
        }

        /// <summary>
        /// Defaults to an Rtp of 80, so BaseComp loses 0.80 of every stake, for example 0.08 on a
        /// 0.10 stake.
        /// </summary>
        public KioskCatB3PokerGameService(ICasinoGameDal casinoGameDal) : this(casinoGameDal, new CasinoGameConfiguration() { Rtp = 80.0M })
        {
        }

        /// <summary>
        /// Takes and returns XML. The request's Payload is itself an XML string that the action
        /// handler deserializes, and the response Payload is serialized the same way inside the
        /// outer response. Exceptions from any step reach the caller unchanged.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            // Must be set before dispatch, because ProcessIni and ProcessPlay look up the last
            // play by customer number and this id.
            _appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);

            GameResponse gameResponse = ProcessAction(_gameRequest.Action, _gameRequest.Payload);

            return XmlHelper.SerializeObject<GameResponse>(gameResponse);
        }

        private GameResponse ProcessAction(string action, string payload)
        {
            // Action matching is exact and case-sensitive, so any other value, including null,
            // falls through to the throw below.
            switch (action)
            {
                case "ini":
                    return ProcessIni(payload);
                case "play":
                    return ProcessPlay(payload);
            }
            throw new Exception("Unknown action");
        }

        /// <summary>
        /// Answers the client's start-up call with fixed line stakes, the customer record and
        /// either a fresh empty state or the state saved with the last play, so an unfinished play
        /// can be resumed. It writes nothing to the data layer.
        /// </summary>
        private GameResponse ProcessIni(string payload)
        {
            // Deserialize the payload
            GameMessage gameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);

            // Get the customer
            _customer = _casinoGameDal.GetCustomer(gameMessage.Customer.CustNo);
            // An unknown customer number stops the request before any play data is read.
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameMessage returnMessage = new GameMessage();
            returnMessage.GameConfig = new GameConfig();
            // The stake options go to the client as one pipe-separated string.
            returnMessage.GameConfig.LineStakes = "0.050|0.100|0.200";
            returnMessage.Customer = _customer;

            // Get the last play
            Play lastPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);

            GameState returnGameState = null;
            // No previous play: empty PlayState and BaseGame objects are sent so the client gets a
            // complete structure to fill.
            if (lastPlay == null)
            {
                returnMessage.GameState = new GameState();
                returnMessage.GameState.PlayState = new PlayState();
                returnMessage.GameState.PlayState.BaseGame = new BaseGameModel();
            }
            else
            {
                // A stored play with no saved state cannot be resumed, so it raises an error
                // instead of starting fresh.
                if (lastPlay.GameState == null)
                {
                    throw new Exception("GameState Not Found");
                }

                // The state is returned exactly as last saved, whether or not that play is
                // complete.
                returnGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                returnMessage.GameState = returnGameState;
            }

            GameResponse returnResponse = new GameResponse();
            returnResponse.Action = "ini";
            // The GameMessage is serialized here, and ProcessRequest serializes the wrapping
            // response a second time.
            returnResponse.Payload = XmlHelper.SerializeObject<GameMessage>(returnMessage);
            return returnResponse;
        }

        /// <summary>
        /// Checks one play step against the customer's last stored play, runs it through DoPlay and
        /// saves the result. PlayId 0 opens a new Play and must be SpinReels. A non-zero PlayId
        /// continues the last play, which must match, belong to the customer and still be open. If
        /// the client sends no GameState, nothing is processed and the reply carries a null
        /// GameState.
        /// </summary>
        private GameResponse ProcessPlay(string payload)
        {
            // Deserialize the payload
            GameMessage gameMessage = XmlHelper.DeserializeObject<GameMessage>(payload);

            // Get the customer
            _customer = _casinoGameDal.GetCustomer(gameMessage.Customer.CustNo);
            if (_customer == null)
            {
                throw new ApplicationException("Unknown customer");
            }

            GameMessage returnMessage = null;
            GameState returnGameState = null;

            GameState clientGameState = gameMessage.GameState;
            // Without a client GameState this whole block is skipped, so no play, pact or balance
            // change happens.
            if (clientGameState != null)
            {
                PlayState playState = clientGameState.PlayState;
                if (playState == null)
                {
                    throw new Exception("PlayState Not Found");
                }

                // The server-side state comes from the last play. From the client's copy only the
                // action, stake fields, start code, play id and holds are used.
                Play lastPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);

                if (lastPlay != null)
                {
                    // Prior state is loaded even for a new play, so its CompState and GambleDraws
                    // history carry over into it.
                    returnGameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                }

                // Non-zero PlayId means the client continues an existing play, so it must be
                // exactly the customer's last one and still open.
                if (playState.PlayId != 0)
                {
                    if (lastPlay == null)
                    {
                        throw new ApplicationException(String.Format("Play {0} not found", playState.PlayId));
                    }

                    if (lastPlay.PlayId != playState.PlayId)
                    {
                        throw new ApplicationException(String.Format("Play {0} is not the last play", playState.PlayId));
                    }

                    if (lastPlay.CustNo != _customer.CustNo)
                    {
                        throw new ApplicationException("Mismatching CustNo");
                    }

                    if (lastPlay.IsComplete)
                    {
                        throw new ApplicationException(String.Format("Play {0} is already over", playState.PlayId));
                    }

                    // User has chosen a new stake
                    returnGameState.PlayState.Stake = playState.Stake;
                    returnGameState.PlayState.StakePerLine = playState.StakePerLine;
                    returnGameState.PlayState.Paylines = playState.Paylines;
                    // Staked starts here as the full client stake. DoStart sets it again from the
                    // client stake, while DoDraw, DoGamble and DoCollect set it to zero, so only a
                    // spin step ends up charging.
                    returnGameState.PlayState.Staked = playState.Stake;

                    // Continue playing the lastPlay
                    DoPlay(ref clientGameState, ref returnGameState);
                }
                else
                {
                    // New play record. NewPlay receives it before the action is checked, and the
                    // PlayId read from it afterwards is whatever NewPlay leaves on the object.
                    lastPlay = new Play();
                    lastPlay.CustNo = _customer.CustNo;
                    lastPlay.AppNo = _appPid;
                    lastPlay.WhenStartedUtc = DateTime.UtcNow;
                    lastPlay.IsComplete = false;
                    lastPlay.State = "Start";

                    _casinoGameDal.NewPlay(_customer, lastPlay);

                    // Only a spin may open a play; any other action with PlayId 0 throws after the
                    // Play has already gone to NewPlay.
                    if (playState.Action == "SpinReels")
                    {
                        // First play for this customer and app: a fresh CompState is created so
                        // the compensation counters start from their initial values.
                        if (returnGameState == null)
                        {
                            returnGameState = new GameState();
                            returnGameState.CompState = new CompState();
                        }

                        // A fresh PlayState for each new play drops the previous play's totals and
                        // gamble model, while CompState and GambleDraws are kept.
                        returnGameState.PlayState = new PlayState();
                        returnGameState.PlayState.StartCode = playState.StartCode;
                        returnGameState.PlayState.PlayId = lastPlay.PlayId;

                        // Seeds the gamble history with two draws when it is empty. DoGamble later
                        // appends to it and keeps at most 13 entries.
                        if (returnGameState.GambleDraws == null || returnGameState.GambleDraws.Count == 0)
                        {
                            returnGameState.GambleDraws = new List<Draw>();
                            returnGameState.GambleDraws.Add(new Draw(2, 1));
                            returnGameState.GambleDraws.Add(new Draw(3, 1));
                        }

                        // DoPlay sees the client's SpinReels action and deals using the client's
                        // stake and start code.
                        DoPlay(ref clientGameState, ref returnGameState);
                    }
                    else
                    {
                        throw new ApplicationException(String.Format("Invalid Action {0}", playState.Action));
                    }
                }

                // Funds are checked after DoPlay has set Staked for this step and before anything
                // is written for it. Non-spin steps have Staked 0, so they pass unless the balance
                // is below zero.
                if (_customer.Balance < returnGameState.PlayState.Staked)
                {
                    throw new ApplicationException("Not enough funds");
                }

                // The Play record follows the PlayState: once DoPlay marks the play complete, the
                // record is closed here and ended after the updates below.
                if (returnGameState.PlayState.IsComplete)
                {
                    lastPlay.State = "Complete";
                    lastPlay.IsComplete = true;
                }

                // Each step is written as a Pact holding the amount staked, the amount won in this
                // step and the full serialized state. That state also becomes the Play's saved
                // GameState for the next request.
                Pact nextPact = new Pact();
                nextPact.PlayId = lastPlay.PlayId;
                nextPact.CustNo = lastPlay.CustNo;
                nextPact.AppNo = lastPlay.AppNo;
                nextPact.Vtp = returnGameState.PlayState.Staked;
                nextPact.Vtw = returnGameState.PlayState.Won;
                nextPact.Data = XmlHelper.SerializeObject<GameState>(returnGameState);

                // The PactId copied next is whatever InsertPact leaves on the pact object.
                _casinoGameDal.InsertPact(nextPact);
                lastPlay.PactId = nextPact.PactId;
                lastPlay.GameState = nextPact.Data;

                _casinoGameDal.UpdatePlay(lastPlay);
                // The balance change uses Staked and Paid. Paid is non-zero only on the step where
                // DoPlay pays out the play's whole TotalWon.
                _casinoGameDal.UpdateBalance(_customer, lastPlay, returnGameState.PlayState.Staked, returnGameState.PlayState.Paid);

                if (lastPlay.IsComplete)
                {
                    _casinoGameDal.EndPlay(lastPlay);
                }
            }

            // The reply carries the customer object loaded at the start of this request and the
            // server state, or a null state when the client sent none.
            returnMessage = new GameMessage();
            returnMessage.Customer = _customer;
            returnMessage.GameState = returnGameState;

            GameResponse returnResponse = new GameResponse();
            returnResponse.Action = "play";
            returnResponse.Payload = XmlHelper.SerializeObject<GameMessage>(returnMessage);
            return returnResponse;
        }

        /// <summary>
        /// Cap on a play's TotalWon while ClipWinnings is on. The royal flush multiplier is also
        /// 250, so with TotalStaked at 1.00 that hand alone reaches the cap.
        /// </summary>
        private const decimal MAX_WIN = 250.0M;
        /// <summary>
        /// Returns true once totalWin is at or above MAX_WIN, and always false when ClipWinnings is
        /// off. DoPlay uses it to end a play that has no gamble in progress.
        /// </summary>
        private bool MaxWinReached(decimal totalWin)
        {
            if (!ClipWinnings)
            {
                return false;
            }

            return (totalWin >= MAX_WIN);
        }

        /// <summary>
        /// Returns an integer in [minValue, maxValue) from the cryptographic generator, so
        /// NextRandom(0, 100) gives 0 to 99 and NextRandom(2, 15) gives 2 to 14. Raw values at or
        /// above the largest multiple of range that fits in a uint are rejected and redrawn, so
        /// every result is equally likely.
        /// </summary>
        private int NextRandom(int minValue, int maxValue)
        {
            uint range = (uint)(maxValue - minValue);
            // Equal bounds leave only one possible value, and returning early also avoids a modulo
            // by zero below.
            if (range == 0)
            {
                return minValue;
            }

            byte[] buffer = new byte[4];
            // For range 100, uint.MaxValue % 100 is 95, so limit is 4294967200, a whole multiple
            // of 100; each accepted value then maps onto 0..99 equally often.
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;
            do
            {
                _rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            }
            while (value >= limit);

            return (int)(minValue + value % range);
        }

        /// <summary>
        /// Runs one step of a play on the server state. It resets the step's Won and Paid, applies
        /// the client's action, caps the win, adds to the totals, decides whether the play pays and
        /// ends, then updates CompState. An action matching none of the branches changes nothing
        /// beyond those resets and the bookkeeping. It throws if the stored play is already
        /// complete.
        /// </summary>
        public void DoPlay(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.IsComplete)
            {
                throw new ApplicationException("Play is complete");
            }

            serverGameState.PlayState.Won = 0M;
            serverGameState.PlayState.Paid = 0M;

            // GambleRed and GambleBlack share DoGamble, which reads the client action itself to
            // choose the suit of the card it shows.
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

            // Won is cut so that TotalWon never passes MAX_WIN. Example: TotalWon 200 and a step
            // Won of 80 give 280, which is over 250, so Won becomes 50 and TotalWon ends at
            // exactly 250.
            if (ClipWinnings && serverGameState.PlayState.TotalWon + serverGameState.PlayState.Won > MAX_WIN)
            {
                serverGameState.PlayState.Won = MAX_WIN - serverGameState.PlayState.TotalWon;
            }

            // Update total win
            serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;
            // Update total staked
            serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;

            // Ready to pay?
            bool paying = false;
            // Payout order: an open gamble waits and a finished gamble pays. Without a gamble,
            // reaching MAX_WIN pays. After a draw, a win above 0 and up to 125 opens a gamble, and
            // any other total, including 0, pays. A spin step below the cap leaves the play open
            // for the draw.
            if (serverGameState.PlayState.GambleModel != null)
            {
                if (serverGameState.PlayState.GambleModel.IsComplete)
                {
                    paying = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }
            else if (MaxWinReached(serverGameState.PlayState.TotalWon))
            {
                paying = true;
                serverGameState.PlayState.IsComplete = true;
            }
            else if (serverGameState.PlayState.Action == "DrawCards")
            {
                bool gambling = true;
                // Example: a TotalWon of 0.60 after the draw opens a gamble on 0.60, while a
                // TotalWon of 0 or 130 pays at once.
                if (serverGameState.PlayState.TotalWon <= 0.0M || serverGameState.PlayState.TotalWon > 125.0M)
                {
                    gambling = false;
                }

                if (gambling)
                {
                    GambleModel gambleModel = new GambleModel();
                    // InitialWin and CurrentWin both start at the play's TotalWon; DoGamble then
                    // doubles or zeroes CurrentWin.
                    gambleModel.InitialWin = gambleModel.CurrentWin = serverGameState.PlayState.TotalWon;
                    serverGameState.PlayState.GambleModel = gambleModel;
                }
                else
                {
                    paying = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }

            if (paying)
            {
                // The whole TotalWon is paid in a single step, and TotalPaid grows by that amount.
                serverGameState.PlayState.Paid = serverGameState.PlayState.TotalWon;
                serverGameState.PlayState.TotalPaid += serverGameState.PlayState.Paid;
            }

            // Check at completion: everything won must have been paid exactly once. A mismatch
            // throws, so nothing from this step reaches InsertPact, UpdatePlay or UpdateBalance.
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

            // CompState keeps running totals across plays; Vtp and Vtw add this step's stake and
            // payout.
            if (serverGameState.CompState != null)
            {
                // Update compensation states
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Paid;

                // BaseComp goes down by Rtp percent of each stake and up by each payout. Example
                // with Rtp 80: a 0.10 stake takes off 0.08 and a later payout of 0.60 adds 0.60, a
                // net +0.52 from those two steps.
                serverGameState.CompState.BaseComp -= _casinoGameConfiguration.Rtp / 100.0M * serverGameState.PlayState.Staked;
                serverGameState.CompState.BaseComp += serverGameState.PlayState.Paid;
                Console.WriteLine("Rtp: {0}", _casinoGameConfiguration.Rtp);
                Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);

                // Update pslw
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
        /// Deals the opening five cards for a SpinReels step and rates them. The stake must be
        /// positive, and it becomes both Stake and Staked for this step. The deal comes from a new
        /// Deck shuffled with the client's PlayId and dealt with the client's StartCode.
        /// </summary>
        private void DoStart(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (clientGameState.PlayState.Stake <= 0M)
            {
                throw new ApplicationException(String.Format("Invalid Stake {0}", clientGameState.PlayState.Stake));
            }

            serverGameState.PlayState.Action = "SpinReels";
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0M;

            // tries goes up once per pass. Each branch of the CompState test at the end of the
            // loop sets found, so the loop ends after its first pass whatever BaseComp holds.
            int tries = 0;
            bool found = false;
            int startCode = clientGameState.PlayState.StartCode;

            while (!found)
            {
                tries++;

                // Reset hand win
                decimal win = 0.0M;

                // Reset base game and return it to client
                // Following needed to return most recent base game to client for testing puroses
                serverGameState.PlayState.BaseGame = new BaseGameModel();

                // The deck is stored on the base game so that DoDraw can take replacement cards
                // from the same deck.
                Deck deck = new Deck();
                deck.Shuffle(clientGameState.PlayState.PlayId);
                serverGameState.PlayState.BaseGame.Deck = deck;

                Hand hand = new Hand();
                hand.Cards = deck.GetCardsToDeal(startCode);
                serverGameState.PlayState.BaseGame.Hand = hand;

                // HandWinCheck returns a multiplier, which is scaled by TotalStaked as it stands
                // before this step's Staked is added; DoPlay adds it only after DoStart returns.
                HandWin handWin = HandWinCheck(hand.Cards);
                if (handWin != null)
                {
                    // Example: a FullHouse multiplier of 10 with TotalStaked 0.20 gives a win of
                    // 2.00.
                    handWin.Win = handWin.Win * serverGameState.PlayState.TotalStaked;
                    win += handWin.Win;

                    // Place hint on response for testing
                    serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
                }

                // Update base game win with hand win
                serverGameState.PlayState.BaseGame.Win = win;

                // Update play state
                serverGameState.PlayState.Won = win;

                // BaseComp is tested against -125 and 125 here, but every branch ends the loop the
                // same way.
                if (serverGameState.CompState == null)
                {
                    found = true;
                }
                else if (serverGameState.CompState.BaseComp <= -125.00M)
                {
                    found = true;
                }
                else if (serverGameState.CompState.BaseComp >= 125M)
                {
                    found = true;
                }
                else
                {
                    found = true;
                }
            }
        }

        /// <summary>
        /// Replaces the unheld cards for a DrawCards step and rates the final hand. The step stakes
        /// nothing, so Staked is 0. The win is the hand multiplier times TotalStaked, which by now
        /// includes the spin's stake. It reads the deck and hand saved on the server's base game
        /// and the holds from the client's base game.
        /// </summary>
        private void DoDraw(ref GameState clientGameState, ref GameState serverGameState)
        {
            serverGameState.PlayState.Action = "DrawCards";
            serverGameState.PlayState.Staked = 0.00M;
            serverGameState.PlayState.Won = 0.0M;

            int tries = 0;
            bool found = false;
            int startCode = clientGameState.PlayState.StartCode;

            while (!found)
            {
                tries++;

                // Reset play state win
                decimal win = 0M;

                // The deck saved by DoStart is shuffled again with the client's PlayId before the
                // draw.
                Deck deck = serverGameState.PlayState.BaseGame.Deck;
                deck.Shuffle(clientGameState.PlayState.PlayId);

                Hand hand = new Hand();
                // GetCardsToDraw receives the start code, the dealt cards and the client's holds.
                // The result replaces the stored hand, so any later draw would start from the
                // drawn hand.
                hand.Cards = deck.GetCardsToDraw(startCode,
                    serverGameState.PlayState.BaseGame.Hand.Cards,
                    clientGameState.PlayState.BaseGame.Hand.Holds);

                serverGameState.PlayState.BaseGame.Hand = hand;

                HandWin handWin = HandWinCheck(hand.Cards);
                if (handWin != null)
                {
                    // Example: a Flush multiplier of 6 with TotalStaked 0.10 gives 0.60.
                    handWin.Win = handWin.Win * serverGameState.PlayState.TotalStaked;
                    win += handWin.Win;

                    // Place hint on response for testing
                    serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
                }

                // Update base game win with hand win
                serverGameState.PlayState.BaseGame.Win = win;

                // Update play state
                serverGameState.PlayState.Won = win;

                // As in DoStart, every branch sets found, so the loop makes a single pass.
                if (serverGameState.CompState == null)
                {
                    found = true;
                }
                else if (serverGameState.CompState.BaseComp <= -125.00M)
                {
                    found = true;
                }
                else if (serverGameState.CompState.BaseComp >= 125M)
                {
                    found = true;
                }
                else
                {
                    found = true;
                }
            }
        }

        /// <summary>
        /// Ends an open gamble by banking CurrentWin: TotalWon is replaced by it, and DoPlay then
        /// sees the completed gamble model and pays TotalWon. Throws when there is no gamble or it
        /// is already over.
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
            // Collecting stakes and wins nothing in this step; the amount arrives through TotalWon
            // instead.
            serverGameState.PlayState.Staked = 0.00M;
            serverGameState.PlayState.Won = 0.00M;
            
            // Mark gamble as Over
            serverGameState.PlayState.GambleModel.IsComplete = true;
            serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
        }

        /// <summary>
        /// Plays one double-or-nothing round on the open gamble. A win doubles CurrentWin, and a
        /// loss sets it to 0 and ends the gamble. The card shown to the client agrees with the
        /// outcome through its suit. When the gamble ends, TotalWon is overwritten with CurrentWin,
        /// so DoPlay pays that amount.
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

            serverGameState.PlayState.Staked = 0.00M;
            serverGameState.PlayState.Won = 0.00M;

            // Win chance in percent: NextRandom(0, 100) < prob wins on 50 of the 100 equally
            // likely values, or on 47 when BaseComp is 125 or more.
            int prob = 50;

            if (serverGameState.CompState.BaseComp >= 125.00M)
            {
                prob = 47;
            }

            Draw draw = null;

            if (NextRandom(0, 100) < prob)
            {
                serverGameState.PlayState.GambleModel.GambleWon = true;

                // Example: CurrentWin 0.60 becomes 1.20. Starting from 80 it becomes 160, which
                // reaches 125 and ends the gamble.
                serverGameState.PlayState.GambleModel.CurrentWin *= 2.0M;

                // clip gamble
                if (serverGameState.PlayState.GambleModel.CurrentWin >= 125.00M)
                {
                    serverGameState.PlayState.GambleModel.IsComplete = true;
                }

                int suit = 0;
                // The shown suit follows the pick: a winning GambleRed shows suit 1 or 3, a
                // winning GambleBlack shows suit 2 or 4, each with an even chance.
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    suit = NextRandom(0, 100) < 50 ? 1 : 3;
                }
                else
                {
                    suit = NextRandom(0, 100) < 50 ? 2 : 4;
                }

                // The card's rank is drawn from 2 to 14, because NextRandom excludes its upper
                // bound.
                draw = new Draw(NextRandom(2, 15), suit);
            }
            else
            {
                // A loss zeroes CurrentWin and ends the gamble. The card shows a suit from the
                // other pair: 2 or 4 for GambleRed, 1 or 3 for GambleBlack.
                serverGameState.PlayState.GambleModel.GambleWon = false;
                serverGameState.PlayState.GambleModel.CurrentWin = 0;
                serverGameState.PlayState.GambleModel.IsComplete = true;

                int suit = 0;
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    suit = NextRandom(0, 100) < 50 ? 2 : 4;
                }
                else
                {
                    suit = NextRandom(0, 100) < 50 ? 1 : 3;
                }
                draw = new Draw(NextRandom(2, 15), suit);
            }

            // Add draw to history
            serverGameState.GambleDraws.Add(draw);

            // Clip history to last 13 draws
            while (serverGameState.GambleDraws.Count > 13)
            {
                // Oldest draws are removed from the front, so the list keeps the 13 most recent.
                serverGameState.GambleDraws.RemoveAt(0);
            }

            // Add last draw to game state
            serverGameState.PlayState.GambleModel.Draw = draw;

            // Did we finish gamble with the win
            if (serverGameState.PlayState.GambleModel.IsComplete)
            {
                // TotalWon is set here, not added to, so a lost gamble leaves TotalWon 0 and
                // DoPlay pays 0.
                serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
            }
        }

        /// <summary>
        /// Logs the hand, classifies it with GetHandWin and sets Win to the pay multiplier for
        /// paying types, from 1 for a high pair up to 250 for a royal flush. The near-miss types
        /// are not in the table, so they come back with Win 0 and callers add nothing. Returns null
        /// when GetHandWin finds no pattern.
        /// </summary>
        private HandWin HandWinCheck(Card[] cards)
        {
            PrintCards(cards);

            HandWin handWin = GetHandWin(cards);
            if (handWin != null && handWin.HandType != HandType.None)
            {
                PrintHint(handWin.HandType.ToString(), handWin.Hints);

                decimal win = 0.0M;
                switch (handWin.HandType)
                {
                    case HandType.RoyalFlush:
                        win = 250.00M;
                        break;
                    case HandType.StraightFlush:
                        win = 50.00M;
                        break;
                    case HandType.FourOfAKind:
                        win = 25.00M;
                        break;
                    case HandType.FullHouse:
                        win = 10.00M;
                        break;
                    case HandType.Flush:
                        win = 6.00M;
                        break;
                    case HandType.Straight:
                        win = 4.00M;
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
        /// Classifies five cards from the best hand down and returns the first match, with the reel
        /// positions involved as Hints. Straights, kinds, pairs and full houses are tested on a
        /// rank-sorted copy and flushes on a suit-sorted copy. OneFromRoyalFlush works on the cards
        /// as dealt. After the paying hands it also reports four-card near misses, and null means
        /// no pattern at all.
        /// </summary>
        private HandWin GetHandWin(Card[] cards)
        {
            HandWin handWin = new HandWin();

            Card[] rankCards = SortByRank(cards);
            Card[] suitCards = SortBySuit(cards);

            int[] straight = Straight(rankCards);
            int[] flush = Flush(suitCards);

            // Straight plus flush with a lowest card of 10 can only be 10 to Ace, a royal flush.
            // The ace-low straight has 2 as its lowest sorted card, so it is reported as
            // StraightFlush.
            if (straight != null && flush != null)
            {
                if (rankCards[0].Rank == 10)
                {
                    handWin.HandType = HandType.RoyalFlush;
                    handWin.Hints = flush;
                    return handWin;
                }

                handWin.HandType = HandType.StraightFlush;
                handWin.Hints = flush;
                return handWin;
            }

            // Each test returns at once, so a hand that also fits a lower type, such as a full
            // house also matching three of a kind, is reported only as the higher one.
            int[] fourOfAKindHand = FourOfAKind(rankCards);
            if (fourOfAKindHand != null)
            {
                handWin.HandType = HandType.FourOfAKind;
                handWin.Hints = fourOfAKindHand;
                return handWin;
            }

            int[] fullHouse = FullHouse(rankCards);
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

            int[] threeOfAKind = null;
            if ((threeOfAKind = ThreeOfAKind(rankCards)) != null)
            {
                handWin.HandType = HandType.ThreeOfAKind;
                handWin.Hints = threeOfAKind;
                return handWin;
            }

            int[] twoPairHand = null;
            if ((twoPairHand = TwoPair(rankCards)) != null)
            {
                handWin.HandType = HandType.TwoPair;
                handWin.Hints = twoPairHand;
                return handWin;
            }

            int[] highPairHand = null;
            if ((highPairHand = HighPair(rankCards)) != null)
            {
                handWin.HandType = HandType.HighPair;
                handWin.Hints = highPairHand;
                return handWin;
            }

            // OneFromRoyalFlush is tried before the four-card straight and flush tests, so it is
            // the one reported when several near misses apply.
            int[] oneFromRoyalFlush = null;
            if ((oneFromRoyalFlush = OneFromRoyalFlush(cards)) != null)
            {
                handWin.HandType = HandType.OneFromRoyalFlush;
                handWin.Hints = oneFromRoyalFlush;
                return handWin;
            }

            int[] straight4 = Straight4(rankCards);
            int[] flush4 = Flush4(suitCards);

            // Straight4 is checked before Flush4, so a hand fitting both reports
            // OneFromInsideStraight.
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
        /// Expects a rank-sorted hand. The loop makes one pass, since idx only takes 4, and walks
        /// down from the top card, requiring each rank to be exactly one below the one before.
        /// Hints list reel positions from highest rank to lowest. Example: 5 6 7 8 9 matches, while
        /// 5 6 6 7 8 breaks at the pair.
        /// </summary>
        private int[] Straight(Card[] hand)
        {
            for (int idx = 4; idx >= 4; idx--)
            {
                int[] hints = new int[5];
                int matches = 0;
                for (int jdx = 0; jdx < 5; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Rank != hand[idx].Rank - jdx)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 5)
                {
                    return hints;
                }
            }

            // ace low: 2 3 4 5 A
            if (hand[0].Rank == 2 && hand[1].Rank == 3 && hand[2].Rank == 4 && hand[3].Rank == 5 && hand[4].Rank == 14)
            {
                // The ace sorts last with rank 14, so the ace-low straight is checked separately,
                // and the ace is listed last in the hints after 5, 4, 3 and 2.
                return new int[] { hand[3].Reel, hand[2].Reel, hand[1].Reel, hand[0].Reel, hand[4].Reel };
            }

            return null;
        }

        /// <summary>
        /// Looks for four consecutive ranks ending at the top card or at the fourth card of a
        /// rank-sorted hand. Example: 3 5 6 7 8 matches from the top, and 5 6 7 8 K matches on the
        /// lower four. The ace does not count as low here.
        /// </summary>
        private int[] Straight4(Card[] hand)
        {
            for (int idx = 4; idx >= 3; idx--)
            {
                int[] hints = new int[4];
                int matches = 0;
                for (int jdx = 0; jdx < 4; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Rank != hand[idx].Rank - jdx)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 4)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// Same downward walk for three consecutive ranks, in a run ending at position 4, 3 or 2.
        /// </summary>
        private int[] Straight3(Card[] hand)
        {
            for (int idx = 4; idx >= 2; idx--)
            {
                int[] hints = new int[3];
                int matches = 0;
                for (int jdx = 0; jdx < 3; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Rank != hand[idx].Rank - jdx)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 3)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// Expects a suit-sorted hand and compares all five cards with the last card's suit; hints
        /// list reel positions from last to first.
        /// </summary>
        private int[] Flush(Card[] hand)
        {
            for (int idx = 4; idx >= 4; idx--)
            {
                int[] hints = new int[5];
                int matches = 0;
                for (int jdx = 0; jdx < 5; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Suit != hand[idx].Suit)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 5)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// In a suit-sorted hand, four cards of one suit sit at positions 1 to 4 or 0 to 3, so
        /// checking runs ending at index 4 and at index 3 covers both cases.
        /// </summary>
        private int[] Flush4(Card[] hand)
        {
            for (int idx = 4; idx >= 3; idx--)
            {
                int[] hints = new int[4];
                int matches = 0;
                for (int jdx = 0; jdx < 4; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Suit != hand[idx].Suit)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 4)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// Three same-suit cards in a run ending at index 4, 3 or 2 of a suit-sorted hand.
        /// </summary>
        private int[] Flush3(Card[] hand)
        {
            for (int idx = 4; idx >= 2; idx--)
            {
                int[] hints = new int[3];
                int matches = 0;
                for (int jdx = 0; jdx < 3; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Suit != hand[idx].Suit)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 3)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// In a rank-sorted hand, four equal ranks sit at positions 1 to 4 or 0 to 3; the first run
        /// found is returned.
        /// </summary>
        private int[] FourOfAKind(Card[] hand)
        {
            for (int idx = 4; idx >= 3; idx--)
            {
                int[] hints = new int[4];
                int matches = 0;
                for (int jdx = 0; jdx < 4; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Rank != hand[idx].Rank)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 4)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks runs of three equal ranks ending at 4, 3 and 2. A full house or four of a kind
        /// also matches, which is why GetHandWin tests those first.
        /// </summary>
        private int[] ThreeOfAKind(Card[] hand)
        {
            for (int idx = 4; idx >= 2; idx--)
            {
                int[] hints = new int[3];
                int matches = 0;
                for (int jdx = 0; jdx < 3; jdx++)
                {
                    int card = idx - jdx;
                    if (hand[card].Rank != hand[idx].Rank)
                    {
                        break;
                    }

                    matches++;
                    hints[jdx] = hand[card].Reel;
                }

                if (matches == 3)
                {
                    return hints;
                }
            }

            return null;
        }

        /// <summary>
        /// On a rank-sorted hand, accepts the three layouts AABBx, AAxBB and xAABB and returns the
        /// four paired reel positions. The inequality tests reject a pair that touches a third
        /// equal card; those hands are full houses or trips, which GetHandWin finds earlier.
        /// </summary>
        private int[] TwoPair(Card[] cards)
        {
            int[] hints = new int[4];

            if (cards[0].Rank == cards[1].Rank)
            {
                if (cards[0].Rank != cards[2].Rank)
                {
                    if (cards[2].Rank == cards[3].Rank && cards[2].Rank != cards[4].Rank)
                    {
                        hints[0] = cards[0].Reel;
                        hints[1] = cards[1].Reel;
                        hints[2] = cards[2].Reel;
                        hints[3] = cards[3].Reel;
                        return hints;
                    }
                    else if (cards[3].Rank == cards[4].Rank && cards[3].Rank != cards[2].Rank)
                    {
                        hints[0] = cards[0].Reel;
                        hints[1] = cards[1].Reel;
                        hints[2] = cards[3].Reel;
                        hints[3] = cards[4].Reel;
                        return hints;
                    }
                }
            }
            else
            {
                if (cards[1].Rank == cards[2].Rank)
                {
                    if (cards[3].Rank != cards[1].Rank)
                    {
                        if (cards[4].Rank == cards[3].Rank)
                        {
                            hints[0] = cards[1].Reel;
                            hints[1] = cards[2].Reel;
                            hints[2] = cards[3].Reel;
                            hints[3] = cards[4].Reel;
                            return hints;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Scans down from the top of a rank-sorted hand for the highest adjacent pair of rank 11
        /// or more. Example: 4 9 J J K gives the reels of the two jacks, since the J–K comparison
        /// at idx 3 fails first.
        /// </summary>
        private int[] HighPair(Card[] cards)
        {
            for (int idx = 3; idx >= 0; idx--)
            {
                if (cards[idx].Rank >= 11)
                {
                    if (cards[idx].Rank == cards[idx + 1].Rank)
                    {
                        int[] pairHand = new int[2];
                        pairHand[0] = cards[idx].Reel;
                        pairHand[1] = cards[idx + 1].Reel;
                        return pairHand;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts the run of equal ranks from the top, then the run that starts where the first one
        /// stopped; a 3-and-2 or 2-and-3 split is a full house. Example: 5 5 9 9 9 gives high 3 and
        /// low 2. The hints are the literal positions 0 to 4 rather than Reel values, so all five
        /// cards are marked.
        /// </summary>
        private int[] FullHouse(Card[] cards)
        {
            int low = 0;
            int high = 0;

            int index = 4;

            int last = index;

            for (; index >= 0; index--)
            {
                if (cards[index].Rank != cards[last].Rank)
                {
                    break;
                }
                high++;
            }

            // last moves to the first card outside the top run, so the second loop measures the
            // next run.
            last = index;

            for (; index >= 0; index--)
            {
                if (cards[index].Rank != cards[last].Rank)
                {
                    break;
                }
                low++;
            }

            if (high == 3 && low == 2)
            {
                return new int[] { 0, 1, 2, 3, 4 };
            }
            else if (high == 2 && low == 3)
            {
                return new int[] { 0, 1, 2, 3, 4 };
            }

            return null;
        }

        /// <summary>
        /// Searches ranks 10 to 14 with a MatchMaker and returns its hints only when MatchingCards
        /// holds five entries and AreMatchingCardsTheSameSuit is true.
        /// </summary>
        private int[] RoyalFlush(Card[] cards)
        {
            MatchMaker mm = new MatchMaker(cards);
            mm.FindRank(10); // Ten
            mm.FindRank(11); // Jack
            mm.FindRank(12); // Queen
            mm.FindRank(13); // King
            mm.FindRank(14); // Ace
            if (mm.MatchingCards.Count == 5 && mm.AreMatchingCardsTheSameSuit()) // we have a flush
            {
                return mm.GetHints();
            }
            return null;
        }

        /// <summary>
        /// Same search, but four matches are required; GetHandWin calls it on the cards in dealt
        /// order.
        /// </summary>
        private int[] OneFromRoyalFlush(Card[] cards)
        {
            MatchMaker mm = new MatchMaker(cards);
            mm.FindRank(10); // Ten
            mm.FindRank(11); // Jack
            mm.FindRank(12); // Queen
            mm.FindRank(13); // King
            mm.FindRank(14); // Ace
            if (mm.MatchingCards.Count == 4 && mm.AreMatchingCardsTheSameSuit()) // we have a flush
            {
                return mm.GetHints();
            }
            return null;
        }

        /// <summary>
        /// Linear search of the first five cards for an exact rank and suit; returns the index
        /// found, or -1.
        /// </summary>
        private int FindCardInHand(Card[] hand, int rank, int suit)
        {
            for (int idx = 0; idx < 5; idx++)
            {
                if (hand[idx].Suit == suit && hand[idx].Rank == rank)
                {
                    return idx;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a rank-ascending copy by probing every rank 2 to 14 and each suit 1 to 4, so
        /// equal ranks are ordered by suit. Cards are copied with Card's copy constructor, so the
        /// hints come from the copies' Reel values. It stops after five finds; if fewer than five
        /// distinct rank-suit pairs exist, the remaining slots stay null.
        /// </summary>
        private Card[] SortByRank(Card[] hand)
        {
            Card[] sortedHand = new Card[5];

            int sortedIndex = 0;

            // For every rank (Two to Ace)
            for (int rankIndex = 2; rankIndex <= 14; rankIndex++)
            {
                // For each suit (Clubs, Diamonds, Hearts, Spades)
                for (int suitIndex = 1; suitIndex <= 4; suitIndex++)
                {
                    // See if that rank/suit is in the Hand
                    int idx = FindCardInHand(hand, rankIndex, suitIndex);

                    // Found it in the Hand
                    if (idx >= 0)
                    {
                        Card card = new Card(hand[idx]);
                        // Add it to sorted hand[]
                        sortedHand[sortedIndex] = card;
                        // Advance
                        if (++sortedIndex >= 5)
                        {
                            return sortedHand;
                        }
                    }
                }
            }

            return sortedHand;
        }

        /// <summary>
        /// Same probe with suit as the outer loop, giving the suit-then-rank order that the flush
        /// tests rely on.
        /// </summary>
        private Card[] SortBySuit(Card[] hand)
        {
            Card[] sortedHand = new Card[5];

            int sortedIndex = 0;

            // For every suit (Clubs, Diamonds, Hearts, Spades)
            for (int suitIndex = 1; suitIndex <= 4; suitIndex++)
            {
                // For every rank (Two to Ace)
                for (int rankIndex = 2; rankIndex <= 14; rankIndex++)
                {
                    // See if that rank/suit is in the Hand
                    int idx = FindCardInHand(hand, rankIndex, suitIndex);

                    // Found it in the Hand
                    if (idx >= 0)
                    {
                        Card card = new Card(hand[idx]);
                        // Add it to sorted hand[]
                        sortedHand[sortedIndex] = card;
                        // Advance
                        if (++sortedIndex >= 5)
                        {
                            return sortedHand;
                        }
                    }
                }
            }

            return sortedHand;
        }
        
        /// <summary>
        /// Writes a marker line under the five printed card positions: ^^ where a hint value equals
        /// that position, blanks elsewhere, then the message.
        /// </summary>
        public void PrintHint(string msg, int[] hint)
        {
            for (int idx = 0; idx < 5; idx++)
            {
                bool found = false;
                for (int jdx = 0; jdx < hint.Length; jdx++)
                {
                    if (hint[jdx] == idx)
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
        /// Writes each card's ToString on one console line; HandWinCheck calls it before every
        /// classification.
        /// </summary>
        public void PrintCards(Card[] cards)
        {
            for (int idx = 0; idx < cards.Length; idx++)
            {
                Console.Write(String.Format("{0}, ", cards[idx].ToString()));
            }
            Console.WriteLine();
        }
    }
};

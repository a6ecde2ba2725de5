/*
 * Runs a server-side video poker game over XML messages. ProcessRequest decodes a request and
 * dispatches it to an initialisation step or a play step. Initialisation returns the customer and
 * the last stored game state. A play step checks the client state against the last stored play,
 * then DoPlay advances it through a deal, a draw and an optional double-or-nothing gamble. The
 * result is written as a pact record and copied into the play, and the customer balance is charged
 * and credited. Hands are sorted by rank and by suit, then tested against patterns from the
 * highest payout down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Casino.Domain.Repositories;
using Casino.Poker.Domain.Objects;
using Casino.Domain.Entities;
using Casino.Domain.Helpers;

namespace Casino.Poker.Domain.Services
{
    /// <summary>
    /// ProcessRequest overwrites _appPid, _gameRequest and _customer on every call, and the
    /// handlers read them. An instance therefore serves one request at a time.
    /// </summary>
    public class JacksOrBetterService : IPokerGameService
    {
        /// <summary>
        /// The repositories come from the constructor. In ProcessPlay each repository's SaveChanges
        /// is called right after its own insert or update, one repository after another.
        /// </summary>
        ICustomerRepository _customerRepository;
        IPlayRepository _playRepository;
        IPactRepository _pactRepository;
        //
        string _appPid;
        //
        Random _rnd = new Random();
        //
        GameRequest _gameRequest;
        Customer _customer;
        //
        public bool ClipWinnings { get; set; }
        /// <summary>
        /// Upper limit on one play's TotalWon. For example, with TotalWon 90 and a new Won of 25,
        /// the sum of 115 exceeds 100, so Won is cut to 10.
        /// </summary>
        const decimal MAX_WIN = 100.0M;
        public JacksOrBetterService(
            ICustomerRepository customerRepository,
            IPlayRepository playRepository,
            IPactRepository pactRepository)
        {
            _customerRepository = customerRepository;
            _playRepository = playRepository;
            _pactRepository = pactRepository;
            ClipWinnings = true;
        }
        /// <summary>
        /// The request XML holds an action and a payload, which is itself XML. The response is
        /// serialized back to a string. Any exception thrown in the handlers propagates to the
        /// caller.
        /// </summary>
        public string ProcessRequest(string appPid, string request)
        {
            _appPid = appPid;
            _gameRequest = XmlHelper.DeserializeObject<GameRequest>(request);
            GameResponse response = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
            return XmlHelper.SerializeObject<GameResponse>(response);
        }
        /// <summary>
        /// Only "ini" and "play" are accepted. Any other action throws before any repository is
        /// touched.
        /// </summary>
        GameResponse ProcessAction(string action, string payload)
        {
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
        /// Reads and never writes. It loads the customer named in the payload and the last play for
        /// that customer and _appPid, and replies with the stake options and the game state to
        /// resume from.
        /// </summary>
        GameResponse ProcessIni(string payload)
        {
            // client request
            GameMessage clientMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
            // customer
            _customer = _customerRepository.GetCustomer(clientMessage.Customer.CustNo);
            if (_customer == null)
                throw new ApplicationException("Unknown customer");
            // reply
            GameMessage reply = new GameMessage();
            reply.GameConfig = new GameConfig();
            // The stake options are sent as one string of two values separated by a bar.
            reply.GameConfig.LineStakes = "0.025|0.050";
            reply.Customer = _customer;
            // last play
            Play lastPlay = _playRepository.GetLastPlay(_customer.CustNo, _appPid);
            // With no earlier play, the reply carries an empty state holding an empty base game.
            // Otherwise the stored XML state of the last play is returned as it is, whether
            // complete or not, so the client can resume it.
            if (lastPlay == null)
            {
                reply.GameState = new GameState();
                reply.GameState.PlayState = new PlayState();
                reply.GameState.PlayState.BaseGame = new BaseGameModel();
            }
            else
            {
                if (lastPlay.GameState == null)
                    throw new Exception("GameState Not Found");
                // restore the stored state
                GameState gameState = XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);
                reply.GameState = gameState;
            }
            //
            GameResponse response = new GameResponse();
            response.Action = "ini";
            response.Payload = XmlHelper.SerializeObject<GameMessage>(reply);
            //
            return response;
        }
        /// <summary>
        /// The client's PlayId picks the path. Zero starts a new play, which must be a SpinReels
        /// action. Any other value continues the last stored play, which must exist, match the
        /// customer and still be open. Either path then runs DoPlay, checks funds, saves a pact,
        /// updates the play and adjusts the balance.
        /// </summary>
        GameResponse ProcessPlay(string payload)
        {
            GameMessage reply = null;
            // client request
            GameMessage clientMessage = XmlHelper.DeserializeObject<GameMessage>(payload);
            // customer
            _customer = _customerRepository.GetCustomer(clientMessage.Customer.CustNo);
            if (_customer == null)
                throw new ApplicationException("Unknown customer");
            // server play
            GameState serverGameState = null;
            // A null client state skips all play work. The reply then carries the customer and a
            // null game state, and nothing is saved.
            GameState clientGameState = clientMessage.GameState;
            if (clientGameState != null)
            {
                if (clientGameState.PlayState == null)
                    throw new Exception("PlayState Not Found");
                //
                Play play;
                //
                Play serverLastPlay = _playRepository.GetLastPlay(_customer.CustNo, _appPid);
                // init server state with last server state
                if (serverLastPlay != null)
                    serverGameState = XmlHelper.DeserializeObject<GameState>(serverLastPlay.GameState);
                // complete existing play
                if (clientGameState.PlayState.PlayId != 0)
                {
                    //
                    if (serverLastPlay == null)
                        throw new ApplicationException(String.Format("Play {0} not found",
                            clientGameState.PlayState.PlayId));
                    // check for matching play id
                    if (serverLastPlay.PlayId != clientGameState.PlayState.PlayId)
                        throw new ApplicationException(String.Format("Play {0} is not the last play",
                            clientGameState.PlayState.PlayId));
                    // check for matching cust
                    if (serverLastPlay.CustNo != _customer.CustNo)
                        throw new ApplicationException("Mismatching CustNo");
                    // check if play is over
                    if (serverLastPlay.IsComplete == true)
                        throw new ApplicationException(String.Format("Play {0} is already over",
                            clientGameState.PlayState.PlayId));
                    //
                    play = serverLastPlay;
                    //
                    serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
                    // Stake settings come from the client, and Staked is set from Stake. DoDraw,
                    // DoGamble and DoCollect all reset Staked to zero, so a continuing step
                    // charges nothing.
                    serverGameState.PlayState.StakePerLine = clientGameState.PlayState.StakePerLine;
                    serverGameState.PlayState.Paylines = clientGameState.PlayState.Paylines;
                    serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
                    //
                    DoPlay(ref clientGameState, ref serverGameState);
                }
                // new play
                else
                {
                    // start new play
                    play = new Play();
                    // The new play is inserted and saved before anything is dealt. Its PlayId is
                    // read afterwards into the server state.
                    play.CustNo = _customer.CustNo;
                    play.AppNo = _appPid;
                    play.WhenStartedUtc = DateTime.UtcNow;
                    play.IsComplete = false;
                    play.State = "Start";
                    _playRepository.InsertPlay(play);
                    _playRepository.SaveChanges();
                    //
                    if (clientGameState.PlayState.Action == "SpinReels")
                    {
                        // With no stored state, a fresh state with a CompState is created here.
                        // Otherwise CompState and GambleDraws are carried over from the last
                        // play's stored state.
                        if (serverGameState == null)
                        {
                            serverGameState = new GameState();
                            serverGameState.CompState = new CompState();
                        }
                        // A new PlayState for every deal discards the previous play's totals. Only
                        // CompState and GambleDraws survive from one play to the next.
                        serverGameState.PlayState = new PlayState();
                        serverGameState.PlayState.StartCode = clientGameState.PlayState.StartCode;
                        serverGameState.PlayState.PlayId = play.PlayId;
                        // The gamble history is seeded with two draws when it is empty. DoGamble
                        // later appends one draw per gamble and keeps at most 13.
                        if (serverGameState.GambleDraws == null
                            || serverGameState.GambleDraws.Count == 0)
                        {
                            serverGameState.GambleDraws = new List<Draw>();
                            serverGameState.GambleDraws.Add(new Draw(2, 1));
                            serverGameState.GambleDraws.Add(new Draw(3, 1));
                        }
                        DoPlay(ref clientGameState, ref serverGameState);
                    }
                    else
                        throw new ApplicationException(String.Format("Invalid Action {0}",
                            clientGameState.PlayState.Action));
                }
                // check funds
                if (_customer.Balance < serverGameState.PlayState.Staked)
                    throw new ApplicationException("Not enough funds");
                // update play
                if (serverGameState.PlayState.IsComplete == true)
                {
                    // Marking the play complete means a later request carrying this PlayId fails
                    // the IsComplete check, so the client has to start a new deal.
                    play.State = "Complete";
                    play.IsComplete = true;
                }
                // save pact
                Pact pact = new Pact();
                // A pact is written for every step, including draw, gamble and collect steps whose
                // Vtp is zero. Its Data is the full serialized state. That same XML becomes the
                // play's GameState, which the next request deserializes. The funds check above
                // runs before any of these writes.
                pact.PlayId = play.PlayId;
                pact.CustNo = play.CustNo;
                pact.AppNo = play.AppNo;
                pact.Vtp = serverGameState.PlayState.Staked;
                pact.Vtw = serverGameState.PlayState.Won;
                pact.Data = XmlHelper.SerializeObject<GameState>(serverGameState);
                _pactRepository.InsertPact(pact);
                _pactRepository.SaveChanges();
                //
                play.PactId = pact.PactId;
                play.GameState = pact.Data;
                _playRepository.UpdatePlay(play);
                _playRepository.SaveChanges();
                //
                _customer.Balance -= serverGameState.PlayState.Staked;
                // Staked is charged and Paid is credited in the same step. For example, a deal
                // staking 0.25 lowers Balance by 0.25. A later collect of 5 raises it by 5 and
                // adds 5 to TotalWon.
                _customer.TotalSpent += serverGameState.PlayState.Staked;
                if (serverGameState.PlayState.Paid > 0.0M)
                {
                    _customer.Balance += serverGameState.PlayState.Paid;
                    _customer.TotalWon += serverGameState.PlayState.Paid;
                }
                _customerRepository.UpdateCustomer(_customer);
                _customerRepository.SaveChanges();
            }
            //
            reply = new GameMessage();
            reply.Customer = _customer;
            reply.GameState = serverGameState;
            //
            GameResponse response = new GameResponse();
            response.Action = "play";
            response.Payload = XmlHelper.SerializeObject<GameMessage>(reply);
            //
            return response;
        }
        /// <summary>
        /// Returns false whenever clipping is off. Otherwise it compares against the same MAX_WIN
        /// cap applied in DoPlay.
        /// </summary>
        private bool MaxWinReached(decimal totalWin)
        {
            if (!ClipWinnings)
                return false;
            //
            return totalWin >= MAX_WIN;
        }
        /// <summary>
        /// The state machine for one step. It runs the action handler, clips the win, accumulates
        /// totals, and then decides three things: whether a gamble is offered, whether the win is
        /// paid, and whether the play ends. It finally updates the CompState counters. Both states
        /// are passed by ref, but they are only mutated, never reassigned.
        /// </summary>
        public void DoPlay(ref GameState clientGameState, ref GameState serverGameState)
        {
            // A completed play cannot take further steps. ProcessPlay also rejects it earlier,
            // when the stored play is marked complete.
            if (serverGameState.PlayState.IsComplete == true)
                throw new ApplicationException("Play is complete");
            //
            serverGameState.PlayState.Won = 0.0M;
            serverGameState.PlayState.Paid = 0.0M;
            //
            if (clientGameState.PlayState.Action == "SpinReels")
                DoStart(ref clientGameState, ref serverGameState);
            else if (clientGameState.PlayState.Action == "DrawCards")
                DoDraw(ref clientGameState, ref serverGameState);
            else if (clientGameState.PlayState.Action == "GambleRed")
                DoGamble(ref clientGameState, ref serverGameState);
            else if (clientGameState.PlayState.Action == "GambleBlack")
                DoGamble(ref clientGameState, ref serverGameState);
            else if (clientGameState.PlayState.Action == "Collect")
                DoCollect(ref clientGameState, ref serverGameState);
            //
            if (ClipWinnings)
            {
                // check if maximum win exceeded
                if (serverGameState.PlayState.TotalWon + serverGameState.PlayState.Won > MAX_WIN)
                {
                    // Only the part of Won that fits under the cap is kept. For example, TotalWon
                    // 95 plus Won 10 leaves Won 5, so TotalWon reaches exactly 100.
                    decimal clippedWin = MAX_WIN - serverGameState.PlayState.TotalWon;
                    serverGameState.PlayState.Won = clippedWin;
                }
            }
            //
            serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;
            // DoStart and DoDraw multiply hand wins by TotalStaked before this line adds the
            // current step's stake. A draw's win is therefore scaled by the stake taken at the
            // deal.
            serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;
            //
            bool gambleComplete = false;
            // When a gamble is open, the play ends only once the gamble itself completes, through
            // a loss, through reaching 50, or through Collect.
            if (serverGameState.PlayState.GambleModel != null)
            {
                if (serverGameState.PlayState.GambleModel.IsComplete)
                {
                    gambleComplete = true;
                    serverGameState.PlayState.IsComplete = true;
                }
            }
            else
            {
                // A TotalWon at or above the cap ends the play at once, and no gamble is offered.
                if (MaxWinReached(serverGameState.PlayState.TotalWon))
                {
                    gambleComplete = true;
                    serverGameState.PlayState.IsComplete = true;
                }
                else
                {
                    // A gamble is offered only when TotalWon is above 0 and at most 50. Because a
                    // gamble ends once it reaches 50, a doubled win can be at most 100; for
                    // example, 50 doubles to 100 and stops.
                    bool gambleOkay = true;
                    if (serverGameState.PlayState.TotalWon <= 0.0M ||
                        serverGameState.PlayState.TotalWon > 50.0M)
                        gambleOkay = false;

                    if (gambleOkay)
                    {
                        // The gamble starts from the whole of TotalWon. For example, a draw
                        // winning 2.5 opens a gamble with InitialWin and CurrentWin both 2.5.
                        GambleModel model = new GambleModel();
                        model.InitialWin = model.CurrentWin = serverGameState.PlayState.TotalWon;
                        serverGameState.PlayState.GambleModel = model;
                    }
                    else
                    {
                        // No gamble is possible here, so the current TotalWon is paid out below.
                        gambleComplete = true;
                        // a deal goes on to the draw, a draw without a gamble ends the play
                        if (serverGameState.PlayState.Action == "DrawCards")
                            serverGameState.PlayState.IsComplete = true;
                    }
                }
            }
            //
            if (gambleComplete)
            {
                // The whole TotalWon is paid in one step. While a gamble is still open, Paid stays
                // 0 and nothing reaches the balance.
                serverGameState.PlayState.Paid = serverGameState.PlayState.TotalWon;
                serverGameState.PlayState.TotalPaid += serverGameState.PlayState.Paid;
            }
            //
            if (serverGameState.PlayState.IsComplete)
            {
                // On completion everything won must have been paid. A lost gamble gives TotalWon 0
                // and TotalPaid 0, and a collect of 5 gives 5 and 5, so both pass.
                if (serverGameState.PlayState.TotalPaid < serverGameState.PlayState.TotalWon)
                    throw new ApplicationException("TotalPaid < TotalWon");
                if (serverGameState.PlayState.TotalPaid > serverGameState.PlayState.TotalWon)
                    throw new ApplicationException("TotalPaid > TotalWon");
            }
            //
            if (serverGameState.CompState != null)
            {
                // BaseComp moves by the amount paid minus 80 percent of the amount staked. For
                // example, staking 1 and being paid 0 lowers it by 0.8, and a later payment of 2
                // raises it by 2. DoGamble lowers the win odds once BaseComp reaches 50.
                serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
                serverGameState.CompState.Vtw += serverGameState.PlayState.Paid;
                serverGameState.CompState.BaseComp -= 0.80M * serverGameState.PlayState.Staked;
                serverGameState.CompState.BaseComp += serverGameState.PlayState.Paid;

                // Pslw counts staked steps since the last step that paid. A step that both stakes
                // and pays ends at 0, because the reset comes after the increment.
                if (serverGameState.PlayState.Staked > 0.0M)
                    serverGameState.CompState.Pslw += 1;

                if (serverGameState.PlayState.Paid > 0.0M)
                    serverGameState.CompState.Pslw = 0;
            }
        }
        /// <summary>
        /// Deals a fresh hand for the stake the client sends, which must be above zero. The deck is
        /// shuffled with the client's PlayId as its argument, and five cards are dealt using the
        /// client's StartCode.
        /// </summary>
        void DoStart(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (clientGameState.PlayState.Stake <= 0.0M)
                throw new ApplicationException(String.Format("Invalid Stake {0}", clientGameState.PlayState.Stake));
            serverGameState.PlayState.Action = "SpinReels";
            serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
            serverGameState.PlayState.Won = 0.0M;
            //
            int startCode = clientGameState.PlayState.StartCode;
            //
            int spin = 0;
            // Every branch below sets validSpin to true, so the loop body runs exactly once.
            bool validSpin = false;
            //
            while (!validSpin)
            {
                spin += 1;
                //
                decimal baseGameWin = 0.0M;
                serverGameState.PlayState.BaseGame = new BaseGameModel();
                // deck
                Deck deck = new Deck();
                deck.Shuffle(clientGameState.PlayState.PlayId);
                serverGameState.PlayState.BaseGame.Deck = deck;
                // hand
                Hand hand = new Hand();
                hand.Cards = deck.GetCardsToDeal(startCode);
                serverGameState.PlayState.BaseGame.Hand = hand;
                //
                HandWin hw = HandWinCheck(hand.Cards);
                if (hw != null)
                {
                    // The table multiplier is scaled by TotalStaked as it stood before this step's
                    // stake was added in DoPlay.
                    hw.Win *= serverGameState.PlayState.TotalStaked;
                    baseGameWin += hw.Win;
                    serverGameState.PlayState.BaseGame.Hand.HandWin = hw;
                }
                //
                serverGameState.PlayState.BaseGame.Win = baseGameWin;
                serverGameState.PlayState.Won = baseGameWin;
                // no csm
                if (serverGameState.CompState == null)
                    validSpin = true;
                else
                {
                    if (serverGameState.CompState.BaseComp <= -0.50M)
                        validSpin = true;
                    else if (serverGameState.CompState.BaseComp >= 0.50M)
                        validSpin = true;
                    else
                        validSpin = true;
                }
            }
        }
        /// <summary>
        /// Replaces the stored hand with one built by the stored deck from the client's holds. It
        /// reads clientGameState.PlayState.BaseGame.Hand.Holds, so the client must send a base game
        /// with a hand. It also reads the stored base game, so a deal must come first.
        /// </summary>
        void DoDraw(ref GameState clientGameState, ref GameState serverGameState)
        {
            serverGameState.PlayState.Action = "DrawCards";
            // The draw is part of the staked deal, so it charges nothing more.
            serverGameState.PlayState.Staked = 0.0M;
            serverGameState.PlayState.Won = 0.0M;
            //
            int startCode = clientGameState.PlayState.StartCode;
            //
            int spin = 0;
            bool validSpin = false;
            //
            while (!validSpin)
            {
                spin += 1;
                //
                decimal baseGameWin = 0.0M;
                // deck
                Deck deck = serverGameState.PlayState.BaseGame.Deck;
                // The stored deck is shuffled again with the client's PlayId before the
                // replacement cards are taken.
                deck.Shuffle(clientGameState.PlayState.PlayId);
                // hand
                Hand hand = new Hand();
                hand.Cards = deck.GetCardsToDraw(startCode,
                    serverGameState.PlayState.BaseGame.Hand.Cards,
                    clientGameState.PlayState.BaseGame.Hand.Holds);
                serverGameState.PlayState.BaseGame.Hand = hand;
                HandWin hw = HandWinCheck(hand.Cards);
                if (hw != null)
                {
                    // For example, a stake of 0.25 and a high pair (multiplier 10) give Won 2.5.
                    hw.Win *= serverGameState.PlayState.TotalStaked;
                    baseGameWin += hw.Win;
                    serverGameState.PlayState.BaseGame.Hand.HandWin = hw;
                }
                //
                serverGameState.PlayState.BaseGame.Win = baseGameWin;
                serverGameState.PlayState.Won = baseGameWin;

                if (serverGameState.CompState == null)
                    validSpin = true;
                else
                {
                    if (serverGameState.CompState.BaseComp <= -0.50M)
                        validSpin = true;
                    else if (serverGameState.CompState.BaseComp >= 0.50M)
                        validSpin = true;
                    else
                        validSpin = true;
                }
            }
        }
        /// <summary>
        /// Ends an open gamble and banks its current value. For example, an initial win of 5 that
        /// was won twice collects 20 as TotalWon. DoPlay then pays it and marks the play complete.
        /// </summary>
        void DoCollect(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.GambleModel == null)
                throw new ApplicationException("No gamble model found");
            if (serverGameState.PlayState.GambleModel.IsComplete)
                throw new ApplicationException("Gamble is already complete");
            //
            serverGameState.PlayState.Action = "Collect";
            serverGameState.PlayState.Staked = 0.0M;
            serverGameState.PlayState.Won = 0.0M;
            //
            serverGameState.PlayState.GambleModel.IsComplete = true;
            serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
        }
        /// <summary>
        /// A double-or-nothing step on an open gamble. It wins with probability winOdds out of 100,
        /// doubling CurrentWin, and ends once CurrentWin is 50 or more. A loss sets CurrentWin to 0
        /// and ends the gamble. It reads CompState without a null check, which the states created
        /// in ProcessPlay satisfy.
        /// </summary>
        void DoGamble(ref GameState clientGameState, ref GameState serverGameState)
        {
            if (serverGameState.PlayState.GambleModel == null)
                throw new ApplicationException("No gamble model found");
            if (serverGameState.PlayState.GambleModel.IsComplete)
                throw new ApplicationException("Gamble is already complete");
            //
            serverGameState.PlayState.Action = "Gamble";
            serverGameState.PlayState.Staked = 0.0M;
            serverGameState.PlayState.Won = 0.0M;
            //
            int winOdds = 50;
            if (serverGameState.CompState.BaseComp >= 50.0M)
                winOdds = 47;
            //
            Draw draw = null;
            //
            if (_rnd.Next(100) < winOdds)
            {
                serverGameState.PlayState.GambleModel.GambleWon = true;
                serverGameState.PlayState.GambleModel.CurrentWin *= 2;
                // For example, 30 doubles to 60 and ends the gamble, while 10 doubles to 20 and it
                // stays open.
                if (serverGameState.PlayState.GambleModel.CurrentWin >= 50.0M)
                    serverGameState.PlayState.GambleModel.IsComplete = true;
                //
                int suit = 0;
                // The displayed card is chosen to agree with the outcome. A won red guess shows
                // suit 1 or 3, and a won black guess shows suit 2 or 4.
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    if (_rnd.Next(100) < 50)
                        suit = 1;
                    else
                        suit = 3;
                }
                else
                {
                    if (_rnd.Next(100) < 50)
                        suit = 2;
                    else
                        suit = 4;
                }
                // Next(2, 15) gives a rank from 2 to 14 inclusive.
                draw = new Draw(_rnd.Next(2, 15), suit);
            }
            else
            {
                serverGameState.PlayState.GambleModel.GambleWon = false;
                serverGameState.PlayState.GambleModel.CurrentWin = 0.0M;
                serverGameState.PlayState.GambleModel.IsComplete = true;
                //
                int suit = 0;
                // On a loss the suits are swapped, so a red guess shows suit 2 or 4 and a black
                // guess shows suit 1 or 3.
                if (clientGameState.PlayState.Action == "GambleRed")
                {
                    if (_rnd.Next(100) < 50)
                        suit = 2;
                    else
                        suit = 4;
                }
                else
                {
                    if (_rnd.Next(100) < 50)
                        suit = 1;
                    else
                        suit = 3;
                }
                draw = new Draw(_rnd.Next(2, 15), suit);
            }
            //
            serverGameState.GambleDraws.Add(draw);
            // Only the 13 most recent draws are kept, with the oldest removed first.
            while (serverGameState.GambleDraws.Count > 13)
                serverGameState.GambleDraws.RemoveAt(0);
            serverGameState.PlayState.GambleModel.Draw = draw;

            // collect
            if (serverGameState.PlayState.GambleModel.IsComplete)
                serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
        }
        /// <summary>
        /// Logs the cards, classifies the hand and attaches a table multiplier. Near-miss types
        /// such as OneFromFlush come back with Win 0. Null means no pattern was found at all.
        /// Callers multiply Win by TotalStaked.
        /// </summary>
        HandWin HandWinCheck(Card[] cards)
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
                        win = 1000.0M;
                        break;
                    case HandType.StraightFlush:
                        win = 500.0M;
                        break;
                    case HandType.FourOfAKind:
                        win = 250.0M;
                        break;
                    case HandType.FullHouse:
                        win = 100.0M;
                        break;
                    case HandType.Flush:
                        win = 60.0M;
                        break;
                    case HandType.Straight:
                        win = 40.0M;
                        break;
                    case HandType.ThreeOfAKind:
                        win = 20.0M;
                        break;
                    case HandType.TwoPair:
                        win = 15.0M;
                        break;
                    case HandType.HighPair:
                        win = 10.0M;
                        break;
                    default:
                        win = 0.0M;
                        break;
                }
                //
                handWin.Win = win;
            }
            return handWin;
        }
        /// <summary>
        /// The tests run from the highest payout down, so a hand gets only its best category; for
        /// example, four of a kind never reaches the pair checks. Hints hold the Reel values of the
        /// matched cards, which PrintHint matches against positions 0 to 4.
        /// </summary>
        HandWin GetHandWin(Card[] cards)
        {
            HandWin handWin = new HandWin();
            Card[] sortedByRank = SortByRank(cards);
            Card[] sortedBySuit = SortBySuit(cards);
            int[] straightHint = Straight(sortedByRank);
            int[] flushHint = Flush(sortedBySuit);
            //
            if (straightHint != null && flushHint != null)
            {
                // With a straight and a flush, a lowest rank of 10 means 10 to 14. The ace-low
                // straight flush has 2 as its lowest rank, so it counts as a straight flush.
                if (sortedByRank[0].Rank == 10)
                {
                    handWin.HandType = HandType.RoyalFlush;
                    handWin.Hints = flushHint;
                    return handWin;
                }
                else
                {
                    handWin.HandType = HandType.StraightFlush;
                    handWin.Hints = flushHint;
                    return handWin;
                }
            }
            int[] fourOfAKindHint = FourOfAKind(sortedByRank);
            if (fourOfAKindHint != null)
            {
                handWin.HandType = HandType.FourOfAKind;
                handWin.Hints = fourOfAKindHint;
                return handWin;
            }
            int[] fullHouseHint = FullHouse(sortedByRank);
            if (fullHouseHint != null)
            {
                handWin.HandType = HandType.FullHouse;
                handWin.Hints = fullHouseHint;
                return handWin;
            }
            if (flushHint != null)
            {
                handWin.HandType = HandType.Flush;
                handWin.Hints = flushHint;
                return handWin;
            }
            if (straightHint != null)
            {
                handWin.HandType = HandType.Straight;
                handWin.Hints = straightHint;
                return handWin;
            }
            int[] threeOfAKindHint;
            if ((threeOfAKindHint = ThreeOfAKind(sortedByRank)) != null)
            {
                handWin.HandType = HandType.ThreeOfAKind;
                handWin.Hints = threeOfAKindHint;
                return handWin;
            }
            int[] twoPairHint;
            if ((twoPairHint = TwoPair(sortedByRank)) != null)
            {
                handWin.HandType = HandType.TwoPair;
                handWin.Hints = twoPairHint;
                return handWin;
            }
            int[] highPairHint;
            if ((highPairHint = HighPair(sortedByRank)) != null)
            {
                handWin.HandType = HandType.HighPair;
                handWin.Hints = highPairHint;
                return handWin;
            }
            int[] oneFromRoyalFlushHint;
            // Uses the unsorted cards, because MatchMaker does its own rank search.
            if ((oneFromRoyalFlushHint = OneFromRoyalFlush(cards)) != null)
            {
                handWin.HandType = HandType.OneFromRoyalFlush;
                handWin.Hints = oneFromRoyalFlushHint;
                return handWin;
            }
            int[] straight4Hint = Straight4(sortedByRank);
            int[] flush4Hint = Flush4(sortedBySuit);
            if (straight4Hint != null)
            {
                handWin.HandType = HandType.OneFromInsideStraight;
                handWin.Hints = straight4Hint;
                return handWin;
            }
            if (flush4Hint != null)
            {
                handWin.HandType = HandType.OneFromFlush;
                handWin.Hints = flush4Hint;
                return handWin;
            }
            return null;
        }
        /// <summary>
        /// Expects rank-sorted cards. The loop runs once, with i at 4, checking that ranks fall by
        /// exactly one from the top card; for example, 5 6 7 8 9 passes. A repeated rank breaks the
        /// run. The ace-low case 2 3 4 5 14 is checked separately, and its hints list the 5 first
        /// and the ace last.
        /// </summary>
        int[] Straight(Card[] hand)
        {
            // end of straight
            for (int i = 4; i >= 4; i--)
            {
                int[] hint = new int[5];
                int run = 0;
                for (int j = 0; j < 5; j++)
                {
                    int k = i - j;
                    if (hand[k].Rank != hand[i].Rank - j)
                        break;
                    run += 1;
                    hint[j] = hand[k].Reel;
                }
                if (run == 5)
                    return hint;
            }
            // ace low: 2 3 4 5 A
            if (hand[0].Rank == 2 && hand[1].Rank == 3 && hand[2].Rank == 4 && hand[3].Rank == 5 && hand[4].Rank == 14)
                return new int[] { hand[3].Reel, hand[2].Reel, hand[1].Reel, hand[0].Reel, hand[4].Reel };
            return null;
        }
        /// <summary>
        /// Finds four consecutive ranks ending at position 4 or 3 of the rank-sorted hand. For
        /// example, 3 6 7 8 9 matches at i = 4, and 6 7 8 9 13 matches at i = 3.
        /// </summary>
        int[] Straight4(Card[] hand)
        {
            // End of straight
            for (int i = 4; i >= 3; i -= 1)
            {
                int[] straight4Hint = new int[4];
                int run4 = 0;
                for (int j = 0; j < 4; j += 1)
                {
                    int k = i - j;
                    if (hand[k].Rank != hand[i].Rank - j)
                        break;
                    run4 += 1;
                    straight4Hint[j] = hand[k].Reel;
                }
                if (run4 == 4)
                    return straight4Hint;
            }
            return null;
        }
        /// <summary>
        /// Like Straight4, but finds a run of three ending at position 4, 3 or 2.
        /// </summary>
        int[] Straight3(Card[] hand)
        {
            // End of straight
            for (int i = 4; i >= 2; i -= 1)
            {
                int[] straight3Hint = new int[3];
                int run3 = 0;
                for (int j = 0; j < 3; j += 1)
                {
                    int k = i - j;
                    if (hand[k].Rank != hand[i].Rank - j)
                        break;
                    run3 += 1;
                    straight3Hint[j] = hand[k].Reel;
                }
                if (run3 == 3)
                    return straight3Hint;
            }
            return null;
        }
        /// <summary>
        /// Expects suit-sorted cards. The single pass at i = 4 requires all five cards to share the
        /// suit of the last card.
        /// </summary>
        int[] Flush(Card[] hand)
        {
            for (int i = 4; i >= 4; i--)
            {
                int[] flushHint = new int[5];
                int run = 0;
                for (int j = 0; j < 5; j++)
                {
                    int k = i - j;
                    if (hand[k].Suit != hand[i].Suit)
                        break;
                    run += 1;
                    flushHint[j] = hand[k].Reel;
                }
                if (run == 5)
                    return flushHint;
            }
            return null;
        }
        /// <summary>
        /// On suit-sorted cards, four equal suits can only sit at positions 1 to 4 or 0 to 3, which
        /// are the two end positions tried.
        /// </summary>
        int[] Flush4(Card[] hand)
        {
            // End of flush
            for (int i = 4; i >= 3; i -= 1)
            {
                int[] flush4Hint = new int[4];
                int run4 = 0;
                for (int j = 0; j < 4; j += 1)
                {
                    int k = i - j;
                    if (hand[k].Suit != hand[i].Suit)
                        break;
                    run4 += 1;
                    flush4Hint[j] = hand[k].Reel;
                }
                if (run4 == 4)
                    return flush4Hint;
            }
            return null;
        }
        int[] Flush3(Card[] hand)
        {
            // End of flush
            for (int i = 4; i >= 2; i -= 1)
            {
                int[] flush3Hint = new int[3];
                int run3 = 0;
                for (int j = 0; j < 3; j += 1)
                {
                    int k = i - j;
                    if (hand[k].Suit != hand[i].Suit)
                        break;
                    run3 += 1;
                    flush3Hint[j] = hand[k].Reel;
                }
                if (run3 == 3)
                    return flush3Hint;
            }
            return null;
        }
        /// <summary>
        /// On rank-sorted cards, four equal ranks sit at positions 1 to 4 or 0 to 3. For example, 4
        /// 9 9 9 9 matches at i = 4.
        /// </summary>
        int[] FourOfAKind(Card[] hand)
        {
            // End of set of four
            for (int i = 4; i >= 3; i -= 1)
            {
                int[] fourOfAKindHint = new int[4];
                int run4 = 0;
                for (int j = 0; j < 4; j += 1)
                {
                    int k = i - j;
                    if (hand[k].Rank != hand[i].Rank)
                        break;
                    run4 += 1;
                    fourOfAKindHint[j] = hand[k].Reel;
                }
                if (run4 == 4)
                    return fourOfAKindHint;
            }
            return null;
        }
        /// <summary>
        /// Three equal ranks ending at position 4, 3 or 2. GetHandWin tests full house and four of
        /// a kind first, so those hands never reach this check.
        /// </summary>
        int[] ThreeOfAKind(Card[] hand)
        {
            // End of the set of three
            for (int i = 4; i >= 2; i -= 1)
            {
                int[] threeOfAKindHint = new int[3];
                int run = 0;
                for (int j = 0; j < 3; j += 1)
                {
                    int k = i - j;
                    if (hand[k].Rank != hand[i].Rank)
                        break;
                    run += 1;
                    threeOfAKindHint[j] = hand[k].Reel;
                }
                if (run == 3)
                    return threeOfAKindHint;

            }
            return null;
        }
        /// <summary>
        /// Rank-sorted cards can hold two pairs in three layouts: AABBx, AAxBB and xAABB. For
        /// example, 3 3 7 9 9 takes the second branch. The inequality checks keep three of a kind
        /// from being read as a pair.
        /// </summary>
        int[] TwoPair(Card[] cards)
        {
            int[] hints = new int[4];

            if (cards[0].Rank == cards[1].Rank)
            {
                if (cards[0].Rank != cards[2].Rank)
                {
                    if (cards[2].Rank == cards[3].Rank &&
                        cards[2].Rank != cards[4].Rank)
                    {
                        hints[0] = cards[0].Reel;
                        hints[1] = cards[1].Reel;
                        hints[2] = cards[2].Reel;
                        hints[3] = cards[3].Reel;
                        return hints;
                    }
                    else if (cards[3].Rank == cards[4].Rank &&
                        cards[3].Rank != cards[2].Rank)
                    {
                        hints[0] = cards[0].Reel;
                        hints[1] = cards[1].Reel;
                        hints[2] = cards[3].Reel;
                        hints[3] = cards[4].Reel;
                        return hints;
                    }
                }
            }
            else if (cards[1].Rank == cards[2].Rank &&
                cards[3].Rank != cards[1].Rank &&
                cards[4].Rank == cards[3].Rank)
            {
                hints[0] = cards[1].Reel;
                hints[1] = cards[2].Reel;
                hints[2] = cards[3].Reel;
                hints[3] = cards[4].Reel;
                return hints;
            }
            return null;
        }
        /// <summary>
        /// Scans adjacent rank-sorted cards from the top down and returns the highest pair ranked
        /// 11 or above. For example, 2 5 11 11 14 returns the two 11s.
        /// </summary>
        int[] HighPair(Card[] cards)
        {
            for (int i = cards.Length - 2; i >= 0; i--)
            {
                if (cards[i].Rank >= 11 &&
                    cards[i].Rank == cards[i + 1].Rank)
                {
                    int[] hints = new int[2];

                    hints[0] = cards[i].Reel;
                    hints[1] = cards[i + 1].Reel;
                    return hints;
                }
            }
            return null;
        }
        /// <summary>
        /// Counts the run of equal ranks from the top card down, then the next run. For example, 4
        /// 4 13 13 13 gives highCount 3 and lowCount 2. Either 3 + 2 or 2 + 3 qualifies. The hints
        /// are the literal positions 0 to 4, not Reel values.
        /// </summary>
        int[] FullHouse(Card[] cards)
        {
            // end of the set of three or four
            int highCount = 0;
            int lowCount = 0;
            int cursor = 4;
            int rank = cursor;
            for (; cursor >= 0; cursor--)
            {
                if (cards[cursor].Rank != cards[rank].Rank)
                    break;
                highCount += 1;
            }
            rank = cursor;
            for (; cursor >= 0; cursor--)
            {
                if (cards[cursor].Rank != cards[rank].Rank)
                    break;
                lowCount += 1;
            }
            if ((highCount == 3 && lowCount == 2) ||
                (highCount == 2 && lowCount == 3))
                return new int[] { 0, 1, 2, 3, 4 };
            return null;
        }
        /// <summary>
        /// Asks MatchMaker for ranks 10 to 14 in turn. It matches only when five cards were found
        /// and all share a suit.
        /// </summary>
        int[] RoyalFlush(Card[] cards)
        {
            MatchMaker matchMaker = new MatchMaker(cards);
            matchMaker.FindRank(10);
            matchMaker.FindRank(11);
            matchMaker.FindRank(12);
            matchMaker.FindRank(13);
            matchMaker.FindRank(14);
            if (matchMaker.MatchingCards.Count == 5 && matchMaker.AreMatchingCardsTheSameSuit())
                return matchMaker.GetHints();
            return null;
        }
        /// <summary>
        /// The same search as RoyalFlush, but it requires exactly four matching cards of one suit.
        /// </summary>
        int[] OneFromRoyalFlush(Card[] cards)
        {
            MatchMaker matchMaker = new MatchMaker(cards);
            matchMaker.FindRank(10);
            matchMaker.FindRank(11);
            matchMaker.FindRank(12);
            matchMaker.FindRank(13);
            matchMaker.FindRank(14);
            if (matchMaker.MatchingCards.Count == 4 && matchMaker.AreMatchingCardsTheSameSuit())
                return matchMaker.GetHints();
            return null;
        }
        /// <summary>
        /// Returns the index of the first card with this rank and suit, or -1. It always reads five
        /// entries.
        /// </summary>
        int FindCardInHand(Card[] hand, int rank, int suit)
        {
            for (int i = 0; i < 5; i++)
            {
                if (hand[i].Suit == suit &&
                    hand[i].Rank == rank)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Walks ranks 2 to 14 and, within each rank, suits 1 to 4, copying each card found. The
        /// result is ascending by rank with ties ordered by suit. A hand holding the same rank and
        /// suit twice yields one copy and a null last slot.
        /// </summary>
        Card[] SortByRank(Card[] hand)
        {
            Card[] sorted = new Card[5];
            int c = 0;
            for (int i = 2; i <= 14; i += 1)
            {
                for (int j = 1; j <= 4; j += 1)
                {
                    int index = FindCardInHand(hand, i, j);
                    if (index >= 0)
                    {
                        Card card = new Card(hand[index]);
                        sorted[c] = card;
                        c += 1;
                        if (c == 5)
                            return sorted;
                    }
                }
            }
            return sorted;
        }
        /// <summary>
        /// Like SortByRank, but with suit as the outer key and rank ascending within each suit,
        /// which is the layout Flush and Flush4 expect.
        /// </summary>
        Card[] SortBySuit(Card[] hand)
        {
            Card[] sorted = new Card[5];
            int c = 0;
            for (int i = 1; i <= 4; i += 1)
            {
                for (int j = 2; j <= 14; j += 1)
                {
                    int index = FindCardInHand(hand, j, i);
                    if (index >= 0)
                    {
                        Card card = new Card(hand[index]);
                        sorted[c] = card;
                        c += 1;
                        if (c == 5)
                            return sorted;
                    }
                }
            }
            return sorted;
        }
        /// <summary>
        /// Prints "^^" under each of the five positions whose index appears in the hint, then the
        /// message, so the marks line up under PrintCards output.
        /// </summary>
        public void PrintHint(string msg, int[] hint)
        {
            for (int i = 0; i < 5; i += 1)
            {
                bool marked = false;
                for (int j = 0; j < hint.Length; j += 1)
                {
                    if (hint[j] == i)
                    {
                        marked = true;
                        break;
                    }
                }
                if (marked)
                    Console.Write("^^  ");
                else
                    Console.Write("    ");
            }
            Console.WriteLine(" " + msg);
        }
        /// <summary>
        /// Writes every card's ToString on one console line, each followed by a comma.
        /// </summary>
        public void PrintCards(Card[] cards)
        {
            for (int i = 0; i < cards.Length; i++)
                Console.Write(String.Format("{0}, ", cards[i].ToString()));
            Console.WriteLine();
        }
    }
}

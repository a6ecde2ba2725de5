/*
 * Runs a five-card draw poker game with an optional double-or-nothing gamble, reached through XML
 * requests. ProcessRequest passes the request to ProcessIni, which sends the stake options and
 * either the last stored game state or a blank one, or to ProcessPlay. ProcessPlay checks the
 * stored play, runs one turn through DoPlay, then writes the result back through ICasinoGameDal as
 * a pact, a play update and a balance change. DoPlay dispatches to DoStart, DoDraw, DoGamble or
 * DoCollect, then applies the win cap, the running totals, the payout and the comp bookkeeping.
 * The hand helpers sort copies of the five cards and test them from the strongest hand type to the
 * weakest.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Casino.Poker.Domain.Objects;

using Casino.Domain.Entities;
using Casino.Domain.Objects;
using Casino.Game.Dal;

namespace Casino.Poker.Domain.Services
{
	/// <summary>
	/// Each request overwrites _appPid, _gameRequest and _customer, so two requests running on one
	/// instance at the same time would see each other's values.
	/// </summary>
	public class KioskCatB4PokerGameService : IPokerGameService
	{
		private ICasinoGameDal _casinoGameDal;
		private ICasinoGameConfiguration _casinoGameConfiguration;
		private string _appPid;
		/// <summary>
		/// Gamble outcomes draw their bytes from this cryptographic generator through NextRandom.
		/// Card dealing goes through Deck instead.
		/// </summary>
		private RandomNumberGenerator _rnd = RandomNumberGenerator.Create();
		private GameRequest _gameRequest;

		private Customer _customer;

		/// <summary>
		/// Cap on a single play's accumulated win, applied in DoPlay and MaxWinReached while
		/// ClipWinnings is true.
		/// </summary>
		private static readonly decimal MAX_WIN = 200.0m;

		public bool ClipWinnings {get; set;}

	
		/// <summary>
		/// Both constructors leave ClipWinnings on. The Rtp read here later sets how much of each
		/// stake is taken out of BaseComp.
		/// </summary>
		public KioskCatB4PokerGameService(ICasinoGameDal casinoGameDal, ICasinoGameConfiguration casinoGameConfiguration)
			{
			_casinoGameDal = casinoGameDal;
			_casinoGameConfiguration = casinoGameConfiguration;
			System.Console.WriteLine("KioskCatB4PokerGameService: Rtp {0}",_casinoGameConfiguration.Rtp);
			this.ClipWinnings = true;
			}

		/// <summary>
		/// Falls back to an Rtp of 80, so each staked unit lowers BaseComp by 0.8.
		/// </summary>
		public KioskCatB4PokerGameService(ICasinoGameDal casinoGameDal) : this(casinoGameDal, new CasinoGameConfiguration { Rtp = 80.0m })
			{
			}


		/// <summary>
		/// appPid is stored before dispatch because ProcessIni and ProcessPlay use it to find the
		/// customer's last play for this application.
		/// </summary>
		public string ProcessRequest(string appPid, string request)
			{
			_appPid = appPid;
			_gameRequest = Casino.Domain.Helpers.XmlHelper.DeserializeObject<GameRequest>(request);
			GameResponse gameResponse = ProcessAction(_gameRequest.Action, _gameRequest.Payload);
			return Casino.Domain.Helpers.XmlHelper.SerializeObject<GameResponse>(gameResponse);
			}

		/// <summary>
		/// Only "ini" and "play" are accepted. Any other action throws before any customer lookup
		/// or data access.
		/// </summary>
		private GameResponse ProcessAction(string action, string payload)
			{
			switch(action)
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
		/// Resumes an unfinished or finished last play by returning its stored GameState unchanged.
		/// Without a last play, it returns an empty PlayState with a fresh BaseGameModel.
		/// </summary>
		private GameResponse ProcessIni(string payload)
			{
			GameMessage inIni = Casino.Domain.Helpers.XmlHelper.DeserializeObject<GameMessage>(payload);
			_customer = _casinoGameDal.GetCustomer(inIni.Customer.CustNo);
			if(_customer == null)
				{
				throw new System.ApplicationException("Unknown customer");
				}

			GameMessage outIni = new GameMessage();
			outIni.GameConfig = new GameConfig();
			// Pipe-separated line stake options sent to the client. They are not checked against
			// the stake a later play request sends.
			outIni.GameConfig.LineStakes = "0.025|0.050|0.100";
			outIni.Customer = _customer;

			Casino.Domain.Entities.Play lastPlay = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
			GameState gameState;
			if(lastPlay == null)
				{
				outIni.GameState = new GameState();
				outIni.GameState.PlayState = new PlayState();
				outIni.GameState.PlayState.BaseGame = new BaseGameModel();
				}
			else
				{
				// A play row that exists but holds no serialized state cannot be resumed, so the
				// request fails instead of sending a blank game.
				if(lastPlay.GameState == null)
					{
					throw new System.Exception("GameState Not Found");
					}
				gameState = Casino.Domain.Helpers.XmlHelper.DeserializeObject<GameState>(lastPlay.GameState);		
				outIni.GameState = gameState;
				}

			GameResponse gameResponse = new GameResponse();
			gameResponse.Action = "ini";
			gameResponse.Payload = Casino.Domain.Helpers.XmlHelper.SerializeObject<GameMessage>(outIni);
			return gameResponse;
			}


		/// <summary>
		/// Server state comes from the stored last play, not from the client. The client message
		/// only supplies the PlayId, the action, the stake fields, the StartCode and the held
		/// cards. A request with no GameState skips all persistence and returns the customer with a
		/// null GameState.
		/// </summary>
		private GameResponse ProcessPlay(string payload)
			{
			GameMessage outGameMessage = null;

			GameMessage inGameMessage = Casino.Domain.Helpers.XmlHelper.DeserializeObject<GameMessage>(payload);
			_customer = _casinoGameDal.GetCustomer(inGameMessage.Customer.CustNo);
			if(_customer == null)
				{
				throw new System.ApplicationException("Unknown customer");
				}

			GameState outGameState = null;
			GameState inGameState = inGameMessage.GameState;
			
			if(inGameState != null)
				{
				if(inGameState.PlayState == null)
					{
					throw new System.Exception("PlayState Not Found");
					}
				// The last play is loaded for both branches. A new play keeps its CompState and
				// GambleDraws, so comp and draw history carry across plays.
				Casino.Domain.Entities.Play play = _casinoGameDal.GetLastPlay(_customer.CustNo, _appPid);
				if(play != null)
					{
					outGameState = Casino.Domain.Helpers.XmlHelper.DeserializeObject<GameState>(play.GameState);		
					}

				// A non-zero PlayId continues an open play. It must be the customer's latest play,
				// belong to this customer and not be complete. Zero starts a new play.
				if(inGameState.PlayState.PlayId != 0)
					{
					if(play == null)
						{
						throw new System.ApplicationException(string.Format("Play {0} not found", inGameState.PlayState.PlayId));
						}
					if(play.PlayId != inGameState.PlayState.PlayId)
						{
						throw new System.ApplicationException(string.Format("Play {0} is not the last play", inGameState.PlayState.PlayId));
						}
					if(play.CustNo != _customer.CustNo)
						{
						throw new System.ApplicationException("Mismatching CustNo");
						}
					if(play.IsComplete != false)
						{
						throw new System.ApplicationException(string.Format("Play {0} is already over", inGameState.PlayState.PlayId));
						}

					// Client stake fields are copied onto the stored state before DoPlay. Staked
					// holds the full stake here, but DoDraw, DoGamble and DoCollect reset it to 0
					// for their turns.
					outGameState.PlayState.Stake = inGameState.PlayState.Stake;
					outGameState.PlayState.StakePerLine = inGameState.PlayState.StakePerLine;
					outGameState.PlayState.Paylines = inGameState.PlayState.Paylines;
					outGameState.PlayState.Staked = inGameState.PlayState.Stake;
					DoPlay(ref inGameState, ref outGameState);			
					}
				else
					{
					// The play row is created through NewPlay before the action is validated, and
					// play.PlayId is read afterwards as the id of the new play.
					play = new Casino.Domain.Entities.Play();
					play.CustNo = _customer.CustNo;
					play.AppNo = _appPid;
					play.WhenStartedUtc = DateTime.UtcNow;
					play.IsComplete = false;
					play.State = "Start";
					_casinoGameDal.NewPlay(_customer, play);
					// Only SpinReels may open a play. Any other action with a PlayId of 0 throws.
					if(inGameState.PlayState.Action == "SpinReels")
						{
						if(outGameState == null)
							{
							outGameState = new GameState();
							outGameState.CompState = new CompState();
							}
						// A new PlayState replaces the stored one, so the previous play's totals,
						// hand and GambleModel are dropped while CompState is kept.
						outGameState.PlayState = new PlayState();
						outGameState.PlayState.StartCode = inGameState.PlayState.StartCode;

						outGameState.PlayState.PlayId = play.PlayId;	
						// An empty draw history is seeded with two draws, so the client always has
						// earlier gamble cards to show.
						if(outGameState.GambleDraws == null || outGameState.GambleDraws.Count == 0)
							{
							outGameState.GambleDraws = new List<Draw>();
							outGameState.GambleDraws.Add(new Draw(2, 1));
							outGameState.GambleDraws.Add(new Draw(3, 1));
							}

						DoPlay(ref inGameState, ref outGameState);			
						}
					else
						{
						throw new System.ApplicationException(string.Format("Invalid Action {0}", inGameState.PlayState.Action));
						}
					}

				// The balance check runs after DoPlay has set Staked. A rejected turn therefore
				// throws before InsertPact, UpdatePlay and UpdateBalance are called.
				if(_customer.Balance< outGameState.PlayState.Staked)
					{
					throw new System.ApplicationException("Not enough funds");
					}

				if(outGameState.PlayState.IsComplete)
					{
					play.State = "Complete";
					play.IsComplete = true;
					}

				// Each turn is recorded as a pact holding this turn's Staked and Won and the full
				// serialized server state. The same XML becomes the play's GameState, which
				// ProcessIni and the next ProcessPlay read back.
				Casino.Domain.Entities.Pact pact = new Casino.Domain.Entities.Pact();
				pact.PlayId = play.PlayId;
				pact.CustNo = play.CustNo;
				pact.AppNo = play.AppNo;
				pact.Vtp = outGameState.PlayState.Staked;
				pact.Vtw = outGameState.PlayState.Won;
				pact.Data = Casino.Domain.Helpers.XmlHelper.SerializeObject<GameState>(outGameState);
				_casinoGameDal.InsertPact(pact);
				// PactId is read after InsertPact returns, so the play points at the pact that was
				// just inserted.
				play.PactId = pact.PactId;

				play.GameState = pact.Data;
				_casinoGameDal.UpdatePlay(play);

				// The balance update gets this turn's Staked and Paid. Paid is non-zero only on
				// the turn that completes the play, when the whole TotalWon is paid out.
				_casinoGameDal.UpdateBalance(_customer, play, outGameState.PlayState.Staked, outGameState.PlayState.Paid);
				
				if(play.IsComplete)
					{
					_casinoGameDal.EndPlay(play);
					}
				}

			//The Response
			outGameMessage = new GameMessage();
			// The response carries the customer loaded at the start of this request, not one
			// re-read after UpdateBalance.
			outGameMessage.Customer = _customer;
			outGameMessage.GameState = outGameState;
		
			GameResponse gameResponse = new GameResponse();
			gameResponse.Action = "play";
			gameResponse.Payload = Casino.Domain.Helpers.XmlHelper.SerializeObject<GameMessage>(outGameMessage);
			return gameResponse;
			}

		/// <summary>
		/// Uses the same cap as DoPlay's clipping. With clipping on, a TotalWon of exactly 200
		/// counts as reached.
		/// </summary>
		private bool MaxWinReached(decimal totalWin)
			{
			if(!this.ClipWinnings)
				{
				return false;
				}
			return (totalWin >= MAX_WIN);
			}

		
		/// <summary>
		/// Runs one player action against the server state, which is changed in place. Won and Paid
		/// are per-turn values, reset first. TotalWon, TotalStaked and TotalPaid accumulate across
		/// the play's turns. An action matching none of the handlers runs no handler, but the steps
		/// below still run.
		/// </summary>
		public void DoPlay(ref GameState clientGameState, ref GameState serverGameState)
			{
			if(serverGameState.PlayState.IsComplete)
				{
				throw new System.ApplicationException("Play is complete");
				}

			serverGameState.PlayState.Won = 0;
			serverGameState.PlayState.Paid = 0;

			//Process player action
			if(clientGameState.PlayState.Action == "SpinReels")
				{
				DoStart(ref clientGameState, ref serverGameState);
				} 
			else if(clientGameState.PlayState.Action == "DrawCards")
				{
				DoDraw(ref clientGameState, ref serverGameState);
				}
			else if(clientGameState.PlayState.Action == "GambleRed")
				{
				DoGamble(ref clientGameState, ref serverGameState);
				}
			else if(clientGameState.PlayState.Action == "GambleBlack")
				{
				DoGamble(ref clientGameState, ref serverGameState);
				}
			else if(clientGameState.PlayState.Action == "Collect")
				{
				DoCollect(ref clientGameState, ref serverGameState);
				}

			//Check if capping
			if(this.ClipWinnings)
				{
				// Trims this turn's win so the play total never goes past MAX_WIN. For example, a
				// TotalWon of 150 with a Won of 80 becomes a Won of 50, making TotalWon 200.
				if(serverGameState.PlayState.TotalWon + serverGameState.PlayState.Won > MAX_WIN)
					{
					serverGameState.PlayState.Won = MAX_WIN - serverGameState.PlayState.TotalWon;
					}
				}

			//Update Totals
			serverGameState.PlayState.TotalWon += serverGameState.PlayState.Won;
			serverGameState.PlayState.TotalStaked += serverGameState.PlayState.Staked;

			bool paid = false;
			// Completion is decided in this order. A finished gamble completes the play.
			// Otherwise, reaching the cap completes it. Otherwise, after a draw, the play either
			// ends or moves into the gamble.
			if(serverGameState.PlayState.GambleModel != null)
				{
				if(serverGameState.PlayState.GambleModel.IsComplete)
					{
					paid = true;
					serverGameState.PlayState.IsComplete = true;
					}
				}
			else if(MaxWinReached(serverGameState.PlayState.TotalWon))
				{
				paid = true;
				serverGameState.PlayState.IsComplete = true;
				}
			else if(serverGameState.PlayState.Action == "DrawCards")
				{
				// After the draw, a total of 0 or less, or above 100, ends the play. For example,
				// a total of 30 starts a gamble at 30, while 120 is paid out at once.
				bool enterGamble = true;
				if(serverGameState.PlayState.TotalWon <= 0.0m)
					{
					enterGamble = false;
					}
				else if(serverGameState.PlayState.TotalWon > 100.0m)
					{
					enterGamble = false;
					}

				if(enterGamble == false)
					{
					paid = true;
					serverGameState.PlayState.IsComplete = true;
					}
				else
					{
					GambleModel gambleModel = new GambleModel();
					gambleModel.InitialWin = gambleModel.CurrentWin = serverGameState.PlayState.TotalWon;
					serverGameState.PlayState.GambleModel = gambleModel;
					}
				}
	

			if(paid == true)
				{
				// The payout is the whole TotalWon at completion, not the sum of per-turn Won
				// values. This matters after a gamble, where DoGamble and DoCollect overwrite
				// TotalWon.
				serverGameState.PlayState.Paid = serverGameState.PlayState.TotalWon;
				serverGameState.PlayState.TotalPaid += serverGameState.PlayState.Paid;
				}

			//Virtual Till
			if(serverGameState.PlayState.IsComplete)
				{
				// At completion, the amount paid over the play must equal the amount won. Any
				// mismatch aborts the request before ProcessPlay persists the turn.
				if(serverGameState.PlayState.TotalPaid < serverGameState.PlayState.TotalWon)
					{
					throw new System.ApplicationException("TotalPaid < TotalWon");
					}
				else if(serverGameState.PlayState.TotalPaid > serverGameState.PlayState.TotalWon)
					{
					throw new System.ApplicationException("TotalPaid > TotalWon");
					}
				}
			
			//Adjust Comp
			if(serverGameState.CompState != null)
				{
				serverGameState.CompState.Vtp += serverGameState.PlayState.Staked;
				serverGameState.CompState.Vtw += serverGameState.PlayState.Paid;
				
				// BaseComp falls by the Rtp share of each stake and rises by each payout. With an
				// Rtp of 80, staking 1.0 and being paid 0 moves it by -0.8, and a later payout of
				// 5.0 adds 5.0.
				serverGameState.CompState.BaseComp -= this._casinoGameConfiguration.Rtp / 100.0m * serverGameState.PlayState.Staked;
				serverGameState.CompState.BaseComp += serverGameState.PlayState.Paid;

				System.Console.WriteLine("Rtp: {0}",this._casinoGameConfiguration.Rtp);
				System.Console.WriteLine("BaseComp: {0}", serverGameState.CompState.BaseComp);
				//Maintain loss window
				if(serverGameState.PlayState.Staked > 0.0m)
					{
					// Pslw counts staked turns since the last payout. Any turn with a payout
					// resets it to 0, including a turn that is both staked and paid.
					serverGameState.CompState.Pslw =serverGameState.CompState.Pslw + 1;
					}
				if(serverGameState.PlayState.Paid > 0.0m)
					{
					serverGameState.CompState.Pslw = 0;
					}
				}
			}

		/// <summary>
		/// Deals the opening five cards for a SpinReels turn. Stake becomes this turn's Staked, and
		/// any paying hand is priced as its multiplier times TotalStaked.
		/// </summary>
		private void DoStart(ref GameState clientGameState, ref GameState serverGameState)
			{
			if(clientGameState.PlayState.Stake <= 0)
				{
				throw new System.ApplicationException(string.Format("Invalid Stake {0}", clientGameState.PlayState.Stake));
				}
			serverGameState.PlayState.Action = "SpinReels";
			serverGameState.PlayState.Stake = clientGameState.PlayState.Stake;
			serverGameState.PlayState.Staked = clientGameState.PlayState.Stake;
			serverGameState.PlayState.Won = 0;

			int loopCount = 0;
			bool done = false;
			int startCode = clientGameState.PlayState.StartCode;
			while(done == false)
				{
				loopCount += 1;
				//Accumulate winnings for this turn
				decimal totalWin = 0.0m;
				serverGameState.PlayState.BaseGame = new BaseGameModel();

				Deck deck = new Deck();
				// Shuffle receives the client's PlayId, and the StartCode then selects which cards
				// GetCardsToDeal returns.
				deck.Shuffle(clientGameState.PlayState.PlayId);
				serverGameState.PlayState.BaseGame.Deck = deck;

				Hand hand = new Hand();
				hand.Cards = deck.GetCardsToDeal(startCode);
				serverGameState.PlayState.BaseGame.Hand = hand;
				

				HandWin handWin = HandWinCheck(hand.Cards);
				if(handWin != null)
					{
					// HandWinCheck returns a multiplier, which is scaled by TotalStaked.
					// TotalStaked is only increased after this handler returns, in DoPlay.
					handWin.Win = serverGameState.PlayState.TotalStaked * handWin.Win;
					totalWin += handWin.Win;
					serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
					}

				serverGameState.PlayState.BaseGame.Win = totalWin;
				serverGameState.PlayState.Won = totalWin;

				if(serverGameState.CompState == null)
					{
					done = true;
					break;
					}

				else if(serverGameState.CompState.BaseComp <= -100.0m)
					{
					done = true;
					break;
					}
				else if(serverGameState.CompState.BaseComp >= 100.0m)
					{
					done = true;
					break;
					}
				else
					{
					done = true;
					break;
					}
				}
			}

		/// <summary>
		/// Replaces the non-held cards for a DrawCards turn. The stake is not charged again, so
		/// Staked is 0, and a paying hand is priced against the TotalStaked accumulated by the
		/// spin.
		/// </summary>
		private void DoDraw(ref GameState clientGameState, ref GameState serverGameState)
			{

			serverGameState.PlayState.Action = "DrawCards";
			serverGameState.PlayState.Staked = 0;
			serverGameState.PlayState.Won = 0;

			int loopCount = 0;
			bool done = false;
			int startCode = clientGameState.PlayState.StartCode;
			while(done == false)
				{
				loopCount += 1;
				//Accumulate winnings for this turn
				decimal totalWin = 0.0m;

				// Reuses the deck stored with the server state and shuffles it again with the
				// PlayId before drawing.
				Deck deck = serverGameState.PlayState.BaseGame.Deck;
				deck.Shuffle(clientGameState.PlayState.PlayId);

				Hand hand = new Hand();
				// The held cards come from the client's hand, while the current cards come from
				// the server's stored hand.
				hand.Cards = deck.GetCardsToDraw(startCode, serverGameState.PlayState.BaseGame.Hand.Cards, clientGameState.PlayState.BaseGame.Hand.Holds);
				serverGameState.PlayState.BaseGame.Hand = hand;
				
				HandWin handWin = HandWinCheck(hand.Cards);
				if(handWin != null)
					{
					handWin.Win = serverGameState.PlayState.TotalStaked * handWin.Win;
					totalWin += handWin.Win;
					serverGameState.PlayState.BaseGame.Hand.HandWin = handWin;
					}

				serverGameState.PlayState.BaseGame.Win = totalWin;
				serverGameState.PlayState.Won = totalWin;

				if(serverGameState.CompState == null)
					{
					done = true;
					break;
					}

				else if(serverGameState.CompState.BaseComp <= -100.0m)
					{
					done = true;
					break;
					}
				else if(serverGameState.CompState.BaseComp >= 100.0m)
					{
					done = true;
					break;
					}
				else
					{
					done = true;
					break;
					}

				}

			}
		/// <summary>
		/// Ends a gamble by keeping its current value. DoPlay then sees the completed GambleModel
		/// and pays out the whole TotalWon.
		/// </summary>
		private void DoCollect(ref GameState clientGameState, ref GameState serverGameState)
			{
			if(serverGameState.PlayState.GambleModel == null)
				{
				throw new System.ApplicationException("No gamble model found");
				}
			if(serverGameState.PlayState.GambleModel.IsComplete)
				{
				throw new System.ApplicationException("Gamble is already complete");
				}
			serverGameState.PlayState.Action = "Collect";
			serverGameState.PlayState.Staked = 0;
			serverGameState.PlayState.Won = 0;
			serverGameState.PlayState.GambleModel.IsComplete = true;
			// TotalWon is overwritten by the gamble value, not added to. For example, a win of 30
			// doubled twice leaves TotalWon at 120.
			serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
			}

		/// <summary>
		/// Plays one double-or-nothing round on GambleModel.CurrentWin. A win doubles the value and
		/// a loss sets it to 0 and ends the gamble. The drawn card is chosen afterwards to match
		/// the outcome.
		/// </summary>
		private void DoGamble(ref GameState clientGameState, ref GameState serverGameState)
			{
			if(serverGameState.PlayState.GambleModel == null)
				{
				throw new System.ApplicationException("No gamble model found");
				}
			if(serverGameState.PlayState.GambleModel.IsComplete)
				{
				throw new System.ApplicationException("Gamble is already complete");
				}
			serverGameState.PlayState.Action = "Gamble";
			serverGameState.PlayState.Staked = 0;
			serverGameState.PlayState.Won = 0;

			// The win chance is 50 out of 100, or 47 once BaseComp has reached 100. CompState must
			// be present here.
			int winChance = 50;
			if(serverGameState.CompState.BaseComp >= 100.0m)
				{
				winChance = 47;
				}

			Draw outDraw = null;
			if(this.NextRandom(0, 100) < winChance) //Win
				{
				serverGameState.PlayState.GambleModel.GambleWon = true;
				// Doubling to 100 or more ends the gamble. For example, 30 becomes 60 and then
				// 120, which completes it.
				serverGameState.PlayState.GambleModel.CurrentWin *= 2;
				if(serverGameState.PlayState.GambleModel.CurrentWin >= 100.0m)
					{
					serverGameState.PlayState.GambleModel.IsComplete = true;
					}
				int suit = 0;
				// On a win, the card's suit agrees with the colour the player picked: suit 1 or 3
				// for GambleRed, and 2 or 4 otherwise. A loss takes the opposite pair.
				if(clientGameState.PlayState.Action == "GambleRed")
					{
					suit = (this.NextRandom(0, 100) < 50 ? 1 : 3) ;
					}
				else
					{
					suit = (this.NextRandom(0, 100) < 50 ? 2 : 4) ;
					}
				// The rank is drawn from 2 to 14, because NextRandom's upper bound is exclusive.
				outDraw = new Draw(this.NextRandom(2, 15), suit);
				}
			else //Lose
				{
				serverGameState.PlayState.GambleModel.GambleWon = false;
				serverGameState.PlayState.GambleModel.CurrentWin = 0m;
				serverGameState.PlayState.GambleModel.IsComplete = true;
				int suit = 0;
				if(clientGameState.PlayState.Action == "GambleRed")
					{
					suit = (this.NextRandom(0, 100) < 50 ? 2 : 4) ;
					}
				else
					{
					suit = (this.NextRandom(0, 100) < 50 ? 1 : 3) ;
					}
				outDraw = new Draw(this.NextRandom(2, 15), suit);
				}

			// Keeps only the 13 most recent draws, removing the oldest first.
			serverGameState.GambleDraws.Add(outDraw);
			while(serverGameState.GambleDraws.Count > 13)	
				{
				serverGameState.GambleDraws.RemoveAt(0);
				}
			serverGameState.PlayState.GambleModel.Draw = outDraw;
			if(serverGameState.PlayState.GambleModel.IsComplete)
				{
				// TotalWon only changes when the gamble ends. For a loss, it becomes 0 and nothing
				// is paid.
				serverGameState.PlayState.TotalWon = serverGameState.PlayState.GambleModel.CurrentWin;
				}
			}

		/// <summary>
		/// Returns a uniform value from minValue up to, but not including, maxValue. It uses the
		/// generator's bytes and rejection sampling. Equal bounds return minValue.
		/// </summary>
		private int NextRandom(int minValue, int maxValue)
			{
			uint range = (uint)(maxValue - minValue);
			if(range == 0)
				{
				return minValue;
				}
			// Values at or above limit are discarded so every remainder is equally likely. For a
			// range of 100, uint.MaxValue % 100 is 95, so limit is 4294967200, a multiple of 100.
			uint limit = uint.MaxValue - (uint.MaxValue % range);
			byte[] bytes = new byte[4];
			uint value;
			do
				{
				this._rnd.GetBytes(bytes);
				value = BitConverter.ToUInt32(bytes, 0);
				}
			while(value >= limit);
			return (int)(minValue + (value % range));
			}


		#region Hand Helper

		/// <summary>
		/// Scores a hand by its type and writes the multiplier into handWin.Win. Near-miss types
		/// such as OneFromFlush have no case in the switch, so they keep a Win of 0 but still
		/// return hints for display.
		/// </summary>
		private HandWin HandWinCheck(Card[] cards)
			{
			PrintCards(cards);
			HandWin handWin = GetHandWin(cards);
			if(handWin != null && handWin.HandType != HandType.None)
				{
				PrintHint(handWin.HandType.ToString(), handWin.Hints);

				decimal win = 0.0m;
				switch(handWin.HandType)
					{
					case HandType.RoyalFlush: 		win = 200.0m; break;
					case HandType.StraightFlush: 	win = 50.0m; break;
					case HandType.FourOfAKind:  	win = 25.0m; break;
					case HandType.FullHouse:   		win = 10.0m; break;
					case HandType.Flush:   			win = 6.0m; break;
					case HandType.Straight: 		win = 4.0m; break;
					case HandType.ThreeOfAKind: 	win = 2.0m; break;
					case HandType.TwoPair: 			win = 1.5m; break;
					case HandType.HighPair: 		win = 1.0m; break;
					}

				handWin.Win = win;
				}
			return handWin;
			}

		/// <summary>
		/// Tests hand types from strongest to weakest and returns the first match, so a full house
		/// is never reported as three of a kind or a pair. Returns null when nothing, not even a
		/// near miss, is found.
		/// </summary>
		private HandWin GetHandWin(Card[] cards)
			{
			HandWin handWin = new HandWin();
			Card[] sortedByRank = SortByRank(cards);
			Card[] sortedBySuit = SortBySuit(cards);
				
			int[] straight = this.Straight(sortedByRank);
			int[] flush = this.Flush(sortedBySuit);
			if(straight != null && flush != null) //Straight and Flush
				{
				// In a rank-sorted straight flush, a lowest card of 10 means 10 through ace, which
				// makes it royal.
				if(sortedByRank[0].Rank == 10) //Royal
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

			int[] four = this.FourOfAKind(sortedByRank);
			if(four != null)
				{
				handWin.HandType = HandType.FourOfAKind;
				handWin.Hints = four;
				return handWin;
				}

			int[] fullHouse = this.FullHouse(sortedByRank);
			if(fullHouse != null)
				{
				handWin.HandType = HandType.FullHouse;
				handWin.Hints = fullHouse;
				return handWin;
				}
				

			if(flush != null)
				{
				handWin.HandType = HandType.Flush;
				handWin.Hints = flush;
				return handWin;
				}

			if(straight != null)
				{
				handWin.HandType = HandType.Straight;
				handWin.Hints = straight;
				return handWin;
				}
	
			int[] three;
			if((three = this.ThreeOfAKind(sortedByRank)) != null)
				{
				handWin.HandType = HandType.ThreeOfAKind;
				handWin.Hints = three;
				return handWin;
				}
						
			int[] twoPair;
			if((twoPair = this.TwoPair(sortedByRank)) != null)
				{
				handWin.HandType = HandType.TwoPair;
				handWin.Hints = twoPair;
				return handWin;
				}
						
			int[] highPair;
			if((highPair = this.HighPair(sortedByRank)) != null)
				{
				handWin.HandType = HandType.HighPair;
				handWin.Hints = highPair;
				return handWin;
				}
			

			// Near-miss types are only checked once no paying hand has been found.
			int[] oneFromRoyalFlush;
			if((oneFromRoyalFlush = this.OneFromRoyalFlush(cards)) != null)
				{
				handWin.HandType = HandType.OneFromRoyalFlush;
				handWin.Hints = oneFromRoyalFlush;
				return handWin;
				}

			int[] straight4 = this.Straight4(sortedByRank);
			int[] flush4 = this.Flush4(sortedBySuit);
			if(straight4 != null) //One from inside straight
				{
				handWin.HandType = HandType.OneFromInsideStraight;
				handWin.Hints = straight4;
				return handWin;
				}
			else if(flush4 != null) //One from flush
				{
				handWin.HandType = HandType.OneFromFlush;
				handWin.Hints = flush4;
				return handWin;
				}
			
			return null;
			}

		/// <summary>
		/// Expects a hand of five cards sorted by rank
		/// </summary>
		private int[] Straight(Card[] hand)
			{
			// Checks that the five cards of a rank-sorted hand step down by one rank from the top
			// card. The hints list Reel values from the highest card downwards.
			for(int i = 4; i >= 4; i--)
				{
				int[] hint = new int[5];
				int count = 0;
				for(int j = 0; j < 5; j++)
					{
					int x = i-j;
					if(hand[x].Rank != hand[i].Rank-j)
						{
						break;
						}
					else
						{
						count++;
						hint[j] = hand[x].Reel;
						}
					}
				if(count == 5)
					{
					return hint;
					}
				}
			// ace low: 2 3 4 5 A
			if(hand[0].Rank == 2 && hand[1].Rank == 3 && hand[2].Rank == 4 && hand[3].Rank == 5 && hand[4].Rank == 14)
				{
				// Covers the ace-low straight, where the ace sorts last with rank 14. The hint
				// order puts the five first and the ace last.
				return new int[] { hand[3].Reel, hand[2].Reel, hand[1].Reel, hand[0].Reel, hand[4].Reel };
				}
			return null;
			}

		/// <summary>
		/// Finds four consecutive ranks in either the top four or the bottom four positions of a
		/// rank-sorted hand.
		/// </summary>
		private int[] Straight4(Card[] hand)
			{
			for(int i = 4; i >= 3; i--)
				{
				int[] hint = new int[4];
				int count = 0;
				for(int j = 0; j < 4; j++)
					{
					int x = i-j;
					if(hand[x].Rank != hand[i].Rank-j)
						{
						break;
						}
					else
						{
						count++;
						hint[j] = hand[x].Reel;
						}
					}
			
				if(count == 4)
					{
					return hint;
					}
				}
			return null;
			}

		/// <summary>
		/// Same test as Straight4, for three consecutive ranks starting from each of the top three
		/// positions.
		/// </summary>
		private int[] Straight3(Card[] hand)
			{
			for(int i = 4; i >= 2; i--)
				{
				int[] hint = new int[3];
				int count = 0;
				for(int j = 0; j < 3; j++)
					{
					int x = i-j;
					if(hand[x].Rank != hand[i].Rank-j)
						{
						break;
						}
					else
						{
						count++;
						hint[j] = hand[x].Reel;
						}
					}
			
				if(count == 3)
					{
					return hint;
					}
				}
			return null;
			}

		/// <summary>
		/// Expects a hand of five cards sorted by suit
		/// </summary>
		private int[] Flush(Card[] hand)
			{
			// On a suit-sorted hand, all five cards must match the suit of the last card.
			for(int i = 4; i >= 4; i--)
				{
				int[] hint = new int[5];
				int count = 0;
				for(int j = 0; j < 5; j++)
					{
					int x = i-j;
					if(hand[x].Suit != hand[i].Suit)
						{
						break;
						}
					else
						{
						count++;
						hint[j] = hand[x].Reel;
						}
					}
			
				if(count == 5)
					{
					return hint;
					}
				}
			return null;
			}


		/// <summary>
		/// On a suit-sorted hand, four matching suits can only sit at positions 1 to 4 or 0 to 3.
		/// </summary>
		private int[] Flush4(Card[] hand)
			{
			for(int i = 4; i >= 3; i--)
				{
				int[] hint = new int[4];
				int count = 0;
				for(int j = 0; j < 4; j++)
					{
					int x = i-j;
					if(hand[x].Suit != hand[i].Suit)
						{
						break;
						}
					else
						{
						count++;
						hint[j] = hand[x].Reel;
						}
					}
			
				if(count == 4)
					{
					return hint;
					}
				}
			return null;
			}

		/// <summary>
		/// Same test as Flush4, for three cards of one suit ending at position 4, 3 or 2.
		/// </summary>
		private int[] Flush3(Card[] hand)
			{
			for(int i = 4; i >= 2; i--)
				{
				int[] hint = new int[3];
				int count = 0;
				for(int j = 0; j < 3; j++)
					{
					int x = i-j;
					if(hand[x].Suit != hand[i].Suit)
						{
						break;
						}
					else
						{
						count++;
						hint[j] = hand[x].Reel;
						}
					}
			
				if(count == 3)
					{
					return hint;
					}
				}
			return null;
			}

		/// <summary>
		/// Four equal ranks in a sorted hand occupy positions 1 to 4 or 0 to 3.
		/// </summary>
		private int[] FourOfAKind(Card[] hand)
			{
			for(int i = 4; i >= 3; i--)
				{
				int[] hint = new int[4];
				int count = 0;
				for(int j = 0; j < 4; j++)
					{
					int x = i-j;
					if(hand[x].Rank != hand[i].Rank)
						{
						break;
						}
					else
						{
						hint[j] = hand[x].Reel;
						count++;
						}
					}
			
				if(count == 4)
					{
					return hint;
					}
				}
			return null;
			}

		/// <summary>
		/// Three equal ranks end at position 4, 3 or 2. A full house is tested earlier, so a match
		/// here means no second pair.
		/// </summary>
		private int[] ThreeOfAKind(Card[] hand)
			{
			for(int i = 4; i >= 2; i--)
				{
				int[] hint = new int[3];
				int count = 0;
				for(int j = 0; j < 3; j++)
					{
					int x = i-j;
					if(hand[x].Rank != hand[i].Rank)
						{
						break;
						}
					else
						{
						hint[j] = hand[x].Reel;
						count++;
						}
					}
			
				if(count == 3)
					{
					return hint;
					}
				}

			return null;
			}

		/// <summary>
		/// Handles the three two-pair layouts of a rank-sorted hand: ABBCC, AABBC and AACBB. Each
		/// layout checks that the two pairs differ.
		/// </summary>
		private int[] TwoPair(Card[] cards)
			{
			int[] hint = new int[4];
			if(cards[0].Rank != cards[1].Rank)
				{
				if(cards[1].Rank == cards[2].Rank && cards[3].Rank != cards[1].Rank && cards[4].Rank == cards[3].Rank)
					{
					hint[0] = cards[1].Reel;
					hint[1] = cards[2].Reel;
					hint[2] = cards[3].Reel;
					hint[3] = cards[4].Reel;
					return hint;
					}

				}
			else //First two are same
				{
				if(cards[0].Rank != cards[2].Rank)
					{
					if(cards[2].Rank == cards[3].Rank && cards[2].Rank != cards[4].Rank)
						{
						hint[0] = cards[0].Reel;
						hint[1] = cards[1].Reel;
						hint[2] = cards[2].Reel;
						hint[3] = cards[3].Reel;
						return hint;
						}
					else if(cards[3].Rank == cards[4].Rank && cards[3].Rank != cards[2].Rank)
						{
						hint[0] = cards[0].Reel;
						hint[1] = cards[1].Reel;
						hint[2] = cards[3].Reel;
						hint[3] = cards[4].Reel;
						return hint;
						}

					}
				}

			return null;
			}

		/// <summary>
		/// Finds the highest pair of jacks or better, scanning adjacent positions from the top. A
		/// pair below rank 11 does not count.
		/// </summary>
		private int[] HighPair(Card[] cards)
			{
			int[] hint = new int[2];
			for(int i = 3; i >= 0; i--)
				{
				if(cards[i].Rank >= 11)
					{
					if(cards[i].Rank == cards[i+1].Rank)
						{
						hint[0] = cards[i].Reel;
						hint[1] = cards[i+1].Reel;
						return hint;
						}
					}
				}
			return null;
			}

		/// <summary>
		/// Counts the run of equal ranks from the top, then the next run below it. For example,
		/// ranks 5 5 9 9 9 give 3 and 2. The hints are the positions 0 to 4, not Reel values.
		/// </summary>
		private int[] FullHouse(Card[] cards)
			{
			int count1 = 0, count2 = 0;
			int x = 4;
			int y = x;
			for(; x >= 0; x--)
				{
				if(cards[x].Rank != cards[y].Rank) { break; } else { count1++; }
				}
			y = x;
			for(; x >= 0; x--)
				{
				if(cards[x].Rank != cards[y].Rank) { break; } else { count2++; }
				}

			if((count1 == 3 && count2 == 2) || (count1 == 2 && count2 == 3))
				{
				return new int[] {0,1,2,3,4};
				}

			return null;
			}

		/// <summary>
		/// Accepts five MatchingCards that AreMatchingCardsTheSameSuit reports as one suit, after
		/// asking MatchMaker for ranks 10 to 14.
		/// </summary>
		private int[] RoyalFlush(Card[] cards)
			{
			MatchMaker matchMaker = new MatchMaker(cards);
			matchMaker.FindRank(10);
			matchMaker.FindRank(11);
			matchMaker.FindRank(12);
			matchMaker.FindRank(13);
			matchMaker.FindRank(14);
			if(matchMaker.MatchingCards.Count == 5)
				{
				if(matchMaker.AreMatchingCardsTheSameSuit())
					{
					return matchMaker.GetHints();
					}
				}
			return null;
			}

		/// <summary>
		/// Returns MatchMaker's hints when it reports exactly four matching cards for ranks 10 to
		/// 14, all in one suit.
		/// </summary>
		private int[] OneFromRoyalFlush(Card[] cards)
			{
			MatchMaker matchMaker = new MatchMaker(cards);
			matchMaker.FindRank(10);
			matchMaker.FindRank(11);
			matchMaker.FindRank(12);
			matchMaker.FindRank(13);
			matchMaker.FindRank(14);
			if(matchMaker.MatchingCards.Count == 4)
				{
				if(matchMaker.AreMatchingCardsTheSameSuit())
					{
					return matchMaker.GetHints();
					}
				}
			return null;
			}


		/// <summary>
		/// Returns the index of the first card with this rank and suit, or -1 when there is none.
		/// </summary>
		private int FindCardInHand(Card[] hand, int rank, int suit)
			{
			for(int i = 0; i < 5; i++)
				{
				if(hand[i].Suit == suit)
					{
					if(hand[i].Rank == rank)
						{
						return i;
						}
					}
				}
			return -1;
			}


		/// <summary>
		/// Builds copies ordered by rank, and by suit within a rank. If the hand does not hold five
		/// distinct cards, the missing slots at the end stay null.
		/// </summary>
		private Card[] SortByRank(Card[] hand)
			{
			Card[] sortedByRank = new Card[5];

			int index = 0;
			for(int rank = 2; rank <= 14; rank++)
				{
				for(int suit = 1; suit <= 4; suit++)
					{
					int foundIndex = this.FindCardInHand(hand, rank, suit);
					if(foundIndex >=0)
						{
						Card card = new Card(hand[foundIndex]);
						sortedByRank[index] = card;
						index++;
						if(index >= 5)
							{
							return sortedByRank;
							}
						}
					}
				}

			return sortedByRank;
			}

		/// <summary>
		/// Builds copies ordered by suit, and by rank within a suit, so cards of one suit sit next
		/// to each other for the flush tests.
		/// </summary>
		private Card[] SortBySuit(Card[] hand)
			{
			Card[] sortedBySuit = new Card[5];

			int index = 0;
			for(int suit = 1; suit <= 4; suit++)
				{
				for(int rank = 2; rank <= 14; rank ++)
					{
					int foundIndex = this.FindCardInHand(hand, rank, suit);
					if(foundIndex >=0)
						{
						Card card = new Card(hand[foundIndex]);
						sortedBySuit[index] = card;
						index++;
						if(index >= 5)
							{
							return sortedBySuit;
							}
						}
					}
				}

			return sortedBySuit;
			}

		#endregion

		#region Logging

		/// <summary>
		/// Prints a marker under each of the five positions whose index appears in hint, followed
		/// by the hand type name.
		/// </summary>
		public void PrintHint(string msg, int[] hint)
			{
			for(int i = 0; i < 5; i++)
				{
				bool isInHint = false;
				for(int j = 0; j < hint.Length; j++)
					{
					if(hint[j] == i)
						{
						isInHint = true;
						break;
						}
					}
				if(isInHint == true) {Console.Write("^^  "); } else { Console.Write("    ");}
				}
			Console.WriteLine(" " + msg);
			}

		public void PrintCards(Card[] cards)
			{
			for(int i = 0; i < cards.Length; i++)
				{
				Console.Write(string.Format("{0}, ", cards[i].ToString()));
				}
			Console.WriteLine();
			}
		#endregion
		}
	}

namespace Casino.JacksOrBetter.Kiosk
{
    using Casino.Poker.Domain;

    /// <summary>
    /// Answers the requests of the HTTP API through the game service, under the kiosk's app id.
    /// </summary>
    public class ApiController
    {
        private readonly IPokerGameService _gameService;
        private readonly string _appId;

        public ApiController(IPokerGameService gameService, string appId)
        {
            _gameService = gameService;
            _appId = appId;
        }

        public string AppRequest(string data)
        {
            return _gameService.ProcessRequest(_appId, data);
        }
    }
}

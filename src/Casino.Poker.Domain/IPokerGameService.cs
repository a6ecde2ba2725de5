/*
 * Takes an app id and an XML request, and answers with an XML response.
 */
using Casino.Poker.Domain.Objects;

namespace Casino.Poker.Domain
{
    public interface IPokerGameService
    {
        string ProcessRequest(string appPid, string request);

        void DoPlay(ref GameState clientGameState, ref GameState serverGameState);
    }
}

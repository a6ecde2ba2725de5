/*
 * Sends the host's calls to the Flash movie. Each public method names one movie function and
 * passes its values, which Call wraps in a FlashCallback's invoke XML and hands to CallFunction.
 * Every argument, numbers included, becomes the text of a string element.
 */
namespace FlashHelper
{
    using System.Collections;
    using AxShockwaveFlashObjects;

    /// <summary>
    /// Calls the movie's functions.
    /// </summary>
    public class Flash
    {
        private readonly AxShockwaveFlash _movie;

        public Flash(AxShockwaveFlash movie)
        {
            _movie = movie;
        }

        public void Configure(string platformId, string category, decimal rtp)
        {
            Call("Configure", platformId, category, rtp);
        }

        public void SetWallet(decimal credit, decimal bank)
        {
            Call("SetWallet", credit, bank);
        }

        public void SetInputs(int closedSwitches)
        {
            Call("SetInputs", closedSwitches);
        }

        private void Call(string name, params object[] args)
        {
            _movie.CallFunction(new FlashCallback(name, new ArrayList(args)).CommandString);
        }
    }
}

using Casino.Domain.Entities;

namespace Casino.Game.Dal
{
    /// <summary>
    /// Storage for a game's customers, plays and pacts; plays are looked up by customer number and
    /// app number.
    /// </summary>
    public interface ICasinoGameDal
    {
        Customer GetCustomer(string custNo);

        Play GetLastPlay(string custNo, string appNo);

        void NewPlay(Customer customer, Play play);

        void UpdatePlay(Play play);

        void UpdateBalance(Customer customer, Play play, decimal staked, decimal paid);

        void EndPlay(Play play);

        void InsertPact(Pact pact);

        void DeleteOldPlays(string custNo, string appNo, int keep);
    }
}

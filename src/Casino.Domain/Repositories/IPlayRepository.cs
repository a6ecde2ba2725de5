/*
 * Finds a customer's newest play in an app, and adds and updates plays; CasinoGameDal implements
 * it.
 */
using Casino.Domain.Entities;

namespace Casino.Domain.Repositories
{
    public interface IPlayRepository
    {
        Play GetLastPlay(string custNo, string appNo);

        void InsertPlay(Play play);

        void UpdatePlay(Play play);

        void SaveChanges();
    }
}

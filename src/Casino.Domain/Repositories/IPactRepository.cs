/*
 * Adds pacts; CasinoGameDal numbers each one and rewrites its file.
 */
using Casino.Domain.Entities;

namespace Casino.Domain.Repositories
{
    public interface IPactRepository
    {
        void InsertPact(Pact pact);

        void SaveChanges();
    }
}

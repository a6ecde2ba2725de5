/*
 * Reads and writes customers by number; CasinoGameDal implements it over its file.
 */
using Casino.Domain.Entities;

namespace Casino.Domain.Repositories
{
    public interface ICustomerRepository
    {
        Customer GetCustomer(string custNo);

        void UpdateCustomer(Customer customer);

        void SaveChanges();
    }
}

/*
 * Keeps the customers, plays and pacts in memory in one Store loaded from an XML file, and
 * rewrites the whole file after each change. Reads return deep copies made by an XML round trip,
 * and writes store copies. A caller's object is therefore never the stored one, and a change
 * sticks only through an update method. InsertPlay only numbers a play; the play enters the list
 * through UpdatePlay, so those calls come in that order. One lock guards the lists, the counters
 * and the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Casino.Domain.Entities;
using Casino.Domain.Helpers;
using Casino.Domain.Repositories;

namespace Casino.Game.Dal
{
    /// <summary>
    /// The store behind every game service: the customers, plays and pacts in one XML file,
    /// read when the store is created and written on every change.
    /// </summary>
    public class CasinoGameDal : ICasinoGameDal, ICustomerRepository, IPlayRepository, IPactRepository
    {
        /// <summary>
        /// What the file holds.
        /// </summary>
        public class Store
        {
            /// <summary>
            /// Last PlayId handed out. It is saved in the file so numbering carries on after a
            /// restart, and the first play gets 1.
            /// </summary>
            public long LastPlayId { get; set; }

            public long LastPactId { get; set; }

            public List<Customer> Customers { get; set; } = new List<Customer>();

            public List<Play> Plays { get; set; } = new List<Play>();

            public List<Pact> Pacts { get; set; } = new List<Pact>();
        }

        /// <summary>
        /// Guards the Store and the file. C# locks are re-entrant, so SaveChanges can lock again
        /// inside the other methods' locks.
        /// </summary>
        private readonly object _lock = new object();

        private readonly string _fileName;

        private readonly Store _store;

        public CasinoGameDal()
            : this("CasinoGameDal.xml")
        {
        }

        public CasinoGameDal(string fileName)
        {
            _fileName = Path.GetFullPath(fileName);
            if (File.Exists(_fileName))
            {
                // An existing file replaces everything, and no anon customer is added then.
                _store = XmlHelper.DeserializeObject<Store>(File.ReadAllText(_fileName));
            }
            else
            {
                // The kiosk's one player
                _store = new Store();
                _store.Customers.Add(new Customer() { CustNo = "anon" });
            }
        }

        public Customer GetCustomer(string custNo)
        {
            lock (_lock)
            {
                return Copy(_store.Customers.FirstOrDefault(c => c.CustNo == custNo));
            }
        }

        public void UpdateCustomer(Customer customer)
        {
            lock (_lock)
            {
                // Remove then add keeps one entry per CustNo; an unknown number just adds a
                // customer.
                _store.Customers.RemoveAll(c => c.CustNo == customer.CustNo);
                _store.Customers.Add(Copy(customer));
                SaveChanges();
            }
        }

        public void UpdateBalance(Customer customer, Play play, decimal staked, decimal paid)
        {
            // Changes the caller's object, then stores a copy: balance 10, staked 1 and paid 5
            // give balance 14, TotalSpent +1 and TotalWon +5.
            customer.Balance -= staked;
            customer.TotalSpent += staked;
            if (paid > 0.0M)
            {
                customer.Balance += paid;
                customer.TotalWon += paid;
            }
            UpdateCustomer(customer);
        }

        public Play GetLastPlay(string custNo, string appNo)
        {
            lock (_lock)
            {
                // The highest PlayId of that customer and app wins; the result is null when there
                // is none.
                return Copy(_store.Plays.Where(p => p.CustNo == custNo && p.AppNo == appNo).OrderBy(p => p.PlayId).LastOrDefault());
            }
        }

        public void NewPlay(Customer customer, Play play)
        {
            InsertPlay(play);
        }

        /// <summary>
        /// Gives the play the next PlayId. The play itself is stored by UpdatePlay, with its game state.
        /// </summary>
        public void InsertPlay(Play play)
        {
            lock (_lock)
            {
                // Saving here persists the counter even though the play is not in the list yet.
                play.PlayId = ++_store.LastPlayId;
                SaveChanges();
            }
        }

        public void UpdatePlay(Play play)
        {
            lock (_lock)
            {
                _store.Plays.RemoveAll(p => p.PlayId == play.PlayId);
                _store.Plays.Add(Copy(play));
                SaveChanges();
            }
        }

        public void EndPlay(Play play)
        {
            UpdatePlay(play);
        }

        public void InsertPact(Pact pact)
        {
            lock (_lock)
            {
                pact.PactId = ++_store.LastPactId;
                _store.Pacts.Add(Copy(pact));
                SaveChanges();
            }
        }

        /// <summary>
        /// Removes all but the newest plays of the customer and app, with their pacts.
        /// </summary>
        public void DeleteOldPlays(string custNo, string appNo, int keep)
        {
            lock (_lock)
            {
                // Sorts newest first and skips keep: plays 1 to 5 with keep 2 give old = 3, 2, 1.
                // A keep of 0 or less removes them all.
                var old = _store.Plays.Where(p => p.CustNo == custNo && p.AppNo == appNo).OrderByDescending(p => p.PlayId).Skip(keep).Select(p => p.PlayId).ToList();
                _store.Plays.RemoveAll(p => old.Contains(p.PlayId));
                _store.Pacts.RemoveAll(p => old.Contains(p.PlayId));
                SaveChanges();
            }
        }

        public void SaveChanges()
        {
            lock (_lock)
            {
                File.WriteAllText(_fileName, XmlHelper.SerializeObject(_store));
            }
        }

        private static T Copy<T>(T item) where T : class
        {
            // Only public read-write properties survive the round trip, and that is all these
            // entities have.
            return item == null ? null : XmlHelper.DeserializeObject<T>(XmlHelper.SerializeObject(item));
        }
    }
}

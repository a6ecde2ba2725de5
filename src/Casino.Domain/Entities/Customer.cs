/*
 * Holds a customer's number, balance, and running totals of money staked and won.
 */
using System;

namespace Casino.Domain.Entities
{
    [Serializable]
    public class Customer
    {
        public string CustNo { get; set; }

        public decimal Balance { get; set; }

        public decimal TotalSpent { get; set; }

        public decimal TotalWon { get; set; }
    }
}

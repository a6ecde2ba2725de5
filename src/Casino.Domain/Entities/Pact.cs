/*
 * A stored record tied to a play by PlayId; CasinoGameDal numbers it on insert and deletes it with
 * its play.
 */
using System;

namespace Casino.Domain.Entities
{
    [Serializable]
    public class Pact
    {
        public Int64 PactId { get; set; }

        public Int64 PlayId { get; set; }

        public string CustNo { get; set; }

        public string AppNo { get; set; }

        public decimal Vtp { get; set; }

        public decimal Vtw { get; set; }

        public string Data { get; set; }
    }
}

/*
 * A stored play of one customer in one app, numbered by PlayId, with a completion flag, a state
 * text, a pact link and its GameState as XML.
 */
using System;

namespace Casino.Domain.Entities
{
    [Serializable]
    public class Play
    {
        public Int64 PlayId { get; set; }

        public string CustNo { get; set; }

        public string AppNo { get; set; }

        public DateTime WhenStartedUtc { get; set; }

        public bool IsComplete { get; set; }

        public string State { get; set; }

        public Int64 PactId { get; set; }

        /// <summary>
        /// Gets or sets the play's GameState as XML.
        /// </summary>
        public string GameState { get; set; }
    }
}

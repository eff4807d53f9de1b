/*
 * Response listing started transaction numbers with an Amount count; the list starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace GardaRio.Models.Responses
{
    public class TseStartedTransactions
    {
        public int Amount { get; set; }
        public List<ulong> StartedTransactions { get; set; } = new List<ulong>();
    }
}

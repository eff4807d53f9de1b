/*
 * Response listing client identifiers with a count; Clients starts as an empty list rather than
 * null.
 */
using System.Collections.Generic;

namespace GardaRio.Models.Responses
{
    public class TseClients
    {
        public int Amount { get; set; }
        public List<string> Clients { get; set; } = new List<string>();
    }
}

/*
 * Response model for a signed transaction: its number, signature counter, log time, signature and
 * the device serial number.
 */
namespace GardaRio.Models.Responses
{
    public class TseTransaction
    {
        public ulong TransactionNumber { get; set; }
        public ulong SignatureCount { get; set; }
        public ulong LogTime { get; set; }
        public string Signature { get; set; }
        public string SerialNumber { get; set; }
    }
}

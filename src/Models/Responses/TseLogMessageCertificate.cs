/*
 * Response wrapping a single log message certificate string.
 */
namespace GardaRio.Models.Responses
{
    public class TseLogMessageCertificate
    {
        public string LogMessageCertificate { get; set; }
    }
}

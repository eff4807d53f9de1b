/*
 * Response model for one entry with its id, type, log message, process data and a Next value.
 */
namespace GardaRio.Models.Responses
{
    public class TseEntry
    {
        public uint Id { get; set; }
        public int Type { get; set; }
        public string LogMessage { get; set; }
        public string ProcessData { get; set; }
        public string Next { get; set; }
    }
}

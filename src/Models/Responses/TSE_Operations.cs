/*
 * Response models for the start, update and finish stages of a multi-step operation. The update
 * stage reports progress as processed against total blocks. The finish stage reports the new
 * state, the first and last signature counters and an error code.
 */
namespace GardaRio.Models.Responses
{
    public class TseTarResponseStart
    {
        public string Data { get; set; }
        public string Result { get; set; }
    }
    public class TseTarResponseUpdate
    {
        public ulong ProcessedBlocks { get; set; }
        public ulong TotalBlocks { get; set; }
        public string Data { get; set; }
    }
    public class TseTarResponseFinish
    {
        public string NewState { get; set; }
        public ulong FirstSignatureCounter { get; set; }
        public ulong LastSignatureCounter { get; set; }
        public int Error { get; set; }
    }
}

/*
 * Response models for a device health query: whether the device needs replacement, and a summary
 * with its uncorrectable ECC error count and three remaining-percentage values.
 */
namespace GardaRio.Models.Responses
{
    public class TseHealthNeedsReplacement
    {
        public bool NeedsReplacement { get; set; }
    }

    public class TseHealthSummary
    {
        public uint UncorrectableEccErrors { get; set; }
        public ushort PercentageRemainingSpareBlocks { get; set; }
        public ushort PercentageRemainingEraseCounts { get; set; }
        public ushort PercentageRemainingTenYearsDataRetention { get; set; }
    }
}

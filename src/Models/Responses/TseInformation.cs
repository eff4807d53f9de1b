/*
 * Response model for a device information query. It covers identification (serial number, public
 * key, versions, form factor), capacity and export size, and signature and transaction counters
 * with their maxima. It also carries registered clients and self-test and PIN-change status. Every
 * numeric member is nullable, so each one stays null when no value was filled in.
 */
namespace GardaRio.Models.Responses
{
    public class TseInformation
    {
        public string SdkVersion { get; set; }
        public string SignatureAlgortihmus { get; set; }
        public string LogTimeFormat { get; set; }
        public string CustomizationIdentifier { get; set; }
        /// <summary>
        /// Status members such as this one are typed int? rather than bool, so they carry the raw
        /// integer value.
        /// </summary>
        public int?   IsDelevopFirmware { get; set; }
        public uint? Capacity { get; set; }
        public uint? Size { get; set; }
        public int? HasValidTime { get; set; }
        public int? HasPassedSelfTest { get; set; }
        public int? IsCtssInterfaceActive { get; set; }
        public int? IsExportEnabledIfCspTestFails { get; set; }
        public int? InitializationStatus { get; set; }
        public int? IsDataImportInProgress { get; set; }
        public int? HasChangedPuk { get; set; }
        public int? HasChangedAdminPin { get; set; }
        public int? HasChangedTimeAdminPin { get; set; }
        public uint? TimeUntilNextSelfTest { get; set; }
        public uint? StartedTransactions { get; set; }
        public uint? MaxStartedTransactions { get; set; }
        public uint? CreatedSignatures { get; set; }
        public uint? MaxSignatures { get; set; }
        public uint? RemainingSignatures { get; set; }
        public uint? MaxTimeSynchronizationDelay { get; set; }
        public string PublicKey { get; set; }
        public string Serialnumber { get; set; }
        public string TseDescription { get; set; }
        public uint? RegisteredClients { get; set; }
        public uint? MaxRegisteredClients { get; set; }
        /// <summary>
        /// ulong? rather than the uint? used for the counters above, so values wider than 32 bits
        /// fit.
        /// </summary>
        public ulong? CertificationExpirationDate { get; set; }
        public ulong? TarExportSizeInSectors { get; set; }
        public ulong? TarExportSize { get; set; }
        public string HardwareVersion { get; set; }
        public string SoftwareVersion { get; set; }
        public string FormFactor { get; set; }
    }
}

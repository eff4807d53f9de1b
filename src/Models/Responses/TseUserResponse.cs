/*
 * Response with an optional error code and remaining retry count, each null when unset.
 */
namespace GardaRio.Models.Responses
{
    
    public class TseUserResponse
    {
        public int? Error { get; set; }
        public int? RemainingRetries { get; set; }

    }
}

/*
 * Message payload pairing a serial number with an IP address, both stored as strings.
 */
namespace MIDENIA.Common.Libraries.ChallengeResponse.Shared.Payload.Messages
{
    public class MetalDetector
    {
        public string SerialNumber { get; set; }
        public string IpAddress { get; set; }
    }
}

/*
 * Holds a factory challenge code paired with a device serial number.
 */
namespace MIDENIA.Common.Libraries.ChallengeResponse.Shared.Models
{
    public class FactoryChallenge
    {
        public string Code { get; set; }
        public string SerialNumber { get; set; }
    }
}

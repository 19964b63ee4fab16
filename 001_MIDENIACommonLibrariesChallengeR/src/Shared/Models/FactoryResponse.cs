/*
 * Holds a factory response code together with a device serial number.
 */
namespace MIDENIA.Common.Libraries.ChallengeResponse.Shared.Models
{
    public class FactoryResponse
    {
        public string Code { get; set; }
        public string SerialNumber { get; set; }
    }
}

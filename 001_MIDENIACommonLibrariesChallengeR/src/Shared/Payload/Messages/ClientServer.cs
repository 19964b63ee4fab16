/*
 * Message payload type whose only content is a settable name string.
 */
namespace MIDENIA.Common.Libraries.ChallengeResponse.Shared.Payload.Messages
{
    public class ClientServer
    {
        public string Name { get; set; }
    }
}

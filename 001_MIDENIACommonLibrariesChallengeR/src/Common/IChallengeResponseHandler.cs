/*
 * Declares a challenge-response contract keyed by a challenge code and a device serial number. It
 * covers producing responses at four access levels, checking supplied responses, and generating
 * challenge codes of a requested length.
 */
namespace MIDENIA.Common.Libraries.ChallengeResponse.Common
{
   public interface IChallengeResponseHandler
   {
      string DeveloperToken { get; }
      string GetFactoryResponseCode(string challengeCode, string serialNumber);
      string GetServiceResponseCode(string challengeCode, string serialNumber);
      string GetDevelopmentResponseCode(string challengeCode, string serialNumber);
		string GetSelfServiceResponseCode(string challengeCode, string serialNumber);
		/// <summary>
		/// Each Check method takes the same challenge and serial number as its matching Get method,
		/// plus the response to test.
		/// </summary>
		bool CheckFactoryResponse(string challengeCode, string serialNumber, string responseCode);
      bool CheckServiceResponse(string challengeCode, string serialNumber, string responseCode);
      bool CheckDevelopmentResponse(string challengeCode, string serialNumber, string responseCode);
		bool CheckSelfServiceResponse(string challengeCode, string serialNumber, string responseCode);
		string GenerateChallengeCode(int length);
   }
}

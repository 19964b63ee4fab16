/*
 * Computes and checks short response codes for four access levels, and creates random hex
 * challenge codes. Each Get method passes a fixed level name to GetResponseCode. Each Check method
 * recomputes the code for its own level and compares it with the caller's code. The token set in
 * the constructor is the only state, so a given token, level, challenge and serial always give the
 * same code.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using MIDENIA.Common.Libraries.ChallengeResponse.Common;

namespace MIDENIA.Common.Libraries.ChallengeResponse
{
    /// <summary>
    /// Signs each response code with the developer token handed in by the caller: the first 4 bytes,
    /// as hex, of an HMAC-SHA256 over the level, the challenge code and the serial number.
    /// </summary>
    public class ChallengeResponseHandler : IChallengeResponseHandler
    {
        public ChallengeResponseHandler(string developerToken)
        {
            DeveloperToken = developerToken;
        }

        public string DeveloperToken { get; }

        public string GetFactoryResponseCode(string challengeCode, string serialNumber)
        {
            return GetResponseCode("Factory", challengeCode, serialNumber);
        }

        public string GetServiceResponseCode(string challengeCode, string serialNumber)
        {
            return GetResponseCode("Service", challengeCode, serialNumber);
        }

        public string GetDevelopmentResponseCode(string challengeCode, string serialNumber)
        {
            return GetResponseCode("Development", challengeCode, serialNumber);
        }

        public string GetSelfServiceResponseCode(string challengeCode, string serialNumber)
        {
            return GetResponseCode("SelfService", challengeCode, serialNumber);
        }

        public bool CheckFactoryResponse(string challengeCode, string serialNumber, string responseCode)
        {
            // The comparison ignores case, so a lowercase hex reply also passes. A null or empty
            // responseCode never equals the 8-character computed code. The other three Check
            // methods work the same way.
            return string.Equals(responseCode, GetFactoryResponseCode(challengeCode, serialNumber), StringComparison.OrdinalIgnoreCase);
        }

        public bool CheckServiceResponse(string challengeCode, string serialNumber, string responseCode)
        {
            return string.Equals(responseCode, GetServiceResponseCode(challengeCode, serialNumber), StringComparison.OrdinalIgnoreCase);
        }

        public bool CheckDevelopmentResponse(string challengeCode, string serialNumber, string responseCode)
        {
            return string.Equals(responseCode, GetDevelopmentResponseCode(challengeCode, serialNumber), StringComparison.OrdinalIgnoreCase);
        }

        public bool CheckSelfServiceResponse(string challengeCode, string serialNumber, string responseCode)
        {
            return string.Equals(responseCode, GetSelfServiceResponseCode(challengeCode, serialNumber), StringComparison.OrdinalIgnoreCase);
        }

        public string GenerateChallengeCode(int length)
        {
            // Each character is drawn from the 16 uppercase hex digits. A length of 0 gives an
            // empty string.
            return RandomNumberGenerator.GetString("0123456789ABCDEF", length);
        }

        private string GetResponseCode(string level, string challengeCode, string serialNumber)
        {
            // The "|" separators keep the fields apart. Without them, challenge "AB" with serial
            // "C" and challenge "A" with serial "BC" would hash the same input. A null challenge
            // or serial is joined as an empty string.
            var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(DeveloperToken), Encoding.UTF8.GetBytes(level + "|" + challengeCode + "|" + serialNumber));
            // Only the first 4 of the 32 hash bytes are kept. The result is always 8 uppercase hex
            // characters; for example, bytes 0A 1B 2C 3D become "0A1B2C3D".
            return Convert.ToHexString(hash, 0, 4);
        }
    }
}

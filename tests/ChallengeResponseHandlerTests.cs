/*
 * Tests the handler with a fixed token. It checks that codes are bound to their level, serial and
 * token, compare without regard to case, and that challenge codes have the requested length.
 */
using System;
using MIDENIA.Common.Libraries.ChallengeResponse;
using MIDENIA.Common.Libraries.ChallengeResponse.Common;
using Xunit;

namespace MIDENIA.Tests
{
    public class ChallengeResponseHandlerTests
    {
        private readonly IChallengeResponseHandler handler = new ChallengeResponseHandler("token");

        [Fact]
        public void EachLevelCodePassesOnlyItsOwnCheckForItsSerialAndToken()
        {
            var gets = new Func<string, string, string>[]
            {
                handler.GetFactoryResponseCode, handler.GetServiceResponseCode, handler.GetDevelopmentResponseCode, handler.GetSelfServiceResponseCode,
            };
            var checks = new Func<string, string, string, bool>[]
            {
                handler.CheckFactoryResponse, handler.CheckServiceResponse, handler.CheckDevelopmentResponse, handler.CheckSelfServiceResponse,
            };

            // Index i in gets pairs with index i in checks, so a code must pass only the check at
            // its own index. This also shows that the four levels give different codes.
            for (var get = 0; get < gets.Length; get++)
            {
                var code = gets[get]("0A1B2C3D", "SN-1");
                Assert.Matches("^[0-9A-F]{8}$", code);
                for (var check = 0; check < checks.Length; check++)
                {
                    Assert.Equal(get == check, checks[check]("0A1B2C3D", "SN-1", code));
                }
                // The code is lowercased to show that the check ignores case.
                Assert.True(checks[get]("0A1B2C3D", "SN-1", code.ToLowerInvariant()));
                Assert.False(checks[get]("0A1B2C3D", "SN-2", code));
                Assert.False(checks[get]("0A1B2C3D", "SN-1", ""));
            }
            // A handler built with a different token rejects a code made with "token", even with
            // the same challenge and serial.
            Assert.False(new ChallengeResponseHandler("other").CheckFactoryResponse("0A1B2C3D", "SN-1", handler.GetFactoryResponseCode("0A1B2C3D", "SN-1")));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1000)]
        public void GenerateChallengeCodeGivesTheLengthInHexDigits(int length)
        {
            // For length 0 the pattern becomes ^[0-9A-F]{0}$, which matches only the empty string.
            Assert.Matches("^[0-9A-F]{" + length + "}$", handler.GenerateChallengeCode(length));
        }
    }
}

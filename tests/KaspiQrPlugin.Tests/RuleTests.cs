/*
 * Unit tests check the rules of response error text and order polling, then aim the plugin's base
 * URL at an unreachable local port to confirm that SBP calls return null.
 */
using System;
using Brarovo.Front.Api.KaspiSbpPlugin;
using Brarovo.Front.Api.KaspiSbpPlugin.Properties;
using Xunit;

namespace KaspiQrPlugin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ErrorDescription_IgnoresSpacesInTheCode_AndIsEmptyOnSuccess()
        {
            Assert.Equal("", new BaseResponse { StatusCode = "0" }.GetErrorDescription());
            Assert.Equal("", new BaseResponse().GetErrorDescription());
            // Spaces inside the status code are ignored when looking up the description, while the
            // message echoes the code as given.
            var spaced = new BaseResponse { StatusCode = "-99 000 005" }.GetErrorDescription();
            Assert.Equal("Ошибка: StatusCode: -99 000 005 Сумма возврата не может превышать сумму покупки", spaced);
            // An unknown code gives only the prefix, ending in a space.
            Assert.Equal("Ошибка: StatusCode: 42 ", new BaseResponse { StatusCode = "42" }.GetErrorDescription());
        }

        [Fact]
        public void Outdated_OnceNoLongerNew_PolledTooLongAgo_OrTooOften()
        {
            Assert.False(new SbpData { status = OrderStatusEnum.NEW }.isOutdated);
            // This case shows the age limit lies between four and six days and the count limit
            // starts above 20000.
            Assert.False(new SbpData { status = OrderStatusEnum.NEW, nextRequest = DateTime.Now.AddDays(-4), requestsCount = 20000 }.isOutdated);
            Assert.True(new SbpData { status = OrderStatusEnum.PAID }.isOutdated);
            Assert.True(new SbpData { status = OrderStatusEnum.NEW, nextRequest = DateTime.Now.AddDays(-6) }.isOutdated);
            Assert.True(new SbpData { status = OrderStatusEnum.NEW, requestsCount = 20001 }.isOutdated);
        }
    }

    /// <summary>
    /// The shared collection stops parallel runs while the global setting is changed.
    /// </summary>
    [Collection("front")]
    public class KaspiApiDownTests
    {
        [Fact]
        public void Sbp_AnswersNull_WhenTheApiIsDown()
        {
            var baseUrl = Settings.Default.base_url;
            // Nothing usually listens on loopback port 1, and the finally block restores the URL.
            Settings.Default["base_url"] = "http://127.0.0.1:1/r2/v01";
            try
            {
                Assert.Null(SBP.Ping());
                Assert.Null(SBP.GetQr(100));
            }
            finally { Settings.Default["base_url"] = baseUrl; }
        }
    }
}

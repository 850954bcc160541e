using Brarovo.Front.Api.KaspiSbpPlugin;
using Xunit;

namespace KaspiQrPlugin.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ErrorDescription_IgnoresSpacesInTheCode_AndIsEmptyOnSuccess()
        {
            Assert.Equal("", new BaseResponse { StatusCode = "0" }.GetErrorDescription());
            var spaced = new BaseResponse { StatusCode = "-99 000 005" }.GetErrorDescription();
            Assert.Equal("Ошибка: StatusCode: -99 000 005 Сумма возврата не может превышать сумму покупки", spaced);
        }
    }
}

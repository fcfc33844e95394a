using Xunit;

namespace ElviZa.Tests
{
    public class ModelErrorTests
    {
        [Fact]
        public void GetDetailMessage_AnswersTheTextOfACode()
        {
            Assert.Equal("Bạn đã nhập sai mã PIN. Xin vui lòng thử lại", ModelError.GetDetailMessage(3));
            Assert.Equal("", ModelError.GetDetailMessage(99));
        }
    }
}

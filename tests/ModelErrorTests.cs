/*
 * Checks ModelError's lookup of code to text: code 3 has the wrong-PIN message and code 99 gives
 * an empty string, and Getlogmessage shows that text in a dialog for 3 but shows none for 99.
 */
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

        [Fact]
        public void Getlogmessage_ShowsTheTextOfACodeInADialog()
        {
            string[] shown = Support.ClosingDialogs(() => ModelError.Getlogmessage(3));
            Assert.Equal(new[] { "Thông báo hệ thống: Bạn đã nhập sai mã PIN. Xin vui lòng thử lại OK" }, shown);
            Assert.Empty(Support.ClosingDialogs(() => ModelError.Getlogmessage(99)));
        }
    }
}

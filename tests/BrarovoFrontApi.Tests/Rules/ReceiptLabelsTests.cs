/*
 * Checks receipt label texts for single and paired language codes. A paired code such as kk-ru
 * prints the Kazakh text, a slash and the second language's text, keeping only the final colon,
 * and it uses the kk-KZ culture. A single code gives that language's text and culture. An
 * unrecognised or null code falls back to Kazakh.
 */
using Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister;
using Xunit;

namespace BrarovoFrontApi.Tests.Rules
{
    public class ReceiptLabelsTests
    {
        [Fact]
        public void PairedLanguageJoinsKazakhAndTheSecondTextDroppingTheKazakhColon()
        {
            var kkRu = new ReceiptLabels("kk-ru");
            var kkEn = new ReceiptLabels("kk-en");

            Assert.Equal("БАРЛЫҒЫ/ИТОГО:", kkRu.Total);
            Assert.Equal("БАРЛЫҒЫ/TOTAL:", kkEn.Total);
            Assert.Equal("Қолма-қол ақша/Наличные", kkRu.Cash);
            Assert.True(kkEn.IsKazakh);
            Assert.Equal("kk-KZ", kkEn.Culture.Name);
        }

        [Fact]
        public void SingleLanguageGivesOneTextAndAnUnknownCodeFallsBackToKazakh()
        {
            Assert.Equal("ИТОГО:", new ReceiptLabels("ru-RU").Total);
            Assert.Equal("TOTAL:", new ReceiptLabels("en-US").Total);
            // kz-KZ is accepted as Kazakh too.
            Assert.Equal("БАРЛЫҒЫ:", new ReceiptLabels("kz-KZ").Total);
            Assert.Equal("ru-RU", new ReceiptLabels("ru-RU").Culture.Name);
            // ReceiptLabels.Normalize documents this: any unrecognised code (null too) prints Kazakh, not Russian.
            Assert.Equal("БАРЛЫҒЫ:", new ReceiptLabels("de-DE").Total);
            Assert.Equal("БАРЛЫҒЫ:", new ReceiptLabels(null).Total);
        }

        [Fact]
        public void PlaceholdersTakeTheRateAndThePaymentTypeInBothHalves()
        {
            Assert.Equal("в т.ч. НДС 12%:", new ReceiptLabels("ru-RU").VatIncl(12));
            // The rate fills the placeholder in both halves, and the Kazakh half's colon is
            // dropped before the slash.
            Assert.Equal("соның ішінде ҚҚС 16%/incl. VAT 16%:", new ReceiptLabels("kk-en").VatIncl(16));
            Assert.Equal("Төлем түрі 7/Тип оплаты 7", new ReceiptLabels("kk-ru").PaymentType(7));
        }
    }
}

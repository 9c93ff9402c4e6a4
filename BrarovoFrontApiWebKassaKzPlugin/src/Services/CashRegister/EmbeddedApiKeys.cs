using System.Text;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Вшитые в сборку ключи доступа к API WebKassa — рабочий и тестовый, закрытые XOR-маской.
    /// </summary>
    internal static class EmbeddedApiKeys
    {
        private static readonly byte[] TestKeyData = Encoding.ASCII.GetBytes("TEST_API_KEY_PLACEHOLDER");
        private static readonly byte[] TestKeyMask = new byte[TestKeyData.Length];
        private static readonly byte[] ProductionKeyData = Encoding.ASCII.GetBytes("PRODUCTION_API_KEY_PLACEHOLDER");
        private static readonly byte[] ProductionKeyMask = new byte[ProductionKeyData.Length];

        /// <summary>
        /// Вшитый ключ — рабочий (<paramref name="isTestMode"/> = false) или тестовый (= true).
        /// </summary>
        public static string Get(bool isTestMode) =>
            isTestMode ? Decode(TestKeyData, TestKeyMask) : Decode(ProductionKeyData, ProductionKeyMask);

        /// <summary>
        /// Each data byte is XORed with the mask byte at the same index. The mask must be at least
        /// as long as the data, or indexing throws. Each mask here is allocated with its data's
        /// length.
        /// </summary>
        private static string Decode(byte[] data, byte[] mask)
        {
            var raw = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                raw[i] = (byte) (data[i] ^ mask[i]);
            // ASCII decoding turns any byte above 127 into '?'.
            return Encoding.ASCII.GetString(raw);
        }
    }
}

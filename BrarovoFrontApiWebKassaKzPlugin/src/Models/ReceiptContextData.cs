/*
 * Holds the taxpayer and cashbox details that receipt sections need, built from either a check
 * response or an X/Z report and then combined field by field. FromCheckResponse and FromXReport
 * each fill only the fields their source carries and leave the rest null. MergeFrom lets a later
 * partial result overlay an earlier one without wiping the values it lacks. When several results
 * are merged into one instance, the last one that carries a given field decides that field.
 */
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Models
{
    /// <summary>
    /// Данные кассы/реквизитов для печати чека (секции 2, 3.1, 3.3, 4) — из ZXReport или Check.
    /// </summary>
    internal sealed class ReceiptContextData
    {
        public string TaxPayerName { get; set; }

        public string TaxPayerIn { get; set; }

        /// <summary>
        /// ҚҚС Сериясы/НДС Серия ... №...
        /// </summary>
        public string VatSeriesNumberLine { get; set; }

        /// <summary>
        /// Null when unknown.
        /// </summary>
        public bool? IsVatPayer { get; set; }

        public string VatSeria { get; set; }

        public string VatNumber { get; set; }

        public string UniqueNumber { get; set; }

        public string RegistrationNumber { get; set; }

        public string IdentityNumber { get; set; }

        public string Address { get; set; }

        public string AddressKz { get; set; }

        public string OfdNameRu { get; set; }

        public string OfdNameKz { get; set; }

        public string OfdHost { get; set; }

        /// <summary>
        /// Stays null unless the source reported a positive shift number, so MergeFrom never
        /// replaces a known shift with zero.
        /// </summary>
        public int? LastShiftNumber { get; set; }

        public string LastEmployeeName { get; set; }

        /// <summary>
        /// Overwrites a field only when the patch carries a usable value. Strings that are null,
        /// empty or whitespace, and nullable values without a value, leave the current field as it
        /// is. For example, Address "A" merged with a patch whose Address is " " stays "A", while a
        /// patch Address of "B" replaces it. A null patch changes nothing, and no field can be
        /// cleared through this method.
        /// </summary>
        public void MergeFrom(ReceiptContextData patch)
        {
            if (patch == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(patch.TaxPayerName))
            {
                TaxPayerName = patch.TaxPayerName;
            }

            if (!string.IsNullOrWhiteSpace(patch.TaxPayerIn))
            {
                TaxPayerIn = patch.TaxPayerIn;
            }

            if (!string.IsNullOrWhiteSpace(patch.VatSeriesNumberLine))
            {
                VatSeriesNumberLine = patch.VatSeriesNumberLine;
            }

            if (patch.IsVatPayer.HasValue)
            {
                IsVatPayer = patch.IsVatPayer;
            }

            if (!string.IsNullOrWhiteSpace(patch.VatSeria))
            {
                VatSeria = patch.VatSeria;
            }

            if (!string.IsNullOrWhiteSpace(patch.VatNumber))
            {
                VatNumber = patch.VatNumber;
            }

            if (!string.IsNullOrWhiteSpace(patch.UniqueNumber))
            {
                UniqueNumber = patch.UniqueNumber;
            }

            if (!string.IsNullOrWhiteSpace(patch.RegistrationNumber))
            {
                RegistrationNumber = patch.RegistrationNumber;
            }

            if (!string.IsNullOrWhiteSpace(patch.IdentityNumber))
            {
                IdentityNumber = patch.IdentityNumber;
            }

            if (!string.IsNullOrWhiteSpace(patch.Address))
            {
                Address = patch.Address;
            }

            if (!string.IsNullOrWhiteSpace(patch.AddressKz))
            {
                AddressKz = patch.AddressKz;
            }

            if (!string.IsNullOrWhiteSpace(patch.OfdNameRu))
            {
                OfdNameRu = patch.OfdNameRu;
            }

            if (!string.IsNullOrWhiteSpace(patch.OfdNameKz))
            {
                OfdNameKz = patch.OfdNameKz;
            }

            if (!string.IsNullOrWhiteSpace(patch.OfdHost))
            {
                OfdHost = patch.OfdHost;
            }

            if (!string.IsNullOrWhiteSpace(patch.LastEmployeeName))
            {
                LastEmployeeName = patch.LastEmployeeName;
            }

            if (patch.LastShiftNumber.HasValue)
            {
                LastShiftNumber = patch.LastShiftNumber;
            }
        }

        public static ReceiptContextData FromCheckResponse(CheckResponse response)
        {
            // Offline-mode responses yield null like a missing response; passing that result to
            // MergeFrom changes nothing.
            if (response == null || response.CashboxOfflineMode)
            {
                return null;
            }

            // The check response carries no VAT data, so IsVatPayer, VatSeria, VatNumber and
            // VatSeriesNumberLine stay null here, and a merge keeps whatever an earlier report set
            // for them.
            var ctx = new ReceiptContextData();
            if (response.Organization != null)
            {
                ctx.TaxPayerName = response.Organization.TaxPayerName;
                ctx.TaxPayerIn = response.Organization.TaxPayerIn;
            }

            var cashbox = response.Cashbox;
            if (cashbox != null)
            {
                ctx.UniqueNumber = cashbox.UniqueNumber;
                ctx.RegistrationNumber = cashbox.RegistrationNumber;
                ctx.IdentityNumber = cashbox.IdentityNumber;
                ctx.Address = cashbox.Address;
                ctx.AddressKz = cashbox.AddressKz;
                if (cashbox.Ofd != null)
                {
                    ctx.OfdNameRu = cashbox.Ofd.Name;
                    ctx.OfdNameKz = cashbox.Ofd.NameKz;
                    ctx.OfdHost = cashbox.Ofd.Host;
                }
            }

            // A shift number of zero or less is treated as absent.
            if (response.ShiftNumber > 0)
            {
                ctx.LastShiftNumber = response.ShiftNumber;
            }

            if (!string.IsNullOrWhiteSpace(response.EmployeeName))
            {
                ctx.LastEmployeeName = response.EmployeeName;
            }

            return ctx;
        }

        /// <summary>
        /// The report supplies VAT data but no address or address in Kazakh, so Address and
        /// AddressKz stay null on this path and a merge keeps earlier values for them.
        /// </summary>
        public static ReceiptContextData FromXReport(ZXReportResponse report)
        {
            if (report == null)
            {
                return null;
            }

            // IsVatPayer is assigned from a plain bool and so always has a value; merging a report
            // result therefore always overwrites the VAT-payer flag, even with false.
            var ctx = new ReceiptContextData
            {
                TaxPayerName = report.TaxPayerName,
                TaxPayerIn = report.TaxPayerIN,
                IsVatPayer = report.TaxPayerVAT,
                VatSeria = report.TaxPayerVATSeria,
                VatNumber = report.TaxPayerVATNumber
            };

            // The printable VAT line is built only for VAT payers that have at least one of series
            // or number; a missing part becomes empty. For example, series "12345" with a null
            // number gives "ҚҚС Сериясы/НДС Серия 12345 №".
            if (report.TaxPayerVAT)
            {
                if (!string.IsNullOrWhiteSpace(report.TaxPayerVATSeria)
                    || !string.IsNullOrWhiteSpace(report.TaxPayerVATNumber))
                {
                    var vatSeries = report.TaxPayerVATSeria ?? string.Empty;
                    var vatNumber = report.TaxPayerVATNumber ?? string.Empty;
                    ctx.VatSeriesNumberLine = "ҚҚС Сериясы/НДС Серия " + vatSeries
                                              + " №" + vatNumber;
                }
            }

            ctx.UniqueNumber = report.CashboxSN;
            ctx.RegistrationNumber = report.CashboxRN;
            ctx.IdentityNumber = report.CashboxIN;
            if (report.ShiftNumber > 0)
            {
                ctx.LastShiftNumber = report.ShiftNumber;
            }

            if (!string.IsNullOrWhiteSpace(report.CashierName))
            {
                ctx.LastEmployeeName = report.CashierName;
            }

            if (report.Ofd != null)
            {
                ctx.OfdNameRu = report.Ofd.Name;
                ctx.OfdNameKz = report.Ofd.NameKz;
                ctx.OfdHost = report.Ofd.Host;
            }

            return ctx;
        }
    }
}

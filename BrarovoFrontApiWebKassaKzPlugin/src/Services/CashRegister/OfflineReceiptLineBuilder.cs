/*
 * Builds the numbered print lines of a receipt slip from a WebKassa check request, an optional
 * response, cached cash-register requisites and the cheque task. Build first checks whether the
 * cache is complete through IsReceiptContextIncomplete. If it is not, Build logs a warning and
 * puts bold notices at the top and bottom of the slip. Each line is appended through a local add
 * function, so print order is the order of the calls. Missing response values fall back to the
 * cache, then to the task or the current time, then to a "—" placeholder. Private helpers handle
 * labels, centering, fixed-width splitting and URL normalization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.Data.Device.Tasks;
using Brarovo.Front.Api.WebKassaKzPlugin.Models;
using Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto;
using Brarovo.Front.Api.WebKassaKzPlugin.Services.Logging;
using WebKassaRequest = Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto.CheckRequest;
using WebKassaResponse = Brarovo.Front.Api.WebKassaKzPlugin.Models.Dto.CheckResponse;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    /// <summary>
    /// Сборка строк WEBKASSA-макета: последний успешный ответ API. Если неполнота — подстановка из реквизитов кассы; WARN при неполных данных.
    /// </summary>
    internal static class OfflineReceiptLineBuilder
    {
        /// <summary>
        /// Style codes written into each item's Style; these two are the only ones used here.
        /// </summary>
        private const int StyleNormal = 0;
        private const int StyleBold = 1;

        /// <summary>
        /// Quantities and money are formatted with this culture, so they print with a comma decimal
        /// separator.
        /// </summary>
        private static readonly CultureInfo RuCulture = CultureInfo.GetCultureInfo("ru-RU");

        /// <summary>
        /// Returns true for a null context or when any required requisite is blank. The unique
        /// number counts as present if cashBoxFallback is given. The address passes if either
        /// language version is set, and the OFD passes if it has a host or a Russian name.
        /// OfdNameKz and IdentityNumber are not checked.
        /// </summary>
        public static bool IsReceiptContextIncomplete(this ReceiptContextData ctx, string cashBoxFallback)
        {
            if (ctx == null) return true;
            if (string.IsNullOrWhiteSpace(ctx.UniqueNumber) && string.IsNullOrWhiteSpace(cashBoxFallback)) return true;
            if (string.IsNullOrWhiteSpace(ctx.TaxPayerName)) return true;
            if (string.IsNullOrWhiteSpace(ctx.TaxPayerIn)) return true;
            if (string.IsNullOrWhiteSpace(ctx.RegistrationNumber)) return true;
            if (string.IsNullOrWhiteSpace(ctx.Address) && string.IsNullOrWhiteSpace(ctx.AddressKz)) return true;
            if (string.IsNullOrWhiteSpace(ctx.OfdHost) && string.IsNullOrWhiteSpace(ctx.OfdNameRu)) return true;
            return false;
        }

        public static List<CheckResponseTicketPrintFormatItem> Build(
            ReceiptContextData cache,
            WebKassaRequest request,
            WebKassaResponse response,
            ChequeTask chequeTask,
            string cashBoxFallback,
            IPluginLogger logger,
            out bool cacheIncomplete)
        {
            // An empty cache lets the reads below go ahead without null checks, and it is always
            // reported incomplete because TaxPayerName is blank.
            if (cache == null) cache = new ReceiptContextData();
            cacheIncomplete = IsReceiptContextIncomplete(cache, cashBoxFallback);
            if (cacheIncomplete && logger != null)
            {
                logger.Warn("OfflineReceiptLineBuilder :: неполный кэш реквизитов — печать частичная, на слипе будет предупреждение.");
            }

            var lines = new List<CheckResponseTicketPrintFormatItem>();
            var order = 1;
            // Order starts at 1 and is incremented after each add. A null value is stored as an
            // empty string.
            void add(string value, int style = StyleNormal, int type = 0)
            {
                lines.Add(new CheckResponseTicketPrintFormatItem
                {
                    Order = order++,
                    Type = type,
                    Value = value ?? string.Empty,
                    Style = style,
                });
            }

            if (cacheIncomplete)
            {
                add("НАЗАР АУДАРУ/ВНИМАНИЕ: ТОЛЫҚ ЕМЕС РЕКВИЗИТТЕР/НЕПОЛНЫЕ РЕКВИЗИТЫ", StyleBold);
            }

            // CenterPad pads to 36 characters and 8 spaces go on each side, giving 52. For a
            // 5-character name the pad is 31, split 15 left and 16 right. A name longer than 36
            // characters is cut.
            var orgPrint = string.IsNullOrWhiteSpace(cache.TaxPayerName) ? "—" : cache.TaxPayerName.Trim();
            add("        " + CenterPad(orgPrint, 36) + "        ", StyleNormal, type: 0);

            var inPrint = string.IsNullOrWhiteSpace(cache.TaxPayerIn) ? "—" : cache.TaxPayerIn.Trim();
            add("        ЖСН/ИИН " + inPrint + "        ");

            if (!string.IsNullOrWhiteSpace(cache.VatSeriesNumberLine))
                add(cache.VatSeriesNumberLine.Trim());

            add("------------------------------------");

            // The same timestamp is printed again in the "Время" line further down. If the
            // response is null or has no time, the local current time is used.
            var ts = response?.DateTime;
            if (string.IsNullOrWhiteSpace(ts))
                ts = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            add("    " + ts + "   ");

            // A null response makes the lifted comparison false, so the cached shift, or 0, is
            // used. No shift line is printed for 0.
            var shift = response?.ShiftNumber > 0 ? response.ShiftNumber : (cache.LastShiftNumber ?? 0);
            if (shift > 0)
                add($"           Ауысым/Смена {shift}           ");

            // Empty when there is no request. The fiscal-number check below also compares against
            // this value.
            var extNo = request?.ExternalCheckNumber ?? string.Empty;
            add("Сыртқы нөмір/Внешний номер: " + extNo);

            // Priority is the response employee, then the cached last employee, then the name
            // found on the task by reflection.
            var cashier = FirstNonEmpty(response?.EmployeeName, cache.LastEmployeeName, TryCashierName(chequeTask));
            if (!string.IsNullOrWhiteSpace(cashier))
                add("Кассир/Кассир " + cashier);

            add(OperationTitle(request?.OperationType));
            add("------------------------------------");

            // Positions are numbered from 1, each with optional GTIN/NTIN lines, a quantity ×
            // price line and a cost line.
            if (request?.Positions != null)
            {
                var no = 1;
                foreach (var pos in request.Positions)
                {
                    add($"  {no}. {pos.PositionName}");

                    if (!string.IsNullOrWhiteSpace(pos.Gtin))
                        add("   GTIN:" + pos.Gtin);
                    if (!string.IsNullOrWhiteSpace(pos.Ntin))
                        add("   NTIN:" + pos.Ntin);

                    var unitLabel = pos.UnitCode == ChequeMapper.DefaultUnitCode ? "дана/шт" : $"Код/Код {pos.UnitCode}";
                    add("   " + pos.Count.ToString(RuCulture) + " " + unitLabel + " x " + pos.Price.ToString("N2", RuCulture));
                    // Same formula as the grand total, e.g. 2 × 150.00 − 20 + 5 = 285.00.
                    var lineCost = pos.Count * pos.Price - pos.Discount + pos.Markup;
                    add("   Құны/Стоимость          " + lineCost.ToString("N2", RuCulture));
                    no++;
                }
            }

            // Modifiers are only printed and do not change the grand total below.
            if (request?.TicketModifiers != null && request.TicketModifiers.Count > 0)
            {
                foreach (var m in request.TicketModifiers)
                    add(m.Text + " " + m.Sum.ToString("N2", RuCulture));
            }

            add("------------------------------------");

            if (request?.Payments != null)
            {
                // Sorting is on the PaymentType string, so "10" comes before "4". Payment sums are
                // printed as sent and are not checked against the total.
                foreach (var pay in request.Payments.OrderBy(x => x.PaymentType))
                {
                    var label = PaymentLabel(pay.PaymentType);
                    add(label + " " + pay.Sum.ToString("N2", RuCulture));
                }
            }

            // The total is recomputed from positions only, so modifiers and payments are ignored.
            // It is 0 when there is no request or no positions.
            var grand = request?.Positions?.Sum(x => x.Count * x.Price - x.Discount + x.Markup) ?? 0m;
            add("БАРЛЫҒЫ/ИТОГО:             " + grand.ToString("N2", RuCulture), StyleBold);

            if (request?.Positions != null && request.Positions.Count > 0)
            {
                // A null percent sorts as -1, so within a tax type the group without a percent
                // prints first.
                var vatGroups = request.Positions
                    .GroupBy(p => new { p.TaxType, p.TaxPercent })
                    .OrderBy(x => x.Key.TaxType)
                    .ThenBy(x => x.Key.TaxPercent ?? -1);
                foreach (var vg in vatGroups)
                {
                    var vatSum = vg.Sum(x => x.Tax);
                    // A group gets a percent header only if it has a nonzero tax type and a
                    // percent. Every other group is labelled as without tax, but its Tax sum is
                    // still printed. Each group adds a header line and a sum line.
                    if (vg.Key.TaxType != 0 && vg.Key.TaxPercent.HasValue)
                    {
                        add(string.Format("соның ішінде ҚҚС/в т.ч. НДС {0}%: ", vg.Key.TaxPercent.Value));
                        add(vatSum.ToString("N2", RuCulture) ?? "");
                    }
                    else
                    {
                        add("соның ішінде ҚҚС/в т.ч. НДС (без налога): ");
                        add(vatSum.ToString("N2", RuCulture) ?? "");
                    }
                }
            }

            add("------------------------------------");
            // Customer lines appear only for non-blank values, trimmed.
            var clientXin = request?.CustomerXin;
            if (!string.IsNullOrWhiteSpace(clientXin))
            {
                add("Клиенттің ЖСН/БСН/ИИН/БИН клиента: ");
                add(clientXin.Trim());
            }
            if (!string.IsNullOrWhiteSpace(request?.CustomerEmail))
                add("Email: " + request.CustomerEmail.Trim());
            if (!string.IsNullOrWhiteSpace(request?.CustomerPhone))
                add("Телефон/Телефон: " + request.CustomerPhone.Trim());

            add("------------------------------------");

            var cheque = response?.CheckNumber;
            // A number equal to the external number, or the literal ОЧЕРЕДЬ in any case, is not
            // treated as fiscal. In that case a note says the number follows after sending to the
            // OFD.
            var hasFiscalNumber = !string.IsNullOrWhiteSpace(cheque)
                        && !string.Equals(cheque, extNo, StringComparison.Ordinal)
                        && !string.Equals(cheque, "ОЧЕРЕДЬ", StringComparison.OrdinalIgnoreCase);
            if (hasFiscalNumber)
                add("ФБ/ФП: " + cheque);
            else
                add("ФБ/ФП: ОФД-ға жіберілгеннен кейін/после отправки в ОФД");

            add("Уақыты/Время: " + ts);

            // Kazakh address first, then Russian, each cut into 34-character lines; e.g. 70
            // characters give lines of 34, 34 and 2. Blank addresses add nothing.
            foreach (var line in SplitFixed(cache.AddressKz, 34)) add(line);
            foreach (var line in SplitFixed(cache.Address, 34)) add(line);

            if (!string.IsNullOrWhiteSpace(cache.OfdNameKz))
                add("ФДО: " + cache.OfdNameKz);
            if (!string.IsNullOrWhiteSpace(cache.OfdNameRu))
                add("ОФД: " + cache.OfdNameRu);

            // Null for a blank host, so the verification text is then left out.
            var consumerUrl = NormalizeConsumerHost(cache.OfdHost);
            if (!string.IsNullOrWhiteSpace(consumerUrl))
            {
                add("Чекті тексеру үшін сайтқа ");
                add("кіріңіз/Для проверки чека зайдите ");
                add("на сайт: " + consumerUrl);
            }

            add("------------------------------------");
            add("     ФИСКАЛДЫ ЧЕК/ФИСКАЛЬНЫЙ ЧЕК    ", StyleBold);
            add("QR жоқ / без QR: тексеру ОФД жіберілгеннен кейін");
            add("Сыртқы нөмір/Внешний номер: " + extNo);
            add("Тексеру үшін чек ОФД-да тіркелгеннен кейін consumer сілтемесін пайдаланыңыз/для проверки используйте consumer после регистрации чека в ОФД.");

            // The trailing "—" keeps FirstNonEmpty from returning null here.
            var identityNumber = FirstNonEmpty(cache.IdentityNumber, "—");
            add("            КСН/ИНК: " + identityNumber + "           ");

            var registrationNumber = FirstNonEmpty(cache.RegistrationNumber, "—");
            add("   МКК БКМ коды (КТН)/Код ККМ КГД   ");
            add("         (РНМ): " + registrationNumber + "        ");

            // Uses the same fallback to cashBoxFallback that the completeness check accepts.
            var uniqueNumber = FirstNonEmpty(cache.UniqueNumber, cashBoxFallback, "—");
            add("        КЗН/ЗНМ: " + uniqueNumber + "        ");

            add("             WEBKASSA.KZ            ");

            // A true flag means response is not null, so the StartOfflineMode read below cannot
            // hit null.
            if (response?.OfflineMode == true || response?.CashboxOfflineMode == true)
            {
                add("------------------------------------");
                add("АВТОНОМДЫ РЕЖИМ/АВТОНОМНЫЙ РЕЖИМ", StyleBold);
                if (!string.IsNullOrWhiteSpace(response.StartOfflineMode))
                    add(response.StartOfflineMode);
            }

            // The closing bold notice, so an incomplete slip is marked at both ends.
            if (cacheIncomplete)
                add("ТОЛЫҚ ЕМЕС РЕКВИЗИТТЕР/НЕПОЛНЫЕ РЕКВИЗИТЫ (КЭШ)", StyleBold);

            return lines;
        }

        /// <summary>
        /// A null or unlisted operation type gets the generic title.
        /// </summary>
        private static string OperationTitle(EnumCheckOperationType? op)
        {
            switch (op)
            {
                case EnumCheckOperationType.Sale:
                    return "САТУ/ПРОДАЖА";
                case EnumCheckOperationType.SaleReturn:
                    return "ҚАЙТАРУ САТУ/ВОЗВРАТ ПРОДАЖИ";
                case EnumCheckOperationType.Purchase:
                    return "САТЫП АЛУ/ПОКУПКА";
                case EnumCheckOperationType.PurchaseReturn:
                    return "ҚАЙТАРУ САТЫП АЛУ/ВОЗВРАТ ПОКУПКИ";
                default:
                    return "ОПЕРАЦИЯ/ОПЕРАЦИЯ";
            }
        }

        /// <summary>
        /// Numeric codes 0, 1 and 4 get named labels. Any other value, numeric or not, prints in
        /// parentheses, e.g. "2" becomes "Төлем/Оплата (2): ".
        /// </summary>
        private static string PaymentLabel(string paymentType)
        {
            if (int.TryParse(paymentType, out var pt))
            {
                switch (pt)
                {
                    case 0: return "Қолма-қол/Наличные: ";
                    case 1: return "Банк картасы/Банковская карта: ";
                    case 4: return "Мобильді төлем/Мобильная оплата: ";
                }
            }
            return $"Төлем/Оплата ({paymentType}): ";
        }

        /// <summary>
        /// Reads public properties CashierName, WaiterName and Waiter in that order through
        /// reflection, and skips those the runtime type lacks. A string value is returned trimmed.
        /// For a non-string object, its Name property is tried. Returns null if nothing is found.
        /// </summary>
        private static string TryCashierName(ChequeTask task)
        {
            if (task == null) return null;
            var type = task.GetType();
            foreach (var name in new[] { "CashierName", "WaiterName", "Waiter" })
            {
                var prop = type.GetProperty(name);
                var val = prop?.GetValue(task) as string;
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                var obj = prop?.GetValue(task);
                if (obj != null && prop.PropertyType != typeof(string))
                {
                    var inner = obj.GetType().GetProperty("Name")?.GetValue(obj) as string;
                    if (!string.IsNullOrWhiteSpace(inner)) return inner.Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or null if there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return null;
        }

        /// <summary>
        /// Empty text gives width spaces and text at or over width is cut. When padding is odd, the
        /// extra space goes on the right.
        /// </summary>
        private static string CenterPad(string text, int width = 36)
        {
            if (string.IsNullOrEmpty(text)) return new string(' ', Math.Max(0, width));
            if (text.Length >= width) return text.Substring(0, width);
            var pad = width - text.Length;
            var left = pad / 2;
            var right = pad - left;
            return new string(' ', left) + text + new string(' ', right);
        }

        /// <summary>
        /// Trims first and yields pieces lazily; a blank string yields nothing.
        /// </summary>
        private static IEnumerable<string> SplitFixed(string text, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(text)) yield break;
            var t = text.Trim();
            for (var i = 0; i < t.Length; i += maxLen)
                yield return t.Substring(i, Math.Min(maxLen, t.Length - i));
        }

        private static string NormalizeConsumerHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            var h = host.Trim().TrimEnd('/');
            if (h.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                h.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return h;
            return "https://" + h;
        }
    }
}

// Stands in for the WebKassa.kz online fiscal service: the endpoints, answered from the state the stand-in keeps.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace WebKassaStub;

public sealed partial class WebKassaStubServer
{
    const string DateFormat = "dd.MM.yyyy HH:mm:ss";
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly TimeZoneInfo Almaty = FindAlmaty();
    static readonly string[] SectionNames = { "Sell", "Buy", "ReturnSell", "ReturnBuy" };

    JsonNode Authorize(JsonObject q)
    {
        var login = Config.Logins.FirstOrDefault(l => string.Equals(l.Login, Str(q, "Login"), StringComparison.OrdinalIgnoreCase));
        if (login == null || login.Password != Str(q, "Password")) throw new WebKassaError(1, "Неверный логин или пароль");
        var now = Clock();
        foreach (var old in _state.Tokens.Where(t => t.Value.ExpiresAt < now).Select(t => t.Key).ToList()) _state.Tokens.Remove(old);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        _state.Tokens[token] = new TokenInfo { Login = login.Login, IssuedAt = now, ExpiresAt = now + Config.TokenLifetime };
        Save();
        return new JsonObject { ["Token"] = token };
    }

    JsonNode Cashboxes(JsonObject q)
    {
        var who = Session(q);
        return new JsonObject
        {
            ["List"] = new JsonArray(Config.Cashboxes.Where(b => Allowed(who, b)).Select(b => (JsonNode)new JsonObject
            {
                ["UniqueNumber"] = b.UniqueNumber, ["RegistrationNumber"] = b.RegistrationNumber, ["IdentificationNumber"] = b.IdentityNumber,
                ["Name"] = b.Name, ["Description"] = b.Description, ["IsOffline"] = b.IsOffline, ["CurrentStatus"] = b.Status,
                ["Shift"] = State(b).LastShift,
            }).ToArray()),
        };
    }

    JsonNode ClientInfo(JsonObject q) => new JsonObject
    {
        ["CashboxStatus"] = Cashbox(q).Box.Status,
        ["License"] = new JsonObject { ["LicenseExpirationDate"] = Config.LicenseExpirationDate, ["Ofd"] = Config.OfdCode },
        ["Ofd"] = new JsonObject { ["Ofd"] = Config.OfdCode },
    };

    JsonNode Check(JsonObject q)
    {
        var (who, box, st) = Cashbox(q, fiscal: true);
        var ext = Str(q, "ExternalCheckNumber");
        if (string.IsNullOrWhiteSpace(ext)) throw Invalid("нет ExternalCheckNumber");
        if (st.Checks.TryGetValue(ext, out var stored)) throw new WebKassaError(14, "Чек с таким внешним номером уже принят", JsonNode.Parse(stored.Data));
        var section = CheckSection(q);
        var positions = Items(q, "Positions");
        if (positions.Count == 0) throw Invalid("нет позиций");
        if (positions.Any(p => Dec(p, "Count") <= 0 || Dec(p, "Price") < 0 || Dec(p, "Discount") < 0 || Dec(p, "Markup") < 0 || LineTotal(p) < 0))
            throw Invalid("неверные количество, цена, скидка или наценка позиции");
        var total = positions.Sum(LineTotal) + Items(q, "TicketModifiers").Sum(m => IsMarkup(m) ? Dec(m, "Sum") : -Dec(m, "Sum"));
        if (total < 0) throw Invalid("скидка на чек больше суммы позиций");
        var payments = Items(q, "Payments").Select(p => (Type: PaymentType(p), Sum: Dec(p, "Sum"))).ToList();
        if (payments.Count == 0 || payments.Any(p => p.Sum < 0)) throw Invalid("нет оплат или сумма оплаты отрицательна");
        var taken = payments.Sum(p => p.Sum);
        if (taken < total) throw Invalid($"оплачено {taken} меньше суммы чека {total}");
        var change = taken - total;
        var cash = payments.Where(p => p.Type == 0).Sum(p => p.Sum);
        if (change > cash) throw Invalid("сдача возможна только с наличных");
        var cashIn = (section is "Sell" or "ReturnBuy" ? 1 : -1) * (cash - change);
        var now = Clock();
        CheckShiftAge(st, now);
        if (cashIn < 0 && Config.CheckCashInDrawer && st.Drawer + cashIn < 0) throw NoCash(st);

        var shift = OpenShift(st, now);
        var sum = shift.Sections[section];
        sum.Count++;
        sum.Taken += taken;
        sum.Change += change;
        foreach (var p in payments) sum.Payments[p.Type] = sum.Payments.GetValueOrDefault(p.Type) + p.Sum - (p.Type == 0 ? change : 0);
        st.NonNullable[section] += total;
        st.Drawer += cashIn;
        shift.Checks++;
        shift.Documents++;
        var number = (1_000_000_000 + ++st.LastCheck).ToString(Inv);
        var ticketUrl = $"https://{Config.OfdHost}/ticket?i={number}&f={box.RegistrationNumber}&s={total.ToString(Inv)}&t={Local(now):yyyyMMdd'T'HHmmss}";
        var data = Operation(box, st, shift, now);
        data["CheckNumber"] = number;
        data["CheckOrderNumber"] = shift.Checks;
        data["Total"] = total;
        data["EmployeeName"] = who.Name;
        data["TicketUrl"] = ticketUrl;
        data["TicketPrintUrl"] = ticketUrl + "&print=1";
        data["Organization"] = new JsonObject { ["TaxPayerName"] = Config.TaxPayerName, ["TaxPayerIN"] = Config.TaxPayerIN };
        var lines = PrintLines(q, box, who, section, shift, number, now, total, change, payments, ticketUrl);
        if (Config.PrintFormatInCheck) data["TicketPrintFormat"] = lines.DeepClone();
        st.Checks[ext] = new StoredCheck { Data = data.ToJsonString(WireJson), Lines = lines.ToJsonString(WireJson), TicketUrl = ticketUrl };
        Save();
        return data;
    }

    JsonNode MoneyOperation(JsonObject q)
    {
        var (_, box, st) = Cashbox(q, fiscal: true);
        var ext = Str(q, "ExternalCheckNumber");
        if (!string.IsNullOrWhiteSpace(ext) && st.MoneyOperations.TryGetValue(ext, out var stored))
            throw new WebKassaError(14, "Операция с таким внешним номером уже принята", JsonNode.Parse(stored));
        var deposit = Str(q, "OperationType")?.ToLowerInvariant() switch
        {
            "0" or "positiveremittance" or "payin" => true,
            "1" or "payingout" or "payout" => false,
            var t => throw Invalid($"неизвестный тип операции {t}"),
        };
        var amount = Dec(q, "Sum");
        if (amount <= 0) throw Invalid("сумма должна быть больше нуля");
        var now = Clock();
        CheckShiftAge(st, now);
        if (!deposit && Config.CheckCashInDrawer && amount > st.Drawer) throw NoCash(st);
        var shift = OpenShift(st, now);
        if (deposit) shift.PutMoney += amount; else shift.TakeMoney += amount;
        st.Drawer += deposit ? amount : -amount;
        shift.Documents++;
        var data = Operation(box, st, shift, now);
        data["Sum"] = amount;
        if (!string.IsNullOrWhiteSpace(ext)) st.MoneyOperations[ext] = data.ToJsonString(WireJson);
        Save();
        return data;
    }

    JsonNode XReport(JsonObject q)
    {
        var (who, box, st) = Cashbox(q);
        return Report(box, st, st.Open ?? st.LastClosed, who, Clock(), z: false);
    }

    JsonNode ZReport(JsonObject q)
    {
        var (who, box, st) = Cashbox(q);
        var shift = st.Open ?? throw new WebKassaError(11, "Нет открытой смены");
        var now = Clock();
        shift.CloseOn = now;
        shift.EndNonNullable = new(st.NonNullable);
        shift.DrawerAtClose = st.Drawer;
        shift.ReportNumber = ++st.LastZ;
        var sums = string.Join(";", SectionNames.Select(n => $"{shift.Sections[n].Taken - shift.Sections[n].Change}/{shift.EndNonNullable[n]}"));
        shift.ControlSum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{box.UniqueNumber};{shift.Number};{sums};{shift.PutMoney};{shift.TakeMoney}")))[..10];
        st.LastClosed = shift;
        st.Open = null;
        st.Drawer = 0;
        Save();
        return Report(box, st, shift, who, now, z: true);
    }

    JsonNode PrintFormat(JsonObject q)
    {
        var ext = Str(q, "ExternalCheckNumber");
        if (ext == null || !Cashbox(q).State.Checks.TryGetValue(ext, out var stored)) throw new WebKassaError(13, $"Чек {ext} не найден");
        return new JsonObject { ["Lines"] = JsonNode.Parse(stored.Lines) };
    }

    JsonNode TicketGroupUrl(JsonObject q)
    {
        var id = Str(q, "ExternalLinkId");
        var found = _state.Boxes.Values.SelectMany(b => b.Checks).FirstOrDefault(c => c.Key == id || c.Value.TicketUrl == id).Value;
        if (string.IsNullOrEmpty(id) || found == null) throw new WebKassaError(13, $"Чек {id} не найден");
        return new JsonObject { ["ExternalLink"] = found.TicketUrl.Replace("/ticket?", "/group?") };
    }

    // ---- session, cash box, shift ----

    StubLogin Session(JsonObject q)
    {
        if (Str(q, "Token") is not { } token || !_state.Tokens.TryGetValue(token, out var info)) throw new WebKassaError(2, "Токен не найден, выполните авторизацию");
        if (info.ExpiresAt <= Clock()) throw new WebKassaError(2, "Срок действия токена истек");
        return Config.Logins.FirstOrDefault(l => string.Equals(l.Login, info.Login, StringComparison.OrdinalIgnoreCase))
            ?? throw new WebKassaError(2, "Пользователь токена удален");
    }

    static bool Allowed(StubLogin who, StubCashbox box) => who.Cashboxes.Count == 0 || who.Cashboxes.Contains(box.UniqueNumber);

    /// <summary>Token, then the cash box of the request (it must belong to the login; fiscal operations need ReadyToWork).</summary>
    (StubLogin Who, StubCashbox Box, BoxState State) Cashbox(JsonObject q, bool fiscal = false)
    {
        var who = Session(q);
        var number = Str(q, "CashboxUniqueNumber");
        var box = Config.Cashboxes.FirstOrDefault(b => b.UniqueNumber == number && Allowed(who, b))
            ?? throw new WebKassaError(3, $"Касса {number} не найдена или недоступна пользователю");
        if (fiscal && box.Status != "ReadyToWork") throw new WebKassaError(4, $"Касса {box.UniqueNumber} в статусе {box.Status}, операции недоступны");
        return (who, box, State(box));
    }

    BoxState State(StubCashbox box)
    {
        if (!_state.Boxes.TryGetValue(box.UniqueNumber, out var st)) _state.Boxes[box.UniqueNumber] = st = new BoxState();
        st.OfflineSince = box.IsOffline ? st.OfflineSince ?? Clock() : null;
        return st;
    }

    static Shift OpenShift(BoxState st, DateTimeOffset now) =>
        st.Open ??= new Shift { Number = ++st.LastShift, StartOn = now, StartNonNullable = new(st.NonNullable) };

    static void CheckShiftAge(BoxState st, DateTimeOffset now)
    {
        if (st.Open != null && now - st.Open.StartOn > TimeSpan.FromHours(24)) throw new WebKassaError(10, "Смена длится более 24 часов, закройте смену (Z-отчет)");
    }

    static WebKassaError NoCash(BoxState st) => new(12, $"Недостаточно наличных в кассе ({st.Drawer.ToString(Inv)})");

    // ---- response bodies ----

    JsonObject Operation(StubCashbox box, BoxState st, Shift shift, DateTimeOffset now) => WithOffline(st, new JsonObject
    {
        ["OfflineMode"] = box.IsOffline, ["CashboxOfflineMode"] = box.IsOffline, ["ShiftNumber"] = shift.Number,
        ["DateTime"] = Fmt(now), ["DateTimeUTC"] = now.UtcDateTime.ToString(DateFormat, Inv),
        ["Cashbox"] = new JsonObject
        {
            ["UniqueNumber"] = box.UniqueNumber, ["RegistrationNumber"] = box.RegistrationNumber, ["IdentityNumber"] = box.IdentityNumber,
            ["Address"] = box.Address, ["AddressKz"] = box.AddressKz, ["Ofd"] = Ofd(),
        },
    });

    /// <summary>X (shift still open, or the last closed one) or Z report; an open shift has no CloseOn, none at all gives shift 0.</summary>
    JsonObject Report(StubCashbox box, BoxState st, Shift? shift, StubLogin who, DateTimeOffset now, bool z)
    {
        var data = WithOffline(st, new JsonObject
        {
            ["ReportNumber"] = z ? shift!.ReportNumber : 0, ["TaxPayerName"] = Config.TaxPayerName, ["TaxPayerIN"] = Config.TaxPayerIN,
            ["TaxPayerVAT"] = Config.TaxPayerVAT, ["TaxPayerVATSeria"] = Config.TaxPayerVATSeria, ["TaxPayerVATNumber"] = Config.TaxPayerVATNumber,
            ["CashboxSN"] = box.UniqueNumber, ["CashboxIN"] = box.IdentityNumber, ["CashboxRN"] = box.RegistrationNumber,
            ["ReportOn"] = Fmt(now), ["CashierCode"] = who.Code, ["CashierName"] = who.Name,
            ["ShiftNumber"] = shift?.Number ?? 0, ["DocumentCount"] = shift?.Documents ?? 0,
            ["PutMoneySum"] = shift?.PutMoney ?? 0m, ["TakeMoneySum"] = shift?.TakeMoney ?? 0m, ["SumInCashbox"] = shift?.DrawerAtClose ?? st.Drawer,
            ["OfflineMode"] = box.IsOffline, ["CashboxOfflineMode"] = box.IsOffline,
            ["StartNonNullable"] = Totals(shift?.StartNonNullable ?? st.NonNullable), ["EndNonNullable"] = Totals(shift?.EndNonNullable ?? st.NonNullable),
            ["Ofd"] = Ofd(),
        });
        if (shift != null) data["StartOn"] = Fmt(shift.StartOn);
        if (shift?.CloseOn is { } closed) data["CloseOn"] = Fmt(closed);
        if (z) data["ControlSum"] = shift!.ControlSum;
        foreach (var name in SectionNames)
        {
            var s = shift?.Sections[name] ?? new Section();
            data[name] = new JsonObject
            {
                ["Count"] = s.Count, ["Taken"] = s.Taken, ["Change"] = s.Change,
                ["PaymentsByTypes"] = new JsonArray(s.Payments.Select(p => (JsonNode)new JsonObject { ["Sum"] = p.Value, ["Type"] = p.Key }).ToArray()),
            };
        }
        return data;
    }

    static JsonObject WithOffline(BoxState st, JsonObject data)
    {
        if (st.OfflineSince is { } since) data["StartOfflineMode"] = since.UtcDateTime.ToString(DateFormat, Inv);
        return data;
    }

    static JsonObject Totals(Dictionary<string, decimal> t) => new(SectionNames.Select(n => KeyValuePair.Create(n, (JsonNode?)t.GetValueOrDefault(n))));

    JsonObject Ofd() => new() { ["Name"] = Config.OfdName, ["NameKz"] = Config.OfdNameKz, ["NameEn"] = Config.OfdNameEn, ["Host"] = Config.OfdHost, ["Code"] = Config.OfdCode };

    /// <summary>The receipt as print lines (Type 0 text, 2 QR code; Style 1 bold), 36 characters wide.</summary>
    JsonArray PrintLines(JsonObject q, StubCashbox box, StubLogin who, string section, Shift shift, string number, DateTimeOffset now,
        decimal total, decimal change, List<(int Type, decimal Sum)> payments, string ticketUrl)
    {
        var lines = new List<(int Type, string Value, int Style)>();
        void Text(string value, int style = 0) => lines.Add((0, value, style));
        void Pair(string left, decimal value, int style = 0) => Text(left.PadRight(Math.Max(left.Length + 1, 36 - Money(value).Length)) + Money(value), style);
        var rule = new string('-', 36);
        Text(Config.TaxPayerName, 1);
        Text($"БИН {Config.TaxPayerIN}");
        if (Config.TaxPayerVAT) Text($"НДС Серия {Config.TaxPayerVATSeria} № {Config.TaxPayerVATNumber}");
        Text(rule);
        Text($"Смена №{shift.Number}, чек №{shift.Checks}");
        Text($"Чек {Str(q, "ExternalCheckNumber")}");
        Text($"Кассир {who.Name}");
        Text(section switch { "ReturnSell" => "ВОЗВРАТ ПРОДАЖИ", "Buy" => "ПОКУПКА", "ReturnBuy" => "ВОЗВРАТ ПОКУПКИ", _ => "ПРОДАЖА" }, 1);
        Text(rule);
        var index = 0;
        foreach (var p in Items(q, "Positions"))
        {
            Text($"{++index}. {Str(p, "PositionName")}");
            Text($"   {Dec(p, "Count").ToString("0.###", Inv)} шт x {Money(Dec(p, "Price"))}");
            if (Dec(p, "Discount") > 0) Pair("   Скидка", Dec(p, "Discount"));
            if (Dec(p, "Markup") > 0) Pair("   Наценка", Dec(p, "Markup"));
            Pair("   Стоимость", LineTotal(p));
        }
        foreach (var m in Items(q, "TicketModifiers")) Pair(Str(m, "Text") ?? (IsMarkup(m) ? "Наценка" : "Скидка"), Dec(m, "Sum"));
        Text(rule);
        foreach (var p in payments) Pair(p.Type switch { 0 => "Наличные:", 1 => "Банковская карта:", 4 => "Мобильный платеж:", _ => $"Оплата {p.Type}:" }, p.Sum);
        if (change > 0) Pair("Сдача:", change);
        Pair("ИТОГО:", total, 1);
        foreach (var vat in Items(q, "Positions").Where(p => Dec(p, "TaxType") == 100).GroupBy(p => Dec(p, "TaxPercent")))
            Pair($"в т.ч. НДС {vat.Key.ToString("0.##", Inv)}%:", vat.Sum(p => Dec(p, "Tax")));
        foreach (var contact in new[] { Str(q, "CustomerEmail"), Str(q, "CustomerPhone") }.Where(c => !string.IsNullOrWhiteSpace(c))) Text($"Покупатель: {contact}");
        Text(rule);
        Text($"ФП: {number}");
        Text($"Время: {Fmt(now)}");
        Text(box.Address);
        Text($"ОФД: {Config.OfdName}, проверка чека: {Config.OfdHost}");
        Text("ФИСКАЛЬНЫЙ ЧЕК", 1);
        lines.Add((2, ticketUrl, 0));
        Text($"ИНК ОФД: {box.IdentityNumber}");
        Text($"РНМ: {box.RegistrationNumber}");
        Text($"ЗНМ: {box.UniqueNumber}");
        if (box.IsOffline) Text("АВТОНОМНЫЙ РЕЖИМ");
        return new JsonArray(lines.Select((l, i) => (JsonNode)new JsonObject { ["Order"] = i + 1, ["Type"] = l.Type, ["Value"] = l.Value, ["Style"] = l.Style }).ToArray());
    }

    // ---- reading the request (numbers and enums come as JSON numbers or strings) ----

    static WebKassaError Invalid(string text) => new(5, "Ошибка проверки запроса: " + text);

    static string? Str(JsonNode? node, string name) =>
        (node as JsonObject)?[name] is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString() : null;

    static decimal Dec(JsonNode? node, string name) => Str(node, name) is not { } s ? 0m
        : decimal.TryParse(s, NumberStyles.Float, Inv, out var d) ? d : throw Invalid($"{name} не число: {s}");

    static decimal LineTotal(JsonNode p) => Dec(p, "Count") * Dec(p, "Price") - Dec(p, "Discount") + Dec(p, "Markup");

    static List<JsonNode> Items(JsonObject q, string name) => q[name] is JsonArray a ? a.OfType<JsonNode>().ToList() : new();

    static bool IsMarkup(JsonNode m) => string.Equals(Str(m, "Type"), "Markup", StringComparison.OrdinalIgnoreCase);

    static int PaymentType(JsonNode p) => int.TryParse(Str(p, "PaymentType"), NumberStyles.Integer, Inv, out var t) ? t
        : throw Invalid($"неизвестный тип оплаты {Str(p, "PaymentType")}");

    /// <summary>OperationType (the client's enum: 0 Purchase, 1 PurchaseReturn, 2 Sale, 3 SaleReturn, or the name) to its report
    /// section; when absent, ReturnBasisDetails (sent with every return and only then) tells a return from a sale.</summary>
    static string CheckSection(JsonObject q) => Str(q, "OperationType")?.ToLowerInvariant() switch
    {
        "0" or "purchase" => "Buy", "1" or "purchasereturn" => "ReturnBuy", "2" or "sale" => "Sell", "3" or "salereturn" => "ReturnSell",
        null => q["ReturnBasisDetails"] is JsonObject ? "ReturnSell" : "Sell",
        var t => throw Invalid($"неизвестный тип операции {t}"),
    };

    static string Money(decimal value) => value.ToString("#,0.00", Inv).Replace(",", " ");

    static DateTime Local(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, Almaty).DateTime;

    static string Fmt(DateTimeOffset t) => Local(t).ToString(DateFormat, Inv);

    static TimeZoneInfo FindAlmaty()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Almaty"); }
        catch (Exception) { return TimeZoneInfo.CreateCustomTimeZone("UTC+5", TimeSpan.FromHours(5), "UTC+5", "UTC+5"); }
    }
}

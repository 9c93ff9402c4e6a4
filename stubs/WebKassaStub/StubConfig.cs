// Stands in for the WebKassa.kz online fiscal service: its accounts, cash boxes and switches, and the state it keeps.
using System.Text.Json;

namespace WebKassaStub;

/// <summary>Accounts, cash boxes and requisites the stand-in serves. Mutable while running.</summary>
public sealed class StubConfig
{
    public List<StubLogin> Logins { get; set; } = new();
    public List<StubCashbox> Cashboxes { get; set; } = new();
    public string TaxPayerName { get; set; } = "ТОО \"Пример\"";
    public string TaxPayerIN { get; set; } = "123456789012";
    public bool TaxPayerVAT { get; set; } = true;
    public string TaxPayerVATSeria { get; set; } = "60001";
    public string TaxPayerVATNumber { get; set; } = "1234567";
    public string OfdName { get; set; } = "ОФД (стенд)";
    public string OfdNameKz { get; set; } = "ФДО (стенд)";
    public string OfdNameEn { get; set; } = "OFD (stand-in)";
    public string OfdHost { get; set; } = "consumer.example.kz";
    public int OfdCode { get; set; } = 1;
    public string LicenseExpirationDate { get; set; } = "31.12.2030 00:00:00";
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(25);
    /// <summary>Refuse cash going out (pay-out, cash refund) beyond the cash in the drawer.</summary>
    public bool CheckCashInDrawer { get; set; } = true;
    /// <summary>Put the print lines into the check response as well (otherwise only /Ticket/PrintFormat gives them).</summary>
    public bool PrintFormatInCheck { get; set; }
    /// <summary>Second port the server also listens on; named in AlternativeDomainNames when Force505 is on.</summary>
    public int AlternativePort { get; set; }

    public static StubConfig Load(string path) => JsonSerializer.Deserialize<StubConfig>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    internal void Normalize()
    {
        if (Cashboxes.Count == 0) Cashboxes.Add(new StubCashbox());
        if (Logins.Count == 0) Logins.Add(new StubLogin());
    }
}

public sealed class StubLogin
{
    public string Login { get; set; } = "cashier@example.kz";
    public string Password { get; set; } = "secret";
    public string Name { get; set; } = "Иванова А.";
    public int Code { get; set; } = 1;
    /// <summary>Unique numbers of the cash boxes this login may use; empty means all.</summary>
    public List<string> Cashboxes { get; set; } = new();
}

public sealed class StubCashbox
{
    public string UniqueNumber { get; set; } = "SWK00000001";
    public string RegistrationNumber { get; set; } = "600400000001";
    public string IdentityNumber { get; set; } = "1001";
    public string Name { get; set; } = "Касса 1";
    public string Description { get; set; } = "Стенд WebKassa";
    public string Address { get; set; } = "г. Алматы, ул. Примерная, 1";
    public string AddressKz { get; set; } = "Алматы қ., Примерная к-сі, 1";
    /// <summary>Created, ReadyToWork, BlockedByOfd, DataIntegrityCompromised, BlockedByTaxAuthority or Deregistered.</summary>
    public string Status { get; set; } = "ReadyToWork";
    public bool IsOffline { get; set; }
}

// Kept state, saved as JSON (fields, serialized with IncludeFields).
internal sealed class StubState
{
    public Dictionary<string, TokenInfo> Tokens = new();
    public Dictionary<string, BoxState> Boxes = new();
}

internal sealed class TokenInfo
{
    public string Login = "";
    public DateTimeOffset IssuedAt, ExpiresAt;
}

internal sealed class BoxState
{
    public int LastShift, LastZ;
    public long LastCheck;
    public decimal Drawer;
    public Dictionary<string, decimal> NonNullable = Totals();
    public Shift? Open, LastClosed;
    public DateTimeOffset? OfflineSince;
    public Dictionary<string, StoredCheck> Checks = new();
    public Dictionary<string, string> MoneyOperations = new();

    internal static Dictionary<string, decimal> Totals() => new() { ["Sell"] = 0, ["Buy"] = 0, ["ReturnSell"] = 0, ["ReturnBuy"] = 0 };
}

internal sealed class Shift
{
    public int Number, Checks, Documents, ReportNumber;
    public DateTimeOffset StartOn;
    public DateTimeOffset? CloseOn;
    public Dictionary<string, Section> Sections = new() { ["Sell"] = new(), ["Buy"] = new(), ["ReturnSell"] = new(), ["ReturnBuy"] = new() };
    public decimal PutMoney, TakeMoney;
    public decimal? DrawerAtClose;
    public Dictionary<string, decimal> StartNonNullable = BoxState.Totals();
    public Dictionary<string, decimal>? EndNonNullable;
    public string? ControlSum;
}

internal sealed class Section
{
    public int Count;
    public decimal Taken, Change;
    public SortedDictionary<int, decimal> Payments = new();
}

internal sealed class StoredCheck
{
    public string Data = "", Lines = "", TicketUrl = "";
}

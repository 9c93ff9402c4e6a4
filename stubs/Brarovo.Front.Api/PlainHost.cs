// Stands in for the host program's plug-in API (Brarovo.Front.Api): a plain host that lets a plug-in run,
// and lets an example or a test play the host's part. It holds no licence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Xml.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Print;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Devices;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>
    /// The host behind <see cref="PluginContext"/>. Settable properties are what the caller gives the host;
    /// the lists are what the host recorded (everything recorded is also written to the console).
    /// It is also the order store, the scripted view manager and the operation data context a caller
    /// may pass to a cash register.
    /// </summary>
    public sealed class PlainHost : IHostLog, IHostOperations, IHostNotifications, IHostIntegration,
        IOperationService, IViewManager, IOperationDataContext
    {
        private const int PaperWidth = 48;
        private readonly Subject<(CultureInfo Culture, CultureInfo UICulture)> _cultureChanged = new Subject<(CultureInfo, CultureInfo)>();

        // --- given by the caller ---
        public string DataStorageDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "Brarovo.PlainHost", "Data");
        public string ConfigsDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "Brarovo.PlainHost", "Configs");
        public string ApplicationVersion { get; set; } = "1.0.0.0";
        public CultureInfo Culture { get; set; } = CultureInfo.GetCultureInfo("ru-RU");
        public CultureInfo UICulture { get; set; } = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>The open cafe session; null while it is closed.</summary>
        public ICafeSession CafeSession { get; set; }
        /// <summary>The receipt printer; null when none is configured.</summary>
        public IPrinterQueueRef ReceiptPrinter { get; set; } = new PrinterQueueRef { Name = "Receipt printer" };
        /// <summary>While set, printing fails as it does when the printer is offline.</summary>
        public bool PrinterOffline { get; set; }
        public IRestaurant Restaurant { get; set; } = new Restaurant { Name = "Restaurant" };
        public ITerminal Terminal { get; set; } = new Terminal { Name = "Terminal" };
        /// <summary>Null means the terminal belongs to no group.</summary>
        public ITerminalsGroup TerminalsGroup { get; set; } = new TerminalsGroup { Name = "Terminals" };
        /// <summary>Cash registers by id; an unknown id gets a register named "Cash register".</summary>
        public List<CashRegisterInfo> CashRegisters { get; } = new List<CashRegisterInfo>();
        /// <summary>The host's stored report markup by report id ("X_REPORT", "Z_REPORT").</summary>
        public Dictionary<string, Document> ReportMarkups { get; } = new Dictionary<string, Document>();
        public List<Order> Orders { get; } = new List<Order>();
        /// <summary>Scripted answers of the view manager, taken in turn; an empty queue answers null (cancelled).</summary>
        public Queue<int?> ChooserAnswers { get; } = new Queue<int?>();
        public Queue<string> KeyboardAnswers { get; } = new Queue<string>();
        public Queue<InputDialogResult> InputDialogAnswers { get; } = new Queue<InputDialogResult>();

        // --- recorded by the host ---
        public List<string> LogLines { get; } = new List<string>();
        public List<(string Message, string Sender)> NotificationMessages { get; } = new List<(string, string)>();
        public List<(string Message, string Sender)> ErrorMessages { get; } = new List<(string, string)>();
        public List<string> ErrorPopups { get; } = new List<string>();
        /// <summary>Each printed document as readable text.</summary>
        public List<string> PrintedDocuments { get; } = new List<string>();
        public List<string> CustomData { get; } = new List<string>();
        public List<PaymentScreenButton> PaymentScreenButtons { get; } = new List<PaymentScreenButton>();
        public int CashDrawerOpenings { get; private set; }
        public string ShutdownMessage { get; private set; }

        /// <summary>Sets the terminal's culture and tells subscribers, as the host does when the user switches language.</summary>
        public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture)
        {
            Culture = culture;
            UICulture = uiCulture;
            _cultureChanged.OnNext((culture, uiCulture));
        }

        /// <summary>Presses a payment-screen button (the first one, or the one with this caption) for an order.</summary>
        public void PressButton(string caption = null, IOrder order = null)
        {
            PaymentScreenButton button;
            lock (PaymentScreenButtons) button = PaymentScreenButtons.FirstOrDefault(b => caption == null || b.Caption == caption);
            if (button == null) throw new InvalidOperationException($"No payment-screen button '{caption}'.");
            Say("button", $"pressed '{button.Caption}'");
            button.Callback((order, this, this, (button.Id, button.Caption, button.IsChecked, button.IconGeometry)));
        }

        internal void Shutdown(string message)
        {
            ShutdownMessage = message;
            Say("shutdown", message);
        }

        // --- IHostLog ---
        public void Info(string message) => WriteLog("INFO", message);
        public void Warn(string message) => WriteLog("WARN", message);
        public void Error(string message) => WriteLog("ERROR", message);
        public void Error(string message, Exception exception) =>
            WriteLog("ERROR", exception == null ? message : $"{message} | {exception.GetType().Name}: {exception.Message}");

        // --- IHostNotifications, IHostIntegration ---
        public IObservable<(CultureInfo Culture, CultureInfo UICulture)> CurrentCultureChanged => _cultureChanged.AsObservable();
        public string GetDataStorageDirectoryPath() => DataStorageDirectory;
        public string GetConfigsDirectoryPath() => ConfigsDirectory;
        public string GetApplicationVersion() => ApplicationVersion;

        // --- IHostOperations ---
        /// <summary>Always refused: this host holds no licence for any plug-in module.</summary>
        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory) =>
            throw new LicenseRestrictionException(
                $"Licence check failed: this host holds no licence for plug-in module {LicenseModuleOf(factory)}; " +
                $"cash register factory '{factory?.CodeName}' was not registered.");

        public HostTerminalSettings GetHostTerminalSettings() => new HostTerminalSettings(Culture, UICulture);

        public ICashRegisterInfo GetCashRegisterInfoById(Guid id)
        {
            lock (CashRegisters)
                return CashRegisters.FirstOrDefault(c => c.Id == id) ?? new CashRegisterInfo { Id = id, FriendlyName = "Cash register" };
        }

        public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null)
        {
            Record(NotificationMessages, (message, sender));
            Say("notification", $"{sender}: {message}");
        }

        public void AddErrorMessage(string message, string sender, TimeSpan? timeout = null)
        {
            Record(ErrorMessages, (message, sender));
            Say("error message", $"{sender}: {message}");
        }

        public (Guid, IDisposable) AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled,
            Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback, string iconGeometry = null)
        {
            var button = new PaymentScreenButton(Guid.NewGuid(), caption, isChecked, isEnabled, iconGeometry, callback);
            Record(PaymentScreenButtons, button);
            Say("button", $"added '{caption}'");
            return (button.Id, Disposable.Create(() =>
            {
                lock (PaymentScreenButtons) PaymentScreenButtons.Remove(button);
                Say("button", $"removed '{caption}'");
            }));
        }

        public IPrinterQueueRef TryGetReceiptChequePrinter(bool checkIsConfigured = false) => ReceiptPrinter;

        public bool Print(IPrinterQueueRef printer, Document document, bool checkIsCompleted = false)
        {
            if (PrinterOffline)
                throw new InvalidOperationException($"Printer '{(printer as PrinterQueueRef)?.Name}' is offline.");
            if (printer == null || document?.Markup == null)
            {
                Warn("PlainHost.Print :: nothing printed (no printer or no document)");
                return false;
            }

            var text = RenderText(document.Markup);
            Record(PrintedDocuments, text);
            Say("printer", $"{(printer as PrinterQueueRef)?.Name}{Environment.NewLine}{text}{Environment.NewLine}{new string('=', PaperWidth)}");
            return true;
        }

        public Document GetReportMarkupById(string reportId, ICashRegisterInfo cashRegister)
        {
            lock (ReportMarkups) return ReportMarkups.TryGetValue(reportId, out var document) ? document : null;
        }

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public void OpenCashDrawer(IPrinterQueueRef printer)
        {
            CashDrawerOpenings++;
            Say("cash drawer", $"opened ({(printer as PrinterQueueRef)?.Name})");
        }

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) => CafeSession;
        public IRestaurant GetHostRestaurant() => Restaurant;
        public ITerminal GetHostTerminal() => Terminal;

        // --- IOperationService, IOperationDataContext ---
        public IOrder TryGetOrderById(Guid orderId)
        {
            lock (Orders) return Orders.FirstOrDefault(o => o.Id == orderId);
        }

        public void SetCustomData(string data)
        {
            Record(CustomData, data);
            Say("operation data", data);
        }

        // --- IViewManager ---
        public int? ShowChooserPopup(string title, IReadOnlyList<string> items) =>
            Answer(ChooserAnswers, $"chooser '{title}' [{string.Join(" | ", items ?? new string[0])}]");

        public string ShowKeyboard(string caption, string initialText) => Answer(KeyboardAnswers, $"keyboard '{caption}'");

        public void ShowErrorPopup(string message)
        {
            Record(ErrorPopups, message);
            Say("error popup", message);
        }

        public InputDialogResult ShowExtendedInputDialog(string caption, string hint, ExtendedInputDialogSettings settings) =>
            Answer(InputDialogAnswers, $"input dialog '{caption}'");

        // --- helpers ---
        private T Answer<T>(Queue<T> answers, string what)
        {
            T answer;
            lock (answers) answer = answers.Count > 0 ? answers.Dequeue() : default;
            Say("view", $"{what} -> {(answer is PhoneInputDialogResult phone ? phone.PhoneNumber : answer?.ToString() ?? "(cancelled)")}");
            return answer;
        }

        private void WriteLog(string level, string message)
        {
            Record(LogLines, $"{level}: {message}");
            Say("log", $"{level}: {message}");
        }

        private static void Record<T>(List<T> list, T item)
        {
            lock (list) list.Add(item);
        }

        private static void Say(string what, string text) => Console.WriteLine($"[host {what}] {text}");

        private static string LicenseModuleOf(ICashRegisterFactory factory)
        {
            try
            {
                return factory?.GetType().Assembly.GetExportedTypes()
                    .Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>())
                    .FirstOrDefault(a => a != null)?.ModuleId.ToString(CultureInfo.InvariantCulture) ?? "(none declared)";
            }
            catch (Exception)
            {
                return "(unknown)";
            }
        }

        /// <summary>Print markup as lines of text: one line per element, center/pair laid out on the paper width.</summary>
        private static string RenderText(XElement markup)
        {
            var lines = new List<string>();
            Render(markup, lines);
            return string.Join(Environment.NewLine, lines);
        }

        private static void Render(XElement element, List<string> lines)
        {
            switch (element.Name.LocalName)
            {
                case "line":
                    lines.Add(new string('-', PaperWidth));
                    break;
                case "pair":
                    var left = (string)element.Attribute("left") ?? string.Empty;
                    var right = (string)element.Attribute("right") ?? string.Empty;
                    lines.Add(left.Length + right.Length < PaperWidth ? left + right.PadLeft(PaperWidth - left.Length) : left + " " + right);
                    break;
                case "qrcode":
                    lines.Add($"[QR: {element.Value.Trim()}]");
                    break;
                case "image":
                    lines.Add("[image]");
                    break;
                case "center":
                    var inner = new List<string>();
                    RenderNodes(element, inner);
                    lines.AddRange(inner.Select(l => l.Trim()).Select(l => l.PadLeft((PaperWidth + l.Length) / 2)));
                    break;
                default:
                    RenderNodes(element, lines);
                    break;
            }
        }

        private static void RenderNodes(XElement element, List<string> lines)
        {
            foreach (var node in element.Nodes())
            {
                if (node is XElement child) Render(child, lines);
                else if (node is XText text && !string.IsNullOrWhiteSpace(text.Value))
                    lines.AddRange(text.Value.Replace("\r", string.Empty).Split('\n'));
            }
        }
    }

    /// <summary>A button the plug-in put on the payment screen; <see cref="PlainHost.PressButton"/> presses it.</summary>
    public sealed class PaymentScreenButton
    {
        internal PaymentScreenButton(Guid id, string caption, bool isChecked, bool isEnabled, string iconGeometry,
            Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> callback)
        {
            Id = id; Caption = caption; IsChecked = isChecked; IsEnabled = isEnabled; IconGeometry = iconGeometry; Callback = callback;
        }

        public Guid Id { get; }
        public string Caption { get; }
        public bool IsChecked { get; }
        public bool IsEnabled { get; }
        public string IconGeometry { get; }
        internal Action<(IOrder, IOperationService, IViewManager, (Guid, string, bool, string))> Callback { get; }
    }
}

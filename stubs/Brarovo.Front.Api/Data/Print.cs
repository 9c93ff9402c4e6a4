// Stands in for the host program's plug-in API (Brarovo.Front.Api): print documents and printers.
using System.Xml.Linq;

namespace Brarovo.Front.Api.Data.Print
{
    /// <summary>A document in the host's print markup (doc, f0/f1, center, pair, line, qrcode, image).</summary>
    public class Document
    {
        public XElement Markup { get; set; }
    }

    public interface IPrinterQueueRef { }

    public class PrinterQueueRef : IPrinterQueueRef
    {
        public string Name { get; set; }
    }
}

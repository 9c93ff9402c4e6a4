/*
 * Static helpers that build WebKassa print markup as XElement nodes: caption/value pairs, centered
 * blocks and separator lines. They pick the first non-blank text, map payment type codes to
 * ReceiptLabels captions, and put a cheque task's text before and after an existing document.
 */
using System.Linq;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Device.Tasks;

namespace Brarovo.Front.Api.WebKassaKzPlugin.Services.CashRegister
{
    internal static class ReceiptMarkupHelper
    {
        public static void AddPair(XElement doc, string left, string right)
        {
            // If the right side is null or whitespace, the whole row is dropped; a null left side
            // is written as an empty attribute.
            if (string.IsNullOrWhiteSpace(right))
            {
                return;
            }

            doc.Add(new XElement("pair",
                new XAttribute("left", left ?? string.Empty),
                new XAttribute("right", right.Trim())));
        }

        public static XElement Center(object content) => new XElement("center", content);
        public static XElement Line() => new XElement("line");

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed, or null when all are
        /// blank or none are given; for example, (null, " ", " 12 ") gives "12".
        /// </summary>
        public static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        public static string PaymentLabel(ReceiptLabels label, int type)
        {
            // Codes 0, 1 and 4 have their own captions; any other code, such as 2, gets the
            // numbered PaymentTypeN text.
            switch (type)
            {
                case 0: return label.Cash;
                case 1: return label.Card;
                case 4: return label.Mobile;
                default: return label.PaymentType(type);
            }
        }

        public static void AddChequeTexts(this XElement document, ChequeTask task)
        {
            if (document == null || task == null)
            {
                return;
            }

            var beforeNodes = ChequeTextNodes(task.TextBeforeCheque?.Markup);
            var afterNodes = ChequeTextNodes(task.TextAfterCheque?.Markup);

            if (beforeNodes.Count > 0)
            {
                // AddFirst puts the before-text at the very start, ahead of everything already in
                // the document.
                document.AddFirst(beforeNodes);
            }

            if (afterNodes.Count > 0)
            {
                document.Add(afterNodes);
            }
        }

        private static System.Collections.Generic.List<XNode> ChequeTextNodes(XElement markup)
        {
            if (markup == null)
            {
                return new System.Collections.Generic.List<XNode>();
            }

            // A <doc> root is treated as a wrapper, so only its child nodes are inserted and no
            // doc element ends up nested.
            if (markup.Name == "doc")
            {
                return markup.Nodes().ToList();
            }

            // Any other root element is inserted whole, as a deep copy made by the XElement copy
            // constructor.
            return new System.Collections.Generic.List<XNode> { new XElement(markup) };
        }
    }
}

// Stand-in for the host's cheque printing (Brarovo.Framework.Common.Print.Tags.Xml markup, Brarovo.CashServer.Agent.Print printers): prints to stdout.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Brarovo.Framework.Common.Print.Tags.Xml
{
    /// <summary>A whole printed document.</summary>
    public class Doc : XElement
    {
        public Doc(params object[] content)
            : base("doc", content)
        {
        }
    }

    /// <summary>Text split into lines to fit the paper.</summary>
    public class Split : XElement
    {
        public Split(params object[] content)
            : base("split", content)
        {
        }
    }

    public class Center : XElement
    {
        public Center(params object[] content)
            : base("center", content)
        {
        }
    }

    public class Left : XElement
    {
        public Left(params object[] content)
            : base("left", content)
        {
        }
    }

    /// <summary>Normal (smallest) font.</summary>
    public class F0 : XElement
    {
        public F0(params object[] content)
            : base("f0", content)
        {
        }
    }

    /// <summary>A line with text on the left and on the right.</summary>
    public class Pair : XElement
    {
        public Pair(object left, object right)
            : base("pair", new XAttribute("left", left ?? string.Empty), new XAttribute("right", right ?? string.Empty))
        {
        }
    }

    /// <summary>An empty line.</summary>
    public class Np : XElement
    {
        public Np()
            : base("np")
        {
        }
    }

    /// <summary>A horizontal rule.</summary>
    public class Line : XElement
    {
        public Line()
            : base("line")
        {
        }
    }

    public class Table : XElement
    {
        public Table(params object[] content)
            : base("table", content)
        {
        }
    }

    public class Columns : XElement
    {
        public Columns(params object[] content)
            : base("columns", content)
        {
        }
    }

    public class Column : XElement
    {
        public Column(params object[] content)
            : base("column", content)
        {
        }
    }

    /// <summary>A column as wide as its content.</summary>
    public class AutoWidthAttr : XAttribute
    {
        public AutoWidthAttr()
            : base("autowidth", "true")
        {
        }
    }

    public class Cells : XElement
    {
        public Cells(params object[] content)
            : base("cells", content)
        {
        }
    }

    public class TextCell : XElement
    {
        public TextCell(params object[] content)
            : base("c", content)
        {
        }
    }
}

namespace Brarovo.CashServer.Agent.Print
{
    /// <summary>Base of printable cheques.</summary>
    public abstract class ChequeBase
    {
    }

    /// <summary>The host's printers: each print writes the document as text to standard output.</summary>
    public static class PrintManager
    {
        public static Task PrintReceiptChequeForDefaultCashRegister(XElement document)
        {
            return Print("receipt cheque (default cash register)", document);
        }

        public static Task PrintReceiptCheque(object cashRegister, XElement document, bool isFiscal)
        {
            return Print("receipt cheque (" + cashRegister + ")", document);
        }

        public static Task PrintBill(object restaurantSection, XElement document, bool isPreliminary, bool isNotification)
        {
            return Print("bill", document);
        }

        /// <summary>Renders the cheque markup as plain text lines.</summary>
        public static string ToText(XElement document)
        {
            var text = new StringBuilder();
            Render(document, text);
            return text.ToString();
        }

        private static readonly List<string> PrintedTexts = new List<string>();

        /// <summary>The text of every document printed so far in this process, oldest first.</summary>
        public static IReadOnlyList<string> Printed
        {
            get
            {
                lock (PrintedTexts)
                {
                    return PrintedTexts.ToList();
                }
            }
        }

        private static Task Print(string what, XElement document)
        {
            var text = ToText(document);
            lock (PrintedTexts)
            {
                PrintedTexts.Add(text);
            }

            Console.WriteLine("[print " + what + "]");
            Console.Write(text);
            Console.WriteLine("[end of print]");
            return Task.CompletedTask;
        }

        private static void Render(XElement element, StringBuilder text)
        {
            switch (element.Name.LocalName)
            {
                case "np":
                    text.AppendLine();
                    return;
                case "line":
                    text.AppendLine(new string('-', 32));
                    return;
                case "pair":
                    text.AppendLine((string)element.Attribute("left") + "  " + (string)element.Attribute("right"));
                    return;
                case "cells":
                    text.AppendLine(string.Join("  ", element.Elements().Select(e => e.Value)));
                    return;
                case "columns":
                    return;
            }

            if (!element.HasElements)
            {
                if (element.Value.Length > 0)
                {
                    text.AppendLine(element.Value);
                }

                return;
            }

            foreach (var node in element.Nodes())
            {
                var child = node as XElement;
                if (child != null)
                {
                    Render(child, text);
                }
                else if (node is XText && ((XText)node).Value.Trim().Length > 0)
                {
                    text.AppendLine(((XText)node).Value.Trim());
                }
            }
        }
    }

    public static class PrinterHelper
    {
        /// <summary>Reports a failed print (to the given handler or the log) once the print task ends.</summary>
        public static Task ContinueWithStandardPrintContinuation(Task printTask, Action<Exception> onError)
        {
            return printTask.ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    if (onError != null)
                    {
                        onError(task.Exception.GetBaseException());
                    }
                    else
                    {
                        Console.WriteLine("[print failed: " + task.Exception.GetBaseException().Message + "]");
                    }
                }
            });
        }
    }
}

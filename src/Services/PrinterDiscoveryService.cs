using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;

namespace AutoPrintAgent.Services
{
    /// <summary>
    /// Reads the printers installed on this machine through the system print spooler.
    /// </summary>
    public static class PrinterDiscoveryService
    {
        public static List<string> GetInstalledPrinterNames()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
        }

        // A new PrinterSettings starts on the system's default printer.
        public static string GetDefaultPrinterName()
        {
            return new PrinterSettings().PrinterName;
        }
    }
}

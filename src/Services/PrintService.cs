using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using PDFtoImage;

namespace AutoPrintAgent.Services
{
    /// <summary>
    /// Prints files and plain text through System.Drawing on a named printer. Each call checks the
    /// printer against the installed ones first, since PrinterSettings.IsValid is not reliable
    /// for unknown names on every platform.
    /// </summary>
    public static class PrintService
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        public static void PrintFile(string filePath, string printerName, int copies)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File not found: " + filePath);
            EnsurePrinterInstalled(printerName);

            var pages = new List<Image>();
            try
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".pdf")
                {
                    // Each PDF page is rendered to a bitmap and printed on a page of its own.
                    byte[] pdf = File.ReadAllBytes(filePath);
                    int pageCount = Conversion.GetPageCount(pdf);
                    for (int i = 0; i < pageCount; i++)
                    {
                        var png = new MemoryStream();
                        Conversion.SavePng(png, pdf, page: i);
                        png.Position = 0;
                        pages.Add(Image.FromStream(png));
                    }
                }
                else if (Array.IndexOf(ImageExtensions, ext) >= 0)
                {
                    pages.Add(Image.FromFile(filePath));
                }
                else
                {
                    throw new NotSupportedException($"Unsupported file type: '{ext}'");
                }

                int next = 0;
                Print(printerName, copies, e =>
                {
                    DrawFitted(e.Graphics, pages[next], e.MarginBounds);
                    next++;
                    return next < pages.Count;
                });
            }
            finally
            {
                foreach (var page in pages) page.Dispose();
            }
        }

        public static void PrintText(string text, string printerName)
        {
            EnsurePrinterInstalled(printerName);
            // 50 pixels is 12 pt at the bitmap's 300 dpi.
            using var font = new Font(FontFamily.GenericSansSerif, 50, GraphicsUnit.Pixel);
            Print(printerName, 1, e =>
            {
                // The text is laid out on a 300 dpi bitmap of the printable area, then drawn as
                // an image: under Mono, text measured and drawn on the printer's Graphics
                // disagree in size, so wrapped lines run off the page.
                var area = e.MarginBounds;
                using var bitmap = new Bitmap(area.Width * 3, area.Height * 3);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.DrawString(text, font, Brushes.Black, new RectangleF(0, 0, bitmap.Width, bitmap.Height));
                }
                e.Graphics.DrawImage(bitmap, area);
                return false;
            });
        }

        private static void EnsurePrinterInstalled(string printerName)
        {
            if (!PrinterDiscoveryService.GetInstalledPrinterNames().Contains(printerName))
                throw new InvalidOperationException($"Printer '{printerName}' is not installed");
        }

        // drawPage draws one page and answers whether another follows.
        private static void Print(string printerName, int copies, Func<PrintPageEventArgs, bool> drawPage)
        {
            using var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            doc.PrinterSettings.Copies = (short)copies;
            // No progress dialog: this runs headless in a child process.
            doc.PrintController = new StandardPrintController();
            doc.PrintPage += (s, e) => e.HasMorePages = drawPage(e);
            doc.Print();
        }

        // Scales the image to fit the area, keeping its aspect ratio, and centres it.
        private static void DrawFitted(Graphics g, Image image, Rectangle area)
        {
            float scale = Math.Min((float)area.Width / image.Width, (float)area.Height / image.Height);
            float w = image.Width * scale, h = image.Height * scale;
            g.DrawImage(image, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }
    }
}

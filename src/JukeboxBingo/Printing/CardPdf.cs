/*
 * Converts a WPF fixed document into a PDF in which each page is a single 300 dpi RGB image. The
 * page count is known up front, so the catalog and page tree are written before any page is
 * rendered. After that, pages are rasterized, zlib-compressed and appended one at a time. Every
 * object's byte offset is collected as it is written, and the cross-reference table is built from
 * those offsets at the end. The async path runs the file writing on the thread pool, but each page
 * render goes back to the document's dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace JukeboxBingo.Wpf
{
    /// <summary>
    /// Renders card documents into compressed PDFs, rasterizing each page at 300 dpi.
    /// </summary>
    public static class CardPdf
    {
        public static void Save(FixedDocument document, string destination)
        {
            Save(document.Pages.Count, index => Render(document.Pages[index].Child), destination, null);
        }

        public static Task SaveAsync(FixedDocument document, string destination, IProgress<int> progress)
        {
            // The dispatcher and page count are captured here on the calling thread, because the
            // thread-pool task must not read the document directly.
            var dispatcher = document.Dispatcher;
            var pages = document.Pages.Count;
            return Task.Run(() => Save(
                pages,
                index => dispatcher.Invoke(() => Render(document.Pages[index].Child), DispatcherPriority.Background),
                destination,
                progress));
        }

        private static RasterPage Render(FixedPage page)
        {
            // Layout has to be complete before rendering, or the bitmap may come out blank or
            // misplaced.
            page.Measure(new Size(page.Width, page.Height));
            page.Arrange(new Rect(0, 0, page.Width, page.Height));
            page.UpdateLayout();

            // WPF units are 1/96 inch, so a page 816 units wide (8.5 inches) becomes ceil(816 ×
            // 300/96) = 2550 pixels.
            const double scale = 300.0 / 96.0;
            var width = (int)Math.Ceiling(page.Width * scale);
            var height = (int)Math.Ceiling(page.Height * scale);
            var target = new RenderTargetBitmap(width, height, 300, 300, PixelFormats.Pbgra32);
            target.Render(page);

            var rgb = new FormatConvertedBitmap(target, PixelFormats.Rgb24, null, 0);
            // Rgb24 uses three bytes per pixel with no row padding, which matches the raw layout
            // that DeviceRGB with 8 bits per component expects.
            var stride = width * 3;
            var pixels = new byte[stride * height];
            rgb.CopyPixels(pixels, stride, 0);
            // Multiplying by 0.75 (72/96) converts WPF units to PDF points, so 816 units becomes
            // 612 points.
            return new RasterPage(width, height, page.Width * 0.75, page.Height * 0.75, pixels);
        }

        private static void Save(int count, Func<int, RasterPage> render, string destination, IProgress<int> progress)
        {
            // CreateNew throws if the destination file already exists.
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write);
            // The initial 0 reserves the slot for object 0, so that list index i always holds the
            // offset of object i. This only works because objects are written in ascending number
            // order.
            var offsets = new List<long> { 0 };
            Write("%PDF-1.4\n", output, offsets);
            WriteObject(1, "<< /Type /Catalog /Pages 2 0 R >>", output, offsets);
            WriteObject(2, $"<< /Type /Pages /Count {count} /Kids [" +
                string.Join(" ", Enumerable.Range(0, count).Select(i => $"{3 + i * 3} 0 R")) + "] >>", output, offsets);

            for (var i = 0; i < count; i++)
            {
                var raster = render(i);
                byte[] image;
                using (var buffer = new MemoryStream())
                {
                    using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, true))
                        zlib.Write(raster.Pixels);
                    image = buffer.ToArray();
                }

                // Each page uses three consecutive object numbers: page, content, image. For
                // example, i = 1 gives objects 6, 7 and 8.
                var page = 3 + i * 3;
                var width = Number(raster.PointsWide);
                var height = Number(raster.PointsHigh);
                WriteObject(page, $"<< /Type /Page /Parent 2 0 R " +
                    $"/MediaBox [0 0 {width} {height}] " +
                    $"/Resources << /XObject << /CardPage {page + 2} 0 R >> >> " +
                    $"/Contents {page + 1} 0 R >>", output, offsets);
                // The cm operator scales the unit-square image up to the full page size in points.
                var content = $"q\n{width} 0 0 {height} 0 0 cm\n/CardPage Do\nQ\n";
                WriteObject(page + 1, $"<< /Length {Encoding.ASCII.GetByteCount(content)} >>\n" +
                    $"stream\n{content}endstream", output, offsets);
                // The offset is recorded by hand here because the image object is written in
                // pieces so that its binary data can be included.
                offsets.Add(output.Position);
                Write($"{page + 2} 0 obj\n<< /Type /XObject /Subtype /Image " +
                    $"/Width {raster.Width} /Height {raster.Height} /ColorSpace /DeviceRGB " +
                    $"/BitsPerComponent 8 /Filter /FlateDecode /Length {image.Length} >>\nstream\n",
                    output, offsets);
                output.Write(image);
                Write("\nendstream\nendobj\n", output, offsets);
                progress?.Report(i + 1);
            }

            var xref = output.Position;
            // Every xref entry must be exactly 20 bytes. The object-0 entry is the free-list head,
            // which is why the placeholder offset is skipped below.
            Write($"xref\n0 {offsets.Count}\n0000000000 65535 f \n", output, offsets);
            foreach (var offset in offsets.Skip(1))
                Write($"{offset:0000000000} 00000 n \n", output, offsets);
            Write($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n", output, offsets);
        }

        private static void Write(string value, FileStream output, List<long> offsets)
            => output.Write(Encoding.ASCII.GetBytes(value));

        private static void WriteObject(int number, string value, FileStream output, List<long> offsets)
        {
            offsets.Add(output.Position);
            Write($"{number} 0 obj\n{value}\nendobj\n", output, offsets);
        }

        /// <summary>
        /// The invariant culture guarantees a '.' decimal separator in PDF numbers, and at most
        /// three decimals are kept.
        /// </summary>
        private static string Number(double value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);

        private sealed record RasterPage(int Width, int Height, double PointsWide, double PointsHigh, byte[] Pixels);
    }
}

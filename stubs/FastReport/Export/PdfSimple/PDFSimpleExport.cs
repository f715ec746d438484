// Stand-in for the outside library FastReport, a report renderer that no package registry here
// serves: writes the prepared lines as a plain PDF, A4 pages of Helvetica text, as many pages as
// the lines need. Text is reduced to printable ASCII (accents dropped) so the standard font shows it.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace FastReport.Export.PdfSimple
{
    /// <summary>
    /// Writes the prepared lines as text, unlike FastReport's PDFSimpleExport, which draws each
    /// prepared report page, with its layout, as a picture in the PDF.
    /// </summary>
    public class PDFSimpleExport : ExportBase
    {
        private const int LinesPerPage = 66;
        private const int CharsPerLine = 100;

        internal override void Export(IList<string> lines, Stream stream)
        {
            var pages = new List<List<string>>();
            foreach (var line in lines)
            {
                var text = ToAscii(line);
                int start = 0;
                do
                {
                    if (pages.Count == 0 || pages[pages.Count - 1].Count == LinesPerPage)
                    {
                        pages.Add(new List<string>());
                    }
                    int length = System.Math.Min(CharsPerLine, text.Length - start);
                    pages[pages.Count - 1].Add(text.Substring(start, length));
                    start += length;
                }
                while (start < text.Length);
            }
            if (pages.Count == 0)
            {
                pages.Add(new List<string>());
            }

            // Objects: 1 catalog, 2 page tree, 3 font, then a page and its content per page.
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                null,
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"
            };
            var kids = new StringBuilder();
            foreach (var page in pages)
            {
                int pageNumber = objects.Count + 1;
                kids.Append(pageNumber).Append(" 0 R ");
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {pageNumber + 1} 0 R >>");
                var content = new StringBuilder("BT /F1 9 Tf 12 TL 40 800 Td\n");
                foreach (var text in page)
                {
                    content.Append('(').Append(text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
                }
                content.Append("ET");
                objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            }
            objects[1] = $"<< /Type /Pages /Kids [{kids.ToString().TrimEnd()}] /Count {pages.Count} >>";

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");

            var bytes = Encoding.ASCII.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Printable ASCII: accented letters lose their accents, other characters become '?'.
        /// </summary>
        private static string ToAscii(string line)
        {
            var result = new StringBuilder();
            foreach (var c in (line ?? string.Empty).Replace('\u0111', 'd').Replace('\u0110', 'D').Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                if (c == '\t')
                {
                    result.Append(' ');
                }
                else
                {
                    result.Append(c >= ' ' && c <= '~' ? c : '?');
                }
            }
            return result.ToString();
        }
    }
}

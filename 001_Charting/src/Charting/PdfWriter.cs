using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using App.Resources;

namespace Charting;

/// <summary>
/// Minimal raw PDF writer: A4 pages, each drawn as path/text ops in a content
/// stream. No file dependencies; renders in any PDF viewer.
/// </summary>
public sealed class PdfWriter
{
    /// <summary>
    /// A4 size in PDF points (1/72 inch).
    /// </summary>
    public const double PageWidth = 595.28, PageHeight = 841.89;

    readonly List<StringBuilder> ops = new();
    StringBuilder content = new();

    public int PageCount => ops.Count;

    /// <summary>
    /// Drawing calls append to the current page's builder. Anything drawn before the first
    /// BeginPage goes to a builder that belongs to no page.
    /// </summary>
    public void BeginPage() { content = new StringBuilder(); ops.Add(content); }

    static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    static string F(double v) => v.ToString(StringTable.cL(), CI);

    /// <summary>Top-down coords -> PDF coords (PDF y is bottom-up).</summary>
    public void DrawText(double x, double y, string text, double size, string font = "C", (double, double, double)? rgb = null)
    {
        var (r, g, b) = rgb ?? (0.1, 0.1, 0.1);
        content.Append(StringTable.QC()).Append(F(r)).Append(StringTable.Ct()).Append(F(g)).Append(StringTable.Ct()).Append(F(b))
            .Append(StringTable.Qc()).Append(font).Append(StringTable.Ct()).Append(F(size)).Append(StringTable.QD()).Append(F(x)).Append(StringTable.Ct())
            .Append(F(PageHeight - y - size)).Append(StringTable.Qd()).Append(Esc(text)).Append(StringTable.QE());
    }

    /// <summary>Text ending roughly at x (right-aligned).</summary>
    public void DrawRightAlignedText(double cx, double y, string text, double size, string font = "C",
                           (double, double, double)? rgb = null) =>
        DrawText(cx - text.Length * 0.6 * size, y, text, size, font, rgb);

    public void FillRectangle(double x, double y, double w, double h, (double, double, double) fill)
    {
        content.Append(F(fill.Item1)).Append(StringTable.Ct()).Append(F(fill.Item2)).Append(StringTable.Ct()).Append(F(fill.Item3))
            .Append(StringTable.Qe()).Append(F(x)).Append(StringTable.Ct()).Append(F(PageHeight - y - h)).Append(StringTable.Ct()).Append(F(w)).Append(StringTable.Ct())
            .Append(F(h)).Append(StringTable.QF());
    }

    /// <summary>Straight line in the given gray level and width.</summary>
    public void DrawLine(double x1, double y1, double x2, double y2, double width = 0.5, double gray = 0.6)
    {
        content.Append(F(gray)).Append(StringTable.Qf()).Append(F(width)).Append(StringTable.QG()).Append(F(x1)).Append(StringTable.Ct())
            .Append(F(PageHeight - y1)).Append(StringTable.Qg()).Append(F(x2)).Append(StringTable.Ct()).Append(F(PageHeight - y2)).Append(StringTable.QH());
    }

    static string Esc(string s)
    {
        var sb = new StringBuilder();
        foreach (var c in s)
        {
            var mapped = c switch
            {
                '→' => '>', '−' => '-', '–' => '-', '—' => '-',
                '·' => '|', '×' => 'x', '…' => '.', _ => c
            };
            // Parentheses and backslash delimit PDF literal strings and must be escaped. Anything
            // outside printable ASCII becomes '?', after a few typographic characters are mapped
            // to ASCII.
            if (mapped is '(' or ')' or '\\') sb.Append('\\').Append(mapped);
            else if (mapped < 0x20 || mapped > 0x7E) sb.Append('?');
            else sb.Append(mapped);
        }
        return sb.ToString();
    }

    public void SaveToFile(string path)
    {
        var objs = new List<string>();
        const int firstObjectNumber = 3;
        // Objects are numbered from 1 in list order: two fixed objects, four literal objects
        // (3..6), then a page/content pair per page. Page i is object 7+2i.
        var font = string.Join(StringTable.Ct(), Enumerable.Range(0, ops.Count).Select(i => $"{firstObjectNumber + 4 + i * 2}{StringTable.adC()}"));
        objs.Add(StringTable.Qh());
        objs.Add($"{StringTable.QI()}{font}{StringTable.Qi()}{ops.Count}{StringTable.QJ()}");
        objs.Add(ToPdfLiteral(StringTable.Qj()));
        objs.Add(ToPdfLiteral(StringTable.QK()));
        objs.Add(ToPdfLiteral(StringTable.Qk()));
        objs.Add(ToPdfLiteral(StringTable.QL()));
        for (int i = 0; i < ops.Count; i++)
        {
            // The content stream for page i is object 8+2i, directly after its page object.
            int objN = firstObjectNumber + 5 + i * 2;
            objs.Add($"{StringTable.Ql()}{F(PageWidth)}{StringTable.Ct()}{F(PageHeight)}{StringTable.QM()}{objN}{StringTable.Qm()}{StringTable.QN()}");
            var s = ops[i].ToString();
            // The stream length is counted in Latin1 bytes because the file is written in Latin1.
            // A char count would differ for non-ASCII text.
            objs.Add($"{StringTable.Qn()}{Encoding.Latin1.GetByteCount(s)}{StringTable.QO()}{s}{StringTable.Qo()}");
        }
        using var stream = File.Create(path);
        var offsets = new List<long>();
        void WriteAscii(string s) { var bytes = Encoding.Latin1.GetBytes(s); stream.Write(bytes, 0, bytes.Length); }
        WriteAscii(StringTable.QP());
        // Each object's byte offset is captured just before it is written. The xref table needs
        // these exact positions.
        for (int i = 0; i < objs.Count; i++) { offsets.Add(stream.Position); WriteAscii($"{i + 1}{StringTable.Qp()}{objs[i]}{StringTable.QQ()}"); }
        var xref = stream.Position;
        // The count is one more than the object count to include the mandatory entry for object 0.
        WriteAscii($"{StringTable.Qq()}{objs.Count + 1}{StringTable.QR()}");
        foreach (var o in offsets) WriteAscii($"{o.ToString(StringTable.Qr())}{StringTable.QS()}");
        // The trailer points at the byte position where the xref table starts.
        WriteAscii($"{StringTable.Qs()}{objs.Count + 1}{StringTable.QT()}{xref}{StringTable.Qt()}");
    }
    internal static string ToPdfLiteral(string text) => $"{StringTable.QU()}{text}{StringTable.Qu()}";
}

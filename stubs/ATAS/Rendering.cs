// Stand-in for the platform's drawing API (OFT.Rendering.Context, OFT.Rendering.Tools). It is not a renderer:
// RenderContext accepts the calls, measures text roughly and keeps the texts drawn in this frame.
using System.Drawing;
using OFT.Rendering.Tools;

namespace OFT.Rendering.Tools
{
    public sealed class RenderFont
    {
        public RenderFont(string family, float size, FontStyle style = FontStyle.Regular) => Size = size;
        public float Size { get; }
    }

    public sealed class RenderPen
    {
        public RenderPen(Color color, float width = 1f) { }
    }
}

namespace OFT.Rendering.Context
{
    public sealed class RenderContext
    {
        /// <summary>Texts drawn in this frame, in order.</summary>
        public List<string> Texts { get; } = new();

        public Size MeasureString(string text, RenderFont font) =>
            new((int)Math.Ceiling((text?.Length ?? 0) * font.Size * 0.6), (int)Math.Ceiling(font.Size * 1.4));

        public void DrawString(string text, RenderFont font, Color color, int x, int y) => Texts.Add(text);
        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) { }
        public void DrawRectangle(RenderPen pen, Rectangle rect) { }
        public void FillRectangle(Color color, Rectangle rect) { }
        public void DrawEllipse(RenderPen pen, Rectangle rect) { }
        public void FillEllipse(Color color, Rectangle rect) { }
    }
}

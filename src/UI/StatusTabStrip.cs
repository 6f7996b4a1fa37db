using BradaBex.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BradaBex.UI;

/// <summary>
/// The strip of servers above the content: "All servers" first, then one item per server with its
/// status dot. Items wrap onto more rows when the strip is narrow; the row height and the wrapped
/// height come from UiMetrics.
/// </summary>
public class StatusTabStrip : Control
{
    private static readonly Color Bg = Color.FromArgb(30,30,34);
    private static readonly Color Panel2 = Color.FromArgb(42,42,48);
    private static readonly Color Fg = Color.Gainsboro;
    private const int DotSize = 10, Pad = 10, Gap = 4;

    private List<(string id, string label, SrvDot dot)> items = new();
    private int lastHeight;

    /// <summary>An item was picked (by click or Select).</summary>
    public event Action<string>? Selected;
    /// <summary>The wrapped height changed (items or width).</summary>
    public event Action? HeightChanged;
    public string? SelectedId { get; private set; }

    public StatusTabStrip()
    {
        DoubleBuffered = true; BackColor = Bg; ForeColor = Fg; Font = new Font("Segoe UI", 9.0f);
    }

    /// <summary>Replaces the items; keeps the selection and raises no Selected.</summary>
    public void SetItems(List<(string id, string label, SrvDot dot)> list)
    {
        items = list.ToList();
        Invalidate();
        CheckHeight();
    }

    public void Select(string id)
    {
        SelectedId = id;
        Invalidate();
        Selected?.Invoke(id);
    }

    private int ItemWidth(string label) => TextRenderer.MeasureText(label, Font).Width + DotSize + 3 * Pad;
    private int RowHeight => UiMetrics.StripRowHeight(FontHeight);

    /// <summary>The strip's height when laid out at width w.</summary>
    public int HeightForWidth(int w) => UiMetrics.StripHeightFor(FontHeight, items.Select(i => ItemWidth(i.label) + Gap).ToList(), w);

    public override Size GetPreferredSize(Size proposedSize) => new(Width, HeightForWidth(Width));

    /// <summary>Item rectangles in order, wrapped the way UiMetrics.StripRows counts them.</summary>
    private IEnumerable<(int index, Rectangle r)> Layout()
    {
        int x = 0, y = 4, w = Math.Max(40, Width), rh = RowHeight;
        for (int i = 0; i < items.Count; i++)
        {
            int iw = ItemWidth(items[i].label) + Gap;
            if (x > 0 && x + iw > w) { x = 0; y += rh; }
            yield return (i, new Rectangle(x + Gap / 2, y + 3, iw - Gap, rh - 6));
            x += iw;
        }
    }

    private void CheckHeight()
    {
        var h = HeightForWidth(Width);
        if (h == lastHeight) return;
        lastHeight = h;
        HeightChanged?.Invoke();
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); CheckHeight(); }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        foreach (var (i, r) in Layout())
            if (r.Contains(e.Location)) { Select(items[i].id); return; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (var (i, r) in Layout())
        {
            var (id, label, dot) = items[i];
            bool sel = string.Equals(id, SelectedId, StringComparison.OrdinalIgnoreCase);
            using (var b = new SolidBrush(sel ? Color.FromArgb(70,70,80) : Panel2)) g.FillRectangle(b, r);
            if (sel) using (var pen = new Pen(Color.SteelBlue, 2)) g.DrawRectangle(pen, r);
            var dc = dot switch { SrvDot.Green => Color.LimeGreen, SrvDot.Red => Color.IndianRed, SrvDot.Orange => Color.Orange, _ => Color.Gray };
            using (var b = new SolidBrush(dc)) g.FillEllipse(b, r.X + Pad, r.Y + (r.Height - DotSize) / 2, DotSize, DotSize);
            var tr = new Rectangle(r.X + Pad + DotSize + Pad / 2, r.Y, r.Width - DotSize - Pad * 2, r.Height);
            TextRenderer.DrawText(g, label, Font, tr, Fg, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
        }
    }
}

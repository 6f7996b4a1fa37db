namespace BradaBex.Core;

/// Pure layout math for the (wrapping) action strip and the player table - kept in Core so
/// it is unit-testable and shared by the UI.
public static class UiMetrics
{
    /// Row height of a wrapping button strip keyed on the UI font's line height: room for a
    /// multi-line ~90px button and the default 3px vertical FlowLayoutPanel margin *above
    /// and below* - without it the second row's top border is clipped. Floor 34.
    public static int StripRowHeight(int fontHeight)
    {
        int fh = fontHeight > 0 ? fontHeight : 15; // FontHeight of an unresolved font handle
        // Adds 19px to the line height for the button's text, border and the 3px margins above and
        // below; a 15px font gives 34, which is also the floor.
        return Math.Max(34, fh + 19);
    }
    /// Strip floor ≈ one row + fixed padding; callers that know the full button set size the
    /// strip to `StripHeightFor(...)` instead, which accounts for wrapping at their own width.
    public static int StripMinHeight(int fontHeight) => StripRowHeight(fontHeight) + 8;

    /// Rows a wrapping strip needs at `availWidth`: buttons fill a row in order and wrap to
    /// the next when one doesn't fit (the way a FlowLayoutPanel wraps its children).
    /// `widths` = each button's preferred width in lay-out order (hidden buttons are
    /// pre-filtered by the caller).
    public static int StripRows(System.Collections.Generic.IList<int> widths, int availWidth)
    {
        if (widths == null || widths.Count == 0) return 1;
        int w = Math.Max(40, availWidth);
        int rows = 1, left = 0;
        foreach (int bw in widths)
        {
            // Zero or negative widths count as 1px so that every button still takes up space in
            // its row.
            int bwc = Math.Max(1, bw);
            // A button wraps only when the row already holds something, so a button wider than the
            // whole strip still takes one row by itself instead of adding an empty row.
            if (left > 0 && left + bwc > w) { rows++; left = 0; }
            left += bwc;
        }
        return rows;
    }

    /// Exact-fit strip height: the rows the given widths wrap to at `availWidth`, at the
    /// per-row height - no slack to clip or waste.
    public static int StripHeightFor(int fontHeight, System.Collections.Generic.IList<int> widths, int availWidth)
        => StripRows(widths, availWidth) * StripRowHeight(fontHeight) + 8;

    /// Initial strip height for `buttonCount` buttons at `availWidth`, with a ~90px
    /// assumed button width: rows that wrap stay inside instead of being clipped.
    public static int StripPreferredHeight(int fontHeight, int buttonCount, int availWidth)
    {
        int row = StripRowHeight(fontHeight);
        const int pad = 8; // panel top margin 4 + bottom margin 4
        if (buttonCount <= 0) return row + pad;
        const int assumedBtnW = 90;
        // Example: a width of 400 fits 4 buttons per row, so 9 buttons need 3 rows; widths under
        // 90 still allow one button per row.
        int perRow = Math.Max(1, Math.Max(40, availWidth) / assumedBtnW);
        int rows = Math.Max(1, (buttonCount + perRow - 1) / perRow);
        return rows * row + pad;
    }
}

/*
 * Stacks the main window into four full-width bands, menu, status strip, content and log, from top
 * to bottom. Compute builds a ShellLayout from the client size and band heights, Valid checks that
 * the bands do not overlap, and StripFitsText checks that the strip can hold its button row.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace BradaBex.Core;

/// <summary>Main window stack: menu / strip / content / log band, never overlapping.</summary>
public static class LayoutGuard
{
    public sealed class ShellLayout
    {
        public Rectangle Menu { get; }
        public Rectangle Strip { get; }
        public Rectangle Content { get; }
        public Rectangle Log { get; }

        public ShellLayout(Rectangle menu, Rectangle strip, Rectangle content, Rectangle log)
        {
            Menu = menu;
            Strip = strip;
            Content = content;
            Log = log;
        }
    }

    public static ShellLayout Compute(int clientW, int clientH, int menuH, int stripH, int logH)
    {
        // The menu and strip are at least 1 pixel high, while the log may be 0 so it can be
        // hidden.
        menuH = Math.Max(1, menuH);
        stripH = Math.Max(1, stripH);
        logH = Math.Max(0, logH);
        var width = Math.Max(1, clientW);
        // The height grows past the client when needed so content keeps at least one pixel, e.g.
        // client 100 with bands 30, 40 and 50 gives height 121, and content starts at 70 with
        // height 1.
        var height = Math.Max(menuH + stripH + logH + 1, clientH);
        var menu = new Rectangle(0, 0, width, menuH);
        var strip = new Rectangle(0, menu.Bottom, width, stripH);
        var log = new Rectangle(0, height - logH, width, logH);
        var content = new Rectangle(0, strip.Bottom, width, Math.Max(1, log.Top - strip.Bottom));
        return new ShellLayout(menu, strip, content, log);
    }

    public static bool Valid(ShellLayout L)
    {
        if (L.Strip.Height < 1 || L.Menu.Height < 1) return false;
        if (L.Menu.IntersectsWith(L.Strip)) return false;
        if (L.Strip.IntersectsWith(L.Content)) return false;
        // A zero-height log is ignored in the overlap tests.
        if (L.Content.IntersectsWith(L.Log) && L.Log.Height > 0) return false;
        if (L.Menu.IntersectsWith(L.Content) || L.Menu.IntersectsWith(L.Log)) return false;
        if (L.Strip.IntersectsWith(L.Log) && L.Log.Height > 0) return false;
        if (L.Strip.Top < L.Menu.Bottom) return false;
        return true;
    }

    /// <summary>Status strip must be tall enough for the button row (not clipped by the log band).</summary>
    public static bool StripFitsText(int fontHeight, int stripHeight) =>
        stripHeight >= fontHeight + 16 && stripHeight >= UiMetrics.StripRowHeight(fontHeight);
}

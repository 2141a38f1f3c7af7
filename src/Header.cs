/*
 * Owner-drawn controls for the status window: a header strip, a bordered card, and a scrollable
 * list of the people in a voice channel. Each one converts logical 96-DPI pixels to screen pixels
 * through Theme.Dpi, and draws text with TextRenderer and rounded shapes with Theme.RoundedRect.
 * Header and MemberList keep display state that callers replace through SetPill and SetMembers.
 * Both of those methods call Invalidate, so the next paint shows the new state. Fonts and the icon
 * are created once as fields and released in Dispose(bool).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace VoiceLeveler.UI
{
    /// <summary>App icon on the left, wordmark and version, and a pill for the current state on the right.</summary>
    internal sealed class Header : Control
    {
        /// <summary>
        /// Created once per control and reused on every paint, then released in Dispose.
        /// </summary>
        private readonly Icon icon = Theme.LoadIcon("app");
        private readonly Font titleFont = Theme.Strong(13);
        private readonly Font versionFont = Theme.Body(8.5f);
        private readonly Font pillFont = Theme.Strong(8f);

        /// <summary>
        /// An empty pill text means no pill is drawn; OnPaint returns before measuring it.
        /// </summary>
        private string pillText = "";
        private Color pillFore = Theme.Idle;
        private Color pillBack = Theme.IdleSoft;

        public Header()
        {
            // Double buffering avoids flicker, and ResizeRedraw repaints everything on each
            // resize, which matters because the pill's x position depends on Width.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Theme.Paper;
            Height = 60;
            // Fill docking lets the parent layout cell set the final size, so the 60 only applies
            // until the control is docked.
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
        }

        /// <summary>
        /// Replaces text and both colours together, then invalidates; passing an empty string hides
        /// the pill on the next paint.
        /// </summary>
        public void SetPill(string text, Color fore, Color back)
        {
            pillText = text;
            pillFore = fore;
            pillBack = back;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The icon is 40 logical pixels and vertically centred: at 96 DPI with a height of 60,
            // top is (60 - 40) / 2 = 10.
            int iconSize = Scaled(40);
            int top = (Height - iconSize) / 2;
            // Makes a resized copy at the scaled size for each paint and disposes it right after,
            // leaving the icon field unchanged.
            using (Icon scaled = new Icon(icon, new Size(iconSize, iconSize)))
                g.DrawIcon(scaled, new Rectangle(0, top, iconSize, iconSize));

            // The title starts 12 scaled pixels right of the icon, and the version line sits 22
            // scaled pixels below the icon's top.
            int textLeft = iconSize + Scaled(12);
            TextRenderer.DrawText(g, "Voice Leveler", titleFont, new Point(textLeft, top - Scaled(2)), Theme.Ink);
            TextRenderer.DrawText(g, "version " + Application.ProductVersion, versionFont,
                new Point(textLeft + Scaled(1), top + Scaled(22)), Theme.Muted);

            if (pillText.Length == 0) return;

            // The pill is the measured text width plus 20 scaled pixels, and its right edge is
            // flush with Width. At 96 DPI, a 440-wide header and 60-pixel text give x = 360, width
            // 80 and y = (60 - 22) / 2 = 19.
            Size pillSize = TextRenderer.MeasureText(pillText, pillFont);
            Rectangle pill = new Rectangle(Width - pillSize.Width - Scaled(20), (Height - Scaled(22)) / 2,
                pillSize.Width + Scaled(20), Scaled(22));
            // A corner radius of half the height gives the pill fully rounded ends.
            using (GraphicsPath path = Theme.RoundedRect(pill, pill.Height / 2f))
            using (SolidBrush fill = new SolidBrush(pillBack))
                g.FillPath(fill, path);
            // Centring the text in the whole pill leaves about 10 scaled pixels on each side.
            TextRenderer.DrawText(g, pillText, pillFont, pill, pillFore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private int Scaled(int logical)
        {
            // Theme.Dpi is the screen's DPI (Mono has no DeviceDpi). At 144 DPI, 22 becomes 33.
            return (int)Math.Round(logical * Theme.Dpi / 96.0);
        }

        /// <summary>
        /// Fonts and icon are released only on the managed path, when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                icon.Dispose();
                titleFont.Dispose();
                versionFont.Dispose();
                pillFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>A bordered white panel that holds one piece of content.</summary>
    internal sealed class Card : Panel
    {
        /// <summary>
        /// The content fills the card inside a 1-pixel padding, so the border drawn in OnPaint
        /// stays visible around it.
        /// </summary>
        public Card(Control content)
        {
            BackColor = Theme.Surface;
            Padding = new Padding(1);
            Dock = DockStyle.Fill;
            Margin = new Padding(0, 6, 0, 0);
            content.Dock = DockStyle.Fill;
            Controls.Add(content);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 are used because a 1-pixel DrawRectangle covers one pixel
            // beyond its width and height, which would push the right and bottom edges outside the
            // control.
            using (Pen pen = new Pen(Theme.Rule))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>
    /// Draws the people in your voice channel, one row at a time. Owner-drawn for the same reason as the
    /// buttons: TextRenderer gives antialiased, properly-sized text where DrawString comes out at the wrong size.
    /// </summary>
    internal sealed class MemberList : Panel
    {
        /// <summary>
        /// Row height is in logical pixels and is scaled wherever it is used.
        /// </summary>
        private const int RowHeight = 46;
        /// <summary>
        /// The percent at which the meter is full. Because of it, Discord's default of 100% sits at
        /// the middle of the bar, where DrawMeter draws its mark.
        /// </summary>
        private const float MaxSliderPercent = 200f;

        private readonly Font nameFont = Theme.Strong(9.5f);
        private readonly Font detailFont = Theme.Body(8.5f);
        private readonly Font chipFont = Theme.Strong(7.5f);

        /// <summary>
        /// Starts as an empty array, so OnPaint can read Count before SetMembers is ever called.
        /// </summary>
        private IReadOnlyList<Discord.MemberStatus> members = new Discord.MemberStatus[0];
        private string emptyText = "";

        public MemberList()
        {
            DoubleBuffered = true;
            AutoScroll = true;
            BackColor = Theme.Surface;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// ToList sorts into a new list, so the caller's list is not reordered, and later changes
        /// to it only appear after the next call.
        /// </summary>
        public void SetMembers(IReadOnlyList<Discord.MemberStatus> people, string whenEmpty)
        {
            // People heard enough to level come first, then anyone heard at all, then those who haven't spoken.
            members = people.OrderByDescending(m => m.HeardEnough)
                            .ThenByDescending(m => m.SpeechDb.HasValue)
                            .ThenBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
            emptyText = whenEmpty;
            // The scroll range is row count times the scaled row height; at 144 DPI, 10 members
            // give 10 × 69 = 690 pixels.
            AutoScrollMinSize = new Size(0, members.Count * Scaled(RowHeight));
            Invalidate();
        }

        /// <summary>
        /// Scrolling changes AutoScrollPosition, which every row's y position depends on, so the
        /// whole client area is repainted.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // The control paints all of itself, so the background is cleared first.
            g.Clear(BackColor);

            if (members.Count == 0)
            {
                // Word wrapping lets the longer empty-state messages break across lines in a
                // narrow window.
                TextRenderer.DrawText(g, emptyText, detailFont, ClientRectangle, Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }

            int row = Scaled(RowHeight);
            for (int i = 0; i < members.Count; i++)
            {
                // AutoScrollPosition.Y is zero or negative. With 46-pixel rows scrolled down 100
                // pixels, row 2 starts at -100 + 92 = -8 and is partly visible.
                int y = AutoScrollPosition.Y + i * row;
                // Rows wholly above or below the visible area are skipped.
                if (y + row < 0 || y > ClientSize.Height) continue;
                // Every row except the last gets a separator line below it.
                DrawRow(g, members[i], new Rectangle(0, y, ClientSize.Width, row), i < members.Count - 1);
            }
        }

        /// <summary>
        /// Lays out the row from right to left: chip, then meter, then the name area in whatever
        /// width is left. At 96 DPI on a 440-wide row, the chip starts at 360, the meter spans 236
        /// to 348, and the name is 208 wide.
        /// </summary>
        private void DrawRow(Graphics g, Discord.MemberStatus member, Rectangle row, bool ruleBelow)
        {
            int pad = Scaled(14);
            int meterWidth = Scaled(112);
            int chipWidth = Scaled(66);

            // Chip, at the right edge.
            Rectangle chip = new Rectangle(row.Right - pad - chipWidth, row.Y + (row.Height - Scaled(20)) / 2, chipWidth, Scaled(20));

            int rightEdge = chip.Left - Scaled(12);
            Rectangle meter = new Rectangle(rightEdge - meterWidth, row.Y, meterWidth, row.Height);

            // Name and, under it, what Discord measured them at.
            Rectangle nameRow = new Rectangle(row.X + pad, row.Y + Scaled(7), meter.Left - Scaled(14) - row.X - pad, Scaled(18));
            // NoPrefix shows an ampersand in a name as written instead of turning it into a
            // mnemonic underline; EndEllipsis cuts long names short.
            TextRenderer.DrawText(g, member.Name, nameFont, nameRow, Theme.Ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

            // The decibel value is rounded to a whole number for display.
            string measured = member.SpeechDb.HasValue
                ? string.Format("speaks at {0:0} dB", member.SpeechDb.Value)
                : "hasn't spoken yet";
            Rectangle detailRow = new Rectangle(nameRow.X, nameRow.Bottom + Scaled(1), nameRow.Width, Scaled(16));
            TextRenderer.DrawText(g, measured, detailFont, detailRow, Theme.Muted, TextFormatFlags.EndEllipsis);

            DrawMeter(g, member.SliderPercent, meter);
            DrawChip(g, member, chip);

            if (ruleBelow)
                using (Pen pen = new Pen(Theme.Rule))
                    g.DrawLine(pen, row.X + pad, row.Bottom - 1, row.Right - pad, row.Bottom - 1);
        }

        private void DrawMeter(Graphics g, double percent, Rectangle area)
        {
            // "147%" above the bar, right-aligned, and the bar itself with a centre mark at Discord's default (100%).
            Rectangle label = new Rectangle(area.X, area.Y + Scaled(6), area.Width, Scaled(16));
            // The label shows the value as is, even where the bar below it is capped.
            TextRenderer.DrawText(g, string.Format("{0:0}%", percent), detailFont, label, Theme.Ink, TextFormatFlags.Right);

            RectangleF track = new RectangleF(area.X, area.Y + Scaled(27), area.Width, Scaled(5));
            using (GraphicsPath trackPath = Theme.RoundedRect(track, track.Height / 2))
            using (SolidBrush trackBrush = new SolidBrush(Theme.Track))
                g.FillPath(trackBrush, trackPath);

            // The fill width is percent / 200, capped at 1, times the track width, but never
            // narrower than the track height, so the rounded fill keeps its shape. On a 112-wide
            // track, 147% gives 82.3; 0% or less gives the track height; 200% or more fills the
            // track.
            float fillWidth = (float)Math.Max(track.Height, Math.Min(1, percent / MaxSliderPercent) * track.Width);
            RectangleF fill = new RectangleF(track.X, track.Y, fillWidth, track.Height);
            using (GraphicsPath fillPath = Theme.RoundedRect(fill, track.Height / 2))
            using (SolidBrush fillBrush = new SolidBrush(Theme.Accent))
                g.FillPath(fillBrush, fillPath);

            // The mark at the track's centre corresponds to 100%.
            float centre = track.X + track.Width / 2;
            using (Pen mark = new Pen(Theme.Muted, Scaled(1)))
                g.DrawLine(mark, centre, track.Y - Scaled(3), centre, track.Bottom + Scaled(3));
        }

        private void DrawChip(Graphics g, Discord.MemberStatus member, Rectangle box)
        {
            string text;
            Color fore, back;
            // The first matching case wins, so a hand-set member shows "set by you" even if also
            // heard enough.
            if (member.SetByHand)        { fore = Theme.Attention; back = Theme.AttentionSoft; text = "set by you"; }
            else if (member.HeardEnough) { fore = Theme.Accent;    back = Theme.AccentSoft;    text = "levelled"; }
            else if (member.SpeechDb.HasValue) { fore = Theme.Idle; back = Theme.IdleSoft;     text = "listening"; }
            else                         { fore = Theme.Idle;      back = Theme.IdleSoft;      text = "quiet"; }

            using (GraphicsPath path = Theme.RoundedRect(box, box.Height / 2f))
            using (SolidBrush fill = new SolidBrush(back))
                g.FillPath(fill, path);
            TextRenderer.DrawText(g, text, chipFont, box, fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Uses the same DPI conversion as Header.Scaled.
        /// </summary>
        private int Scaled(int logical)
        {
            return (int)Math.Round(logical * Theme.Dpi / 96.0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                nameFont.Dispose();
                detailFont.Dispose();
                chipFont.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

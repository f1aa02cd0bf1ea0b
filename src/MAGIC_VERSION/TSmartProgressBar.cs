/*
 * Draws a custom progress bar. Each property setter stores its value and calls Invalidate, so the
 * whole picture is redrawn in OnPaint. OnPaint clamps Value to 0–100 and fills that share of the
 * width with blocks. It then draws the optional border and the centered percent text over the
 * blocks.
 */
namespace MAGIC_VERSION
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public enum TProgressBarBorderStyle
    {
        None,
        Single
    }

    /// <summary>
    /// Block progress bar: Value percent of the width is filled with blocks. Values past 100 draw
    /// a full bar.
    /// </summary>
    public class TSmartProgressBar : Control
    {
        private int value;
        private int blockWidth = 3;
        private int blockSpace;
        private TProgressBarBorderStyle borderStyle = TProgressBarBorderStyle.Single;
        private Color fillColor = Color.Green;
        private bool percent;

        public TSmartProgressBar()
        {
            // UserPaint and AllPaintingInWmPaint leave all drawing to OnPaint, and double
            // buffering stops flicker on frequent Value updates. ResizeRedraw repaints everything
            // on resize, which matters because the filled width depends on Width.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        public int Value
        {
            get { return this.value; }
            set { this.value = value; this.Invalidate(); }
        }

        public int ProgressBarBlockWidth
        {
            get { return this.blockWidth; }
            set { this.blockWidth = value; this.Invalidate(); }
        }

        public int ProgressBarBlockSpace
        {
            get { return this.blockSpace; }
            set { this.blockSpace = value; this.Invalidate(); }
        }

        public TProgressBarBorderStyle ProgressBarBoderStyle
        {
            get { return this.borderStyle; }
            set { this.borderStyle = value; this.Invalidate(); }
        }

        public Color ProgressBarFillColor
        {
            get { return this.fillColor; }
            set { this.fillColor = value; this.Invalidate(); }
        }

        public bool ProgressBarPercent
        {
            get { return this.percent; }
            set { this.percent = value; this.Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int shown = Math.Max(0, Math.Min(100, this.value));
            // Multiplying before dividing keeps precision, and the result is truncated. For
            // example, Width 150 at Value 33 gives 4950 / 100 = 49 filled pixels.
            int filled = this.Width * shown / 100;
            // The step is at least 1, so the loop always advances even when the block width and
            // space add up to zero or less.
            int step = Math.Max(1, this.blockWidth + this.blockSpace);
            using (SolidBrush brush = new SolidBrush(this.fillColor))
            {
                for (int x = 0; x < filled; x += step)
                {
                    // The last block is cut at the fill edge. With block width 3, space 0 and 49
                    // filled pixels, the block at x=48 is 1 pixel wide.
                    e.Graphics.FillRectangle(brush, x, 0, Math.Min(this.blockWidth, filled - x), this.Height);
                }
            }
            if (this.borderStyle == TProgressBarBorderStyle.Single)
            {
                using (Pen pen = new Pen(this.ForeColor))
                {
                    // Subtracting 1 keeps the right and bottom edges inside the control, because
                    // DrawRectangle covers both end pixels.
                    e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
                }
            }
            if (this.percent)
            {
                TextRenderer.DrawText(e.Graphics, shown + "%", this.Font, this.ClientRectangle, this.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

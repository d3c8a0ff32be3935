using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FrameTranslatePc
{
    /// <summary>
    /// The floating white circle. A left click asks for a selection, a left drag moves the circle
    /// and saves its place on release, and a right click opens the settings and exit menu.
    /// </summary>
    internal sealed class FloatingButtonForm : Form
    {
        public event EventHandler SelectionRequested;
        public event EventHandler SettingsRequested;
        public event EventHandler ExitRequested;
        public event EventHandler LocationSaved;

        private bool pressed;
        private bool dragging;
        private Point pressCursor;
        private Point pressLocation;
        private bool active;
        private bool busy;

        public FloatingButtonForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(56, 56);
            BackColor = Color.White;
            Cursor = Cursors.Hand;

            using (GraphicsPath circle = new GraphicsPath())
            {
                circle.AddEllipse(0, 0, Width, Height);
                Region = new Region(circle);
            }

            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("設定", null, delegate
            {
                Raise(SettingsRequested);
            });
            menu.Items.Add("終了", null, delegate
            {
                Raise(ExitRequested);
            });
            ContextMenuStrip = menu;
        }

        public bool IsPointOnScreen(Point point)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.Bounds.Contains(point))
                {
                    return true;
                }
            }
            return false;
        }

        public void PositionAt(Point point)
        {
            Location = point;
        }

        /// <summary>
        /// Puts the circle at the lower right of the working area of the form's screen.
        /// </summary>
        public void PositionNear(Form form)
        {
            Rectangle area = Screen.FromControl(form).WorkingArea;
            Location = new Point(area.Right - Width - 24, area.Bottom - Height - 24);
        }

        public void SetActive(bool value)
        {
            active = value;
            UpdateLook();
        }

        public void SetBusy(bool value)
        {
            busy = value;
            UpdateLook();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            pressed = true;
            dragging = false;
            pressCursor = PointToScreen(e.Location);
            pressLocation = Location;
        }

        /// <summary>
        /// Moves within the system drag size still count as a click, so a shaky press is not a
        /// drag.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!pressed)
            {
                return;
            }
            Point cursor = Cursor.Position;
            int dx = cursor.X - pressCursor.X;
            int dy = cursor.Y - pressCursor.Y;
            if (!dragging && (Math.Abs(dx) > SystemInformation.DragSize.Width || Math.Abs(dy) > SystemInformation.DragSize.Height))
            {
                dragging = true;
            }
            if (dragging)
            {
                Location = new Point(pressLocation.X + dx, pressLocation.Y + dy);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!pressed || e.Button != MouseButtons.Left)
            {
                return;
            }
            pressed = false;
            Raise(dragging ? LocationSaved : SelectionRequested);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(Color.FromArgb(16, 32, 51), 2.0f))
            {
                e.Graphics.DrawEllipse(pen, 1, 1, Width - 3, Height - 3);
            }
        }

        /// <summary>
        /// Busy shows amber and an active selection teal, the overlay's colours; with neither the
        /// circle is plain white.
        /// </summary>
        private void UpdateLook()
        {
            BackColor = busy ? Color.FromArgb(255, 184, 77) : active ? Color.FromArgb(78, 225, 211) : Color.White;
            Invalidate();
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}

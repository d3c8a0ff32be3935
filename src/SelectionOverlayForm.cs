/*
 * Shows a full-screen, semi-transparent overlay on which the user drags out a rectangle or draws a
 * freehand lasso, then reports the shape through one of two events. Mouse down, move and up share
 * the drawing flag, start and last points, point count and one GraphicsPath. Points within 24
 * pixels of a screen edge snap onto that edge. On mouse up the shape is checked against a minimum
 * size; a shape that passes is cloned into a SelectionResult and raised through
 * SelectionCompleted. Escape or a shape that fails the check raises SelectionCanceled instead, and
 * the form closes in every case.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FrameTranslatePc
{
    internal sealed class SelectionOverlayForm : Form
    {
        public event EventHandler SelectionCanceled;
        public event EventHandler<SelectionCompletedEventArgs> SelectionCompleted;

        /// <summary>
        /// Fixed at construction, so one form instance draws either lassos or rectangles, never
        /// both.
        /// </summary>
        private readonly bool useLasso;
        private readonly Rectangle virtualBounds;
        private readonly GraphicsPath selectionPath = new GraphicsPath();
        /// <summary>
        /// True only between a left-button press and its release; mouse moves outside that span are
        /// ignored.
        /// </summary>
        private bool drawing;
        private PointF startPoint;
        /// <summary>
        /// Most recent accepted point: where the next lasso segment starts and where the orange dot
        /// is painted.
        /// </summary>
        private PointF lastPoint;
        /// <summary>
        /// Zero until the first press, which keeps OnPaint from drawing a selection. A lasso counts
        /// accepted points, and a rectangle always sets it to 4.
        /// </summary>
        private int pointCount;

        public SelectionOverlayForm(bool useLasso)
        {
            this.useLasso = useLasso;
            // The virtual screen spans all monitors. Because the borderless form covers exactly
            // this area, client coordinates start at its top-left corner.
            this.virtualBounds = SystemInformation.VirtualScreen;

            Bounds = virtualBounds;
            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;
            // Lets Escape reach OnKeyDown even when another control has focus.
            KeyPreview = true;
            BackColor = Color.FromArgb(12, 23, 36);
            Opacity = 0.82;
            Cursor = Cursors.Cross;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.KeyCode == Keys.Escape)
            {
                RaiseCanceled();
                Close();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            drawing = true;
            pointCount = 1;
            // Clears any earlier shape so that each press starts a new selection.
            selectionPath.Reset();

            startPoint = SnapToEdge(e.Location);
            lastPoint = startPoint;

            if (useLasso)
            {
                selectionPath.StartFigure();
                // A zero-length segment gives the figure its first point, so the next AddLine
                // continues from the start.
                selectionPath.AddLine(startPoint, startPoint);
            }
            else
            {
                // Builds a zero-size rectangle at the start point and sets pointCount to 4.
                UpdateRectangle(lastPoint);
            }

            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!drawing)
            {
                return;
            }

            PointF point = SnapToEdge(e.Location);

            if (useLasso)
            {
                AddLassoPoint(point);
            }
            else
            {
                UpdateRectangle(point);
            }

            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            if (!drawing || e.Button != MouseButtons.Left)
            {
                return;
            }

            drawing = false;
            PointF point = SnapToEdge(e.Location);

            if (useLasso)
            {
                AddLassoPoint(point);
                selectionPath.CloseFigure();
            }
            else
            {
                UpdateRectangle(point);
            }

            RectangleF bounds = selectionPath.GetBounds();
            // Rectangles always have pointCount 4, so only their size matters; a 30 by 100 drag
            // fails because it is narrower than 32. A lasso also needs the start point plus at
            // least two accepted moves.
            if (bounds.Width < 32 || bounds.Height < 24 || pointCount < 3)
            {
                RaiseCanceled();
                Close();
                return;
            }

            SelectionResult result = new SelectionResult();
            result.VirtualBounds = virtualBounds;
            result.Bounds = bounds;
            // The clone outlives this form, whose own path is disposed along with it.
            result.Path = (GraphicsPath)selectionPath.Clone();
            result.IsLasso = useLasso;

            EventHandler<SelectionCompletedEventArgs> handler = SelectionCompleted;
            if (handler != null)
            {
                handler(this, new SelectionCompletedEventArgs(result));
            }

            // Runs after the handler returns, so the handler executes while the overlay is still
            // open.
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

            DrawGuides(e.Graphics);

            if (pointCount <= 0)
            {
                return;
            }

            using (SolidBrush fill = new SolidBrush(Color.FromArgb(48, 78, 225, 211)))
            using (Pen pen = new Pen(Color.FromArgb(78, 225, 211), 3.0f))
            using (SolidBrush dot = new SolidBrush(Color.FromArgb(255, 184, 77)))
            {
                e.Graphics.FillPath(fill, selectionPath);
                e.Graphics.DrawPath(pen, selectionPath);
                // A 10 by 10 ellipse centred on lastPoint marks the current pen position.
                e.Graphics.FillEllipse(dot, lastPoint.X - 5, lastPoint.Y - 5, 10, 10);
            }
        }

        private void AddLassoPoint(PointF point)
        {
            // Drops moves shorter than 2 pixels on both axes. From (100,100), a move to (101,101)
            // is skipped, but (103,101) is added because X changed by 3.
            if (Math.Abs(point.X - lastPoint.X) < 2 && Math.Abs(point.Y - lastPoint.Y) < 2)
            {
                return;
            }

            selectionPath.AddLine(lastPoint, point);
            lastPoint = point;
            pointCount++;
        }

        private void UpdateRectangle(PointF point)
        {
            // Normalising the corners lets the drag go in any direction. A start at (200,150) and
            // a point at (120,300) give left 120, top 150, right 200 and bottom 300.
            float left = Math.Min(startPoint.X, point.X);
            float top = Math.Min(startPoint.Y, point.Y);
            float right = Math.Max(startPoint.X, point.X);
            float bottom = Math.Max(startPoint.Y, point.Y);

            // The path is rebuilt on every move, so it holds only the current rectangle.
            selectionPath.Reset();
            selectionPath.AddRectangle(RectangleF.FromLTRB(left, top, right, bottom));
            lastPoint = point;
            pointCount = 4;
        }

        private PointF SnapToEdge(Point point)
        {
            float x = point.X;
            float y = point.Y;

            // With Width 1920, x = 10 becomes 0 and x = 1900 (at least 1896) becomes 1920. Checks
            // run per axis, so a corner snaps on both.
            if (x <= 24) x = 0;
            else if (x >= Width - 24) x = Width;

            if (y <= 24) y = 0;
            else if (y >= Height - 24) y = Height;

            return new PointF(x, y);
        }

        private void DrawGuides(Graphics graphics)
        {
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(50, 255, 184, 77)))
            {
                // These four 24-pixel bands mark the same zones in which SnapToEdge pulls points
                // onto the edge.
                graphics.FillRectangle(brush, 0, 0, Width, 24);
                graphics.FillRectangle(brush, 0, Height - 24, Width, 24);
                graphics.FillRectangle(brush, 0, 0, 24, Height);
                graphics.FillRectangle(brush, Width - 24, 0, 24, Height);
            }
        }

        private void RaiseCanceled()
        {
            // Copying the delegate to a local before the null check keeps the test and the call on
            // the same handler list.
            EventHandler handler = SelectionCanceled;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the form's own path is disposed; the clone in a SelectionResult belongs to
                // whoever receives it.
                selectionPath.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    internal sealed class SelectionCompletedEventArgs : EventArgs
    {
        public readonly SelectionResult Result;

        public SelectionCompletedEventArgs(SelectionResult result)
        {
            Result = result;
        }
    }

    internal sealed class SelectionResult
    {
        public Rectangle VirtualBounds;
        /// <summary>
        /// In form client coordinates; adding VirtualBounds.Location converts it to screen
        /// coordinates.
        /// </summary>
        public RectangleF Bounds;
        public GraphicsPath Path;
        public bool IsLasso;
    }
}

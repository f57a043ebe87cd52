/*
 * Lets the user pick a rectangular capture region on a frozen snapshot of the primary screen, and
 * hands the result back to the owning Form1 as four trim widths. The constructor copies the screen
 * into screenBitmap. Load turns the owner's current trim widths into the starting selection,
 * builds a grayscale background and paints the first frame. The mouse handlers move selectionState
 * through a start-point phase and an end-point phase, and each move repaints through UpdateForm
 * and Draw. Arrow, Enter and Escape keys either move the real cursor or replay the same mouse
 * handlers, so the whole selection can also be done from the keyboard.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using WindowsInput;
using WindowsInput.Native;


namespace reader_capture
{
    public class Form2 : Form
    {
        /// <summary>
        /// The screen is copied in the constructor, before the form has been shown, so the form
        /// itself cannot appear in the snapshot.
        /// </summary>
        public Form2()
        {
            InitializeComponent();

            // Only the primary screen's bounds are captured, and every later size and placement
            // calculation uses this bitmap's size.
            screenBitmap =
                new Bitmap(
                    width: Screen.PrimaryScreen.Bounds.Size.Width,
                    height: Screen.PrimaryScreen.Bounds.Size.Height);

            using (var graphics = Graphics.FromImage(screenBitmap))
            {
                graphics.CopyFromScreen(sourceX: 0, sourceY: 0, destinationX: 0, destinationY: 0, blockRegionSize: screenBitmap.Size);
            }
        }

        /// <summary>
        /// Left press moves NotSelected to StartPointStart, release to StartPointEnd, the next
        /// press to EndPointStart and the final click to EndPointEnd before closing; right click
        /// and Escape step back.
        /// </summary>
        private enum SelectionState
        {
            NotSelected,
            StartPointStart,
            StartPointEnd,
            EndPointStart,
            EndPointEnd
        }

        /// <summary>
        /// The selection loaded from the owner is kept here so that a right click during the start
        /// phase can restore it.
        /// </summary>
        private Point originalStartPoint = new Point();
        private Point originalEndPoint = new Point();
        /// <summary>
        /// While NotSelected these hold the loaded selection; after the first press startPoint
        /// holds the clicked start and endPoint the second press, both in client coordinates.
        /// </summary>
        private Point startPoint = new Point();
        private Point endPoint = new Point();
        private Bitmap screenBitmap;
        /// <summary>
        /// Grayscale copy of screenBitmap drawn under every frame; the loupe instead reads the
        /// color snapshot.
        /// </summary>
        private Bitmap backgroundBitmap;
        /// <summary>
        /// Rendered once and set as BackgroundImage so a frame is visible before the first mouse
        /// move.
        /// </summary>
        private Bitmap initialBitmap;
        private SelectionState selectionState;


        private void Form2_Load(object sender, EventArgs e)
        {
            // マウス操作状態の初期化
            selectionState = SelectionState.NotSelected;

            // 初期選択範囲の初期化
            (var trimTop, var trimLeft, var trimBottom, var trimRight) = ((Form1)Owner).GetFixedTrimWidth();
            // Trim widths become inclusive corner pixels, hence the -1: on 1920x1080 with left 10,
            // top 20, right 30 and bottom 40 the selection runs from (10,20) to (1889,1039).
            originalStartPoint.X = trimLeft;
            originalStartPoint.Y = trimTop;
            originalEndPoint.X = screenBitmap.Width - trimRight - 1;
            originalEndPoint.Y = screenBitmap.Height - trimBottom - 1;
            startPoint.X = originalStartPoint.X; startPoint.Y = originalStartPoint.Y;
            endPoint.X = originalEndPoint.X; endPoint.Y = originalEndPoint.Y;

            // 背景画像の生成(グレースケール化)
            backgroundBitmap = MakeGrayscaleBitmap(screenBitmap);

            // 初期状態の画像の生成
            initialBitmap = new Bitmap(backgroundBitmap.Width, backgroundBitmap.Height);
            using (var graphics = Graphics.FromImage(initialBitmap))
            {
                Draw(
                    graphics: graphics,
                    selectionRectangle: PointsToRect(startPoint, endPoint),
                    cursorPoint: Cursor.Position,
                    message: GetMessage());
            }
            BackgroundImage = initialBitmap;

            // これで初めて前面に出てくる
            this.TopMost = true;
            // Activation gives the form the keyboard focus that the arrow, Enter and Escape
            // handling depends on.
            this.Activate();
        }

        private void Form2_FormClosed(object sender, FormClosedEventArgs e)
        {
            // BackgroundImage is cleared before the bitmaps are disposed, so the form no longer
            // refers to a disposed image; the null backgroundBitmap is what UpdateForm checks.
            this.BackgroundImage = null;

            backgroundBitmap.Dispose();
            backgroundBitmap = null;

            screenBitmap.Dispose();
            screenBitmap = null;

            initialBitmap.Dispose();
            initialBitmap = null;
        }

        /// <summary>
        /// Only the first press, which sets the start, and a press after the start has been
        /// released, which sets the end, change state; presses in other states are ignored.
        /// </summary>
        private void Form2_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                switch (this.selectionState)
                {
                    case SelectionState.NotSelected:
                        this.selectionState = SelectionState.StartPointStart;
                        startPoint.X = e.X;
                        startPoint.Y = e.Y;
                        break;

                    case SelectionState.StartPointEnd:
                        this.selectionState = SelectionState.EndPointStart;
                        endPoint.X = e.X;
                        endPoint.Y = e.Y;
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Only the start phase reacts to the release; the release after the end press is handled
        /// by MouseClick.
        /// </summary>
        private void Form2_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && this.selectionState == SelectionState.StartPointStart)
            {
                this.selectionState = SelectionState.StartPointEnd;
            }
        }

        /// <summary>
        /// Before a start is chosen the loaded selection is shown; afterwards the rectangle runs
        /// from startPoint to the live cursor, so the preview follows the mouse rather than
        /// endPoint.
        /// </summary>
        private void Form2_MouseMove(object sender, MouseEventArgs e)
        {
            var cursorPoint = new Point(e.X, e.Y);

            if (this.selectionState == SelectionState.NotSelected)
            {
                UpdateForm(
                    selectionRectangle: PointsToRect(startPoint, endPoint),
                    cursorPoint: cursorPoint);
            }
            else
            {
                UpdateForm(
                    selectionRectangle: PointsToRect(startPoint, cursorPoint),
                    cursorPoint: cursorPoint);
            }
        }

        /// <summary>
        /// A left click while EndPointStart is active completes the selection; the right-click
        /// branch steps back one level.
        /// </summary>
        private void Form2_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (this.selectionState == SelectionState.EndPointStart)
                {
                    this.selectionState = SelectionState.EndPointEnd;
                    // The final rectangle is drawn once more before the form closes.
                    UpdateForm(selectionRectangle: PointsToRect(startPoint, endPoint), cursorPoint: endPoint);

                    // The rectangle is rebuilt from startPoint and the click position in either
                    // drag direction: start (100,50) and click (40,200) give top-left (40,50),
                    // width 61 and height 151, so on 1920x1080 the widths are top 50, left 40,
                    // bottom 879 and right 1819.
                    var topLeftPos =
                        new Point(
                            x: startPoint.X < e.X ? startPoint.X : e.X,
                            y: startPoint.Y < e.Y ? startPoint.Y : e.Y);
                    var width = Math.Abs(e.X - startPoint.X) + 1;
                    var height = Math.Abs(e.Y - startPoint.Y) + 1;
                    ((Form1)Owner).SetFixedTrimWidth(
                        trimTop: topLeftPos.Y,
                        trimLeft: topLeftPos.X,
                        trimBottom: screenBitmap.Height - (topLeftPos.Y + height),
                        trimRight: screenBitmap.Width - (topLeftPos.X + width));

                    this.Close();
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                // With nothing chosen, a right click closes without saving; during the start phase
                // the loaded selection is restored; during the end phase the end point is dropped
                // and the start is kept.
                switch (selectionState)
                {
                    case SelectionState.NotSelected:
                        this.Close();
                        break;

                    case SelectionState.StartPointStart:
                    case SelectionState.StartPointEnd:
                        selectionState = SelectionState.NotSelected;
                        startPoint.X = originalStartPoint.X;
                        startPoint.Y = originalStartPoint.Y;
                        endPoint.X = originalEndPoint.X;
                        endPoint.Y = originalEndPoint.Y;
                        break;

                    case SelectionState.EndPointStart:
                    case SelectionState.EndPointEnd:
                        selectionState = SelectionState.StartPointEnd;
                        break;
                }
            }
        }

        /// <summary>
        /// Each output red, green and blue channel becomes 0.3R + 0.59G + 0.11B of the source pixel
        /// and alpha is left unchanged; the caller owns the returned bitmap.
        /// </summary>
        private Bitmap MakeGrayscaleBitmap(Bitmap original)
        {
            var newBitmap = new Bitmap(original.Width, original.Height);

            using (var graphics = Graphics.FromImage(newBitmap))
            {
                // グレースケール変換用のマトリックスを作成する
                var newColorMatrix = new ColorMatrix(
                    new float[][] {
                        new float[]{ 0.3f, 0.3f, 0.3f, 0.0f, 0.0f },
                        new float[]{ 0.59f, 0.59f, 0.59f, 0.0f, 0.0f },
                        new float[]{ 0.11f, 0.11f, 0.11f, 0.0f, 0.0f },
                        new float[]{ 0.0f, 0.0f, 0.0f, 1.0f, 0.0f },
                        new float[]{ 0.0f, 0.0f, 0.0f, 0.0f, 1.0f }
                    });

                // 属性に色変換用マトリックスの設定
                var imageAttributes = new ImageAttributes();
                imageAttributes.SetColorMatrix(newColorMatrix);

                // 画像を描画
                graphics.DrawImage(
                    original,
                    new Rectangle(0, 0, original.Width, original.Height),
                    0,
                    0,
                    original.Width,
                    original.Height,
                    GraphicsUnit.Pixel,
                    imageAttributes);
                imageAttributes.Dispose();
            }

            return newBitmap;
        }

        /// <summary>
        /// Both points are converted with PointToScreen and then ordered per axis into an inclusive
        /// rectangle: (5,8) and (2,3) give X 2, Width 4, Y 3, Height 6.
        /// </summary>
        private Rectangle PointsToRect(Point p1, Point p2)
        {
            Rectangle rectangle = new Rectangle();
            p1 = PointToScreen(p1);
            p2 = PointToScreen(p2);

            if (p1.X < p2.X)
            {
                rectangle.X = p1.X;
                rectangle.Width = (p2.X - p1.X) + 1;
            }
            else
            {
                rectangle.X = p2.X;
                rectangle.Width = (p1.X - p2.X) + 1;
            }

            if (p1.Y < p2.Y)
            {
                rectangle.Y = p1.Y;
                rectangle.Height = (p2.Y - p1.Y) + 1;
            }
            else
            {
                rectangle.Y = p2.Y;
                rectangle.Height = (p1.Y - p2.Y) + 1;
            }
            return rectangle;
        }

        /// <summary>
        /// The prompt asks for the start point only while NotSelected and asks for the end point in
        /// every other state.
        /// </summary>
        private string GetMessage()
        {
            if (this.selectionState == SelectionState.NotSelected)
            {
                return "キャプチャー範囲を指定します。範囲の始点をクリックしてください。\n\n- カーソルキーでマウスカーソル位置を微調整できます\n- エンターキーをクリックの代わりに使えます\n- 右クリック、Escキーでキャンセルできます";  // 範囲の始点をクリックしてください
            }
            else
            {
                return "キャプチャー範囲を指定します。範囲の終点をクリックしてください。\n\n- カーソルキーでマウスカーソル位置を微調整できます\n- エンターキーをクリックの代わりに使えます\n- 右クリック、Escキーでキャンセルできます";  // 範囲の終点をクリックしてください
            }
        }

        /// <summary>
        /// The frame is composed in an off-screen buffer over the form and copied to it in a single
        /// Render call, so partial drawing is never shown.
        /// </summary>
        private void UpdateForm(Rectangle? selectionRectangle, Point cursorPoint)
        {
            System.Console.WriteLine("UpdateForm()" + cursorPoint.ToString());
            // Under Mono, FormClosed runs inside Close and releases the bitmaps, so the move that
            // Enter and Esc replay after a click that closed the form has nothing to draw.
            if (backgroundBitmap == null) return;
            using (var formGraphics = this.CreateGraphics())
            using (var bufferedGraphics = BufferedGraphicsManager.Current.Allocate(formGraphics, this.DisplayRectangle))
            {
                var graphics = bufferedGraphics.Graphics;

                Draw(
                    graphics: graphics,
                    selectionRectangle: selectionRectangle,
                    cursorPoint: cursorPoint,
                    message: GetMessage());

                bufferedGraphics.Render();
            }
        }

        /// <summary>
        /// Order matters: background, then the translucent selection, then the help box, with the
        /// loupe last so it sits on top of everything.
        /// </summary>
        private void Draw(Graphics graphics, Rectangle? selectionRectangle, Point cursorPoint, string message)
        {
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;

            graphics.DrawImage(backgroundBitmap, 0, 0);

            if (selectionRectangle.HasValue)
            {
                // Alpha 128 of 255 leaves the grayscale screen about half visible under the red
                // selection.
                using (var brush = new SolidBrush(Color.FromArgb(128, 255, 0, 0)))
                {
                    graphics.FillRectangle(brush, selectionRectangle.Value);
                }
            }

            if (message != null)
            {
                var textBrush = Brushes.White;
                var originalFont = SystemFonts.DialogFont;
                var textFont = new Font(originalFont.FontFamily, 20, originalFont.Style, GraphicsUnit.Pixel);
                var descriptionSize = graphics.MeasureString(message, textFont);
                // The box is the measured text plus 16 pixels of padding on each side; DrawString
                // later starts at that same 16-pixel inset.
                var descriptionBoxSize =
                    new Size(
                        (int)Math.Ceiling(descriptionSize.Width) + 32,
                        (int)Math.Ceiling(descriptionSize.Height) + 32);
                Rectangle descriptionBoxRectangle;
                // The box moves away from the cursor's half of the screen: on a 1080-pixel-high
                // screen a cursor at y 300 puts it 16 pixels above the bottom edge, and a cursor
                // at y 700 puts it 16 pixels below the top.
                if (cursorPoint.Y < (screenBitmap.Size.Height / 2))
                {
                    var descriptionBoxOrigin = new Point((screenBitmap.Size.Width - descriptionBoxSize.Width) / 2, screenBitmap.Size.Height - descriptionBoxSize.Height - 16);
                    descriptionBoxRectangle = new Rectangle(location: descriptionBoxOrigin, size: descriptionBoxSize);
                }
                else
                {
                    var descriptionBoxOrigin = new Point((screenBitmap.Size.Width - descriptionBoxSize.Width) / 2, 16);
                    descriptionBoxRectangle = new Rectangle(location: descriptionBoxOrigin, size: descriptionBoxSize);
                }
                using (var brush = new SolidBrush(Color.FromArgb(192, 0, 0, 0)))
                {
                    graphics.FillRectangle(brush, descriptionBoxRectangle);
                }

                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                graphics.DrawString(message, textFont, textBrush, descriptionBoxRectangle.Left + 16, descriptionBoxRectangle.Top + 16);
                textFont.Dispose();
                originalFont.Dispose();
            }

            DrawLoupe(graphics: graphics, cursorPoint: cursorPoint);
        }

        /// <summary>
        /// A 24x24 block of the color snapshot around the cursor is drawn eight times larger into a
        /// 192x192 square centered on it, and NearestNeighbor from Draw keeps each pixel a sharp
        /// block. For a cursor at (100,100) the source is (88,88) and the destination is (4,4); the
        /// red lines fall at x 95 and 104 and at y 95 and 104 across the whole loupe.
        /// </summary>
        private void DrawLoupe(Graphics graphics, Point cursorPoint)
        {
            var cursorPointTopLeftX = cursorPoint.X - 12;
            var cursorPointTopLeftY = cursorPoint.Y - 12;
            var loupeWidth = 24 * 8;
            var loupeHeight = loupeWidth;
            var loupeTopLeftX = cursorPoint.X - loupeWidth / 2;
            var loupeTopLeftY = cursorPoint.Y - loupeHeight / 2;
            var leftLineX = ((cursorPoint.X - 4) - 1);
            var rightLineX = (leftLineX + 8) + 1;
            var topLineY = ((cursorPoint.Y - 4) - 1);
            var bottomLineY = (topLineY + 8) + 1;
            var loupeSource = new Rectangle(x: cursorPointTopLeftX, y: cursorPointTopLeftY, width: 24, height: 24);
            var loupeDestination = new Rectangle(x: loupeTopLeftX, y: loupeTopLeftY, width: loupeWidth, height: loupeHeight);

            graphics.DrawImage(
                image: screenBitmap,
                destRect: loupeDestination,
                srcRect: loupeSource,
                srcUnit: GraphicsUnit.Pixel);

            using (var pen = new Pen(Color.Red, 1))
            {
                graphics.DrawLine(pen, x1: leftLineX, y1: loupeTopLeftY, x2: leftLineX, y2: loupeTopLeftY + loupeHeight);
                graphics.DrawLine(pen, x1: rightLineX, y1: loupeTopLeftY, x2: rightLineX, y2: loupeTopLeftY + loupeHeight);
                graphics.DrawLine(pen, x1: loupeTopLeftX, y1: topLineY, x2: loupeTopLeftX + loupeWidth, y2: topLineY);
                graphics.DrawLine(pen, x1: loupeTopLeftX, y1: bottomLineY, x2: loupeTopLeftX + loupeWidth, y2: bottomLineY);
            }
        }

        /// <summary>
        /// Enter replays down, up and click in that order because the state machine advances only
        /// through that sequence, then replays a move so the frame redraws for the new state.
        /// Escape replays a right click followed by a move.
        /// </summary>
        private void Form2_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up:
                    MoveMouseCursor(0, -1);
                    break;
                case Keys.Left:
                    MoveMouseCursor(-1, 0);
                    break;
                case Keys.Right:
                    MoveMouseCursor(1, 0);
                    break;
                case Keys.Down:
                    MoveMouseCursor(0, 1);
                    break;
                case Keys.Return:
                    var leftClickArgs = new MouseEventArgs(MouseButtons.Left, 1, Cursor.Position.X, Cursor.Position.Y, 0);
                    Form2_MouseDown(this, leftClickArgs);
                    Form2_MouseUp(this, leftClickArgs);
                    Form2_MouseClick(this, leftClickArgs);
                    Form2_MouseMove(this, leftClickArgs);
                    break;
                case Keys.Escape:
                    var rightClickArgs = new MouseEventArgs(MouseButtons.Right, 1, Cursor.Position.X, Cursor.Position.Y, 0);
                    Form2_MouseClick(this, rightClickArgs);
                    Form2_MouseMove(this, rightClickArgs);
                    break;
            }
        }

        /// <summary>
        /// The arrow keys move the system cursor by one pixel in the given direction.
        /// </summary>
        private void MoveMouseCursor(int dx, int dy)
        {
            Cursor.Position = new Point(Cursor.Position.X + dx, Cursor.Position.Y + dy);
        }

        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A maximized, borderless, double-buffered window with no taskbar entry covers the screen,
        /// and every handler above is attached here.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "Form2";
            this.ShowInTaskbar = false;
            this.Text = "Form2";
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form2_FormClosed);
            this.Load += new System.EventHandler(this.Form2_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form2_KeyDown);
            this.MouseClick += new System.Windows.Forms.MouseEventHandler(this.Form2_MouseClick);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Form2_MouseDown);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form2_MouseMove);
            this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.Form2_MouseUp);
            this.ResumeLayout(false);
        }
    }
}

/*
 * Scrambles or restores a rectangular image region with a numeric password in a WPF window. In
 * mosaic mode, the bytes of a dragged rectangle are copied from bmpOrigin and go through
 * randomSwap with an index list built from the password seed; the result becomes bmpProcessed for
 * saving. In reverse mode, a PNG or TIFF becomes bmpMosaic, and MosaicToOrigin takes a typed or
 * edge-detected region, applies randomSwapReverse to build bmpOrigin, then calls EditMosaic so the
 * erase tool can reveal it. Rectangles are kept in canvas units and scaled to pixels by the ratio
 * of bitmap size to canvas size.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ReversibleMosaic
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The unscrambled image. It is the opened file in mosaic mode, or the bytes MosaicToOrigin
        /// rebuilt in reverse mode; EditMosaic always starts from it.
        /// </summary>
        private BitmapSource bmpOrigin = null;
        /// <summary>
        /// The latest output of EditMosaic. Save writes only this bitmap and does nothing while it
        /// is null.
        /// </summary>
        private BitmapSource bmpProcessed = null;
        /// <summary>
        /// The scrambled file opened for decoding. GetCustomRect and buttonSetRegion_Click check
        /// typed sizes against its pixel dimensions.
        /// </summary>
        private BitmapSource bmpMosaic = null;

        /// <summary>
        /// Drag corners in canvas coordinates, snapped by RoundRectCorner. An X of -1 marks a
        /// corner as not yet set since a file was opened or a press began.
        /// </summary>
        private Point pointStart;
        private Point pointEnd;

        /// <summary>
        /// A thin red rectangle-tip highlighter used for the four outline strokes that DrawStroke
        /// adds.
        /// </summary>
        private DrawingAttributes drawingAttributes;
        
        /// <summary>
        /// Marked regions in canvas coordinates. Mouse input in mosaic mode keeps at most one,
        /// since each press clears the list before mouse up adds a rectangle; the erase tool
        /// removes entries.
        /// </summary>
        List<Rect> lstStroke = new List<Rect>();

        /// <summary>
        /// The region of the scrambled image in pixel coordinates. A negative X tells
        /// MosaicToOrigin to read the typed text or detect the region again.
        /// </summary>
        Rect rectMosaic = new Rect(-1, -1, 1, 1);

        //是否去马赛克操作
        bool reverseMosaic = false;
            
        public MainWindow()
        {
            InitializeComponent();

            // When Glb.freeVersion is set, the automatic decode checkbox is disabled, so the user
            // cannot change it.
            if (Glb.freeVersion) checkAutoDecode.IsEnabled = false;

            // Loads the string dictionary chosen in an earlier session before any status text is
            // looked up.
            SetLanguage(Settings.Default.languageIndex);

            drawingAttributes = new DrawingAttributes
            {
                Color = Colors.Red,
                Width = 1,
                Height = 1,
                StylusTip = StylusTip.Rectangle,
                FitToCurve = true,                
                IsHighlighter = true,
                IgnorePressure = true,
            };

            // With editing mode None, the canvas collects no ink of its own; every stroke on it is
            // added in code by DrawStroke.
            inkCanvas.EditingMode = InkCanvasEditingMode.None;
            inkCanvas.DefaultDrawingAttributes = drawingAttributes;

            radioMosaic.IsChecked = true;

            // Nothing can be saved and no region can be applied until a file is opened.
            buttonSave.IsEnabled = false;
            buttonSetRegion.IsEnabled = false;
        }


        /// <summary>
        /// Finishes a drag in mosaic mode: the two snapped corners are ordered into a rectangle
        /// with non-negative width and height, stored, and EditMosaic scrambles again. The outline
        /// is hidden unless decoding with regions still marked, so after release in mosaic mode
        /// only the scrambled pixels show.
        /// </summary>
        private void inkCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (null == bmpOrigin) return;
            if (reverseMosaic == false || lstStroke.Count == 0)
                inkCanvas.Opacity = 0;

            // pointEnd.X is -1 after a press with no movement, so a click without a drag adds no
            // rectangle.
            if (radioMosaic.IsChecked == true && pointStart.X >= 0 && pointEnd.X >= 0)
            {
                inkCanvas.Strokes.Clear();

                // Example: start (120, 80) and end (40, 200) give x1 40, x2 120, y1 80 and y2 200,
                // which is a rectangle at (40, 80) sized 80 by 120.
                double x1 = Math.Min(pointStart.X, pointEnd.X);
                double x2 = Math.Max(pointStart.X, pointEnd.X);
                double y1 = Math.Min(pointStart.Y, pointEnd.Y);
                double y2 = Math.Max(pointStart.Y, pointEnd.Y);

                Rect r = new Rect(x1, y1, x2 - x1, y2 - y1);
                lstStroke.Add(r);

                EditMosaic();
            }
        }

        /// <summary>
        /// While the left button is held, mosaic mode redraws the outline from the start corner to
        /// the snapped pointer. Erase mode removes the first stored rectangle under the pointer and
        /// scrambles again, at most one per move event.
        /// </summary>
        private void inkCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // A negative X means no press on the canvas has set a start corner since the last
                // file was opened.
                if (pointStart.X < 0) return;

                if (radioMosaic.IsChecked == true)
                {
                    Point p = e.GetPosition(inkCanvas);

                    p = RoundRectCorner(p);

                    pointEnd = p;
                    // The outline strokes are visible only while the canvas is opaque; mouse up
                    // may set the opacity back to 0.
                    inkCanvas.Opacity = 1;

                    inkCanvas.Strokes.Clear();

                    DrawStroke(pointStart, pointEnd);
                }

                if (radioErase.IsChecked == true)
                {
                    Point p = e.GetPosition(inkCanvas);
                    for (int i = 0; i < lstStroke.Count; i++)
                    {
                        if (lstStroke[i].Contains(p))
                        {
                            lstStroke.RemoveAt(i);
                            EditMosaic();
                            // Stops after one removal, because the list has shifted and continuing
                            // from the same index would skip the next entry.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the outline of the axis-aligned rectangle with opposite corners p1 and p2 as four
        /// two-point strokes; p3 and p4 are the other two corners. Callers clear the old strokes
        /// first.
        /// </summary>
        private void DrawStroke(Point p1, Point p2)
        {
            Point p3 = new Point(p1.X, p2.Y);
            Point p4 = new Point(p2.X, p1.Y);

            Stroke stk;
            stk = new Stroke(new StylusPointCollection(new Point[] { p1, p3 }));
            stk.DrawingAttributes = drawingAttributes;
            inkCanvas.Strokes.Add(stk);

            stk = new Stroke(new StylusPointCollection(new Point[] { p1, p4 }));
            stk.DrawingAttributes = drawingAttributes;
            inkCanvas.Strokes.Add(stk);

            stk = new Stroke(new StylusPointCollection(new Point[] { p3, p2 }));
            stk.DrawingAttributes = drawingAttributes;
            inkCanvas.Strokes.Add(stk);

            stk = new Stroke(new StylusPointCollection(new Point[] { p4, p2 }));
            stk.DrawingAttributes = drawingAttributes;
            inkCanvas.Strokes.Add(stk);
        }

        /// <summary>
        /// Opens an image for scrambling and resets to mosaic mode. The region text becomes
        /// read-only, setting a region is disabled, and stored rectangles and corners are cleared
        /// so nothing from the previous image is applied.
        /// </summary>
        private void OpenOrigin()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "*.bmp;*.jpg;*.png;*.tif|*.bmp;*.jpg;*.png;*.tif;*.tiff";
            if (openFileDialog.ShowDialog() == true)
            {
                if (File.Exists(openFileDialog.FileName))
                {
                    reverseMosaic = false;
                    textMosaicRect.IsReadOnly = true;
                    buttonSetRegion.IsEnabled = false;
                    radioMosaic.IsEnabled = true;
                    radioMosaic.IsChecked = true;

                    buttonSave.IsEnabled = true;

                    bmpOrigin = new BitmapImage(new Uri(openFileDialog.FileName, UriKind.Absolute));
                                        
                    image.Source = bmpOrigin;

                    inkCanvas.Strokes.Clear();
                    lstStroke.Clear();
                    pointStart.X = -1;
                    pointEnd.X = -1;

                    // The status hint names the next step: enter a password first, or draw a
                    // region.
                    if (password.Password.Length == 0)
                    {
                        textStatus.Text = TryFindResource("msgNoPassword") as String;
                    }
                    else
                    {
                        textStatus.Text = TryFindResource("msgDrawRegion") as String;
                    }

                }
            }
        }

        private void menuAddMosaic_Click(object sender, RoutedEventArgs e)
        {
            OpenOrigin();            
        }

        private void buttonOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenOrigin();
        }

        /// <summary>
        /// A press records the snapped start corner. In erase mode, a press inside a stored
        /// rectangle removes it and scrambles again instead. In mosaic mode, the press clears the
        /// stored rectangle so the drag replaces it. Nothing happens without a password, which
        /// EditMosaic needs.
        /// </summary>
        private void inkCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Returns only when decoding is off and no image has been opened.
            if (reverseMosaic == false && null == bmpOrigin) return;

            if (password.Password.Length == 0)
            {
                MessageBox.Show(TryFindResource("msgNoPassword") as String);
                return;
            }

            if (radioErase.IsChecked == true)
            {
                Point p = e.GetPosition(inkCanvas);
                for (int i = 0; i < lstStroke.Count; i++)
                {                    
                    if (lstStroke[i].Contains(p))
                    {
                        lstStroke.RemoveAt(i);
                        EditMosaic();
                        return;
                    }
                }
            }

            if (radioMosaic.IsChecked == true)
            {
                lstStroke.Clear();
                // Marks the end corner as unset, so mouse up adds a rectangle only after MouseMove
                // has set one.
                pointEnd.X = -1;
            }

            Point p2 = e.GetPosition(inkCanvas);

            p2 = RoundRectCorner(p2);

            pointStart = p2;            
        }

        /// <summary>
        /// Snaps a canvas point to a multiple of 10 image pixels, kept at least 10 pixels inside
        /// each edge, and maps it back to canvas units. Example: a 1000-pixel-wide image on a
        /// 500-unit canvas gives ratioX 2; X 123.4 becomes 246.8 pixels, truncates to 240, stays
        /// within 10 to 990, and returns 120. X 2 becomes 4, truncates to 0, is raised to 10, and
        /// returns 5.
        /// </summary>
        private Point RoundRectCorner(Point p)
        {
            if (bmpOrigin == null) return p;

            double ratioX = bmpOrigin.PixelWidth / inkCanvas.ActualWidth;
            double ratioY = bmpOrigin.PixelHeight / inkCanvas.ActualHeight;

            double oriPX = p.X * ratioX;
            double oriPY = p.Y * ratioY;

            oriPX = (int)(oriPX / 10) * 10;
            oriPY = (int)(oriPY / 10) * 10;

            oriPX = Math.Min(bmpOrigin.PixelWidth - 10, Math.Max(10, oriPX));
            oriPY = Math.Min(bmpOrigin.PixelHeight - 10, Math.Max(10, oriPY));

            oriPX = oriPX / ratioX;
            oriPY = oriPY / ratioY;

            return new Point(oriPX, oriPY);
        }

        /// <summary>
        /// Reads the region typed as x,y,w,h in pixels. It returns X -1 when there are not four
        /// parts or a size check fails. A part that fails to parse counts as 0. x itself is not
        /// checked, and a negative x also makes the caller detect the region. The checks use
        /// bmpMosaic, so this serves reverse mode only.
        /// </summary>
        private Rect GetCustomRect()
        {
            string[] strs = textMosaicRect.Text.Split(',');
            if (strs.Length != 4) return new Rect(-1, -1, 0, 0);

            int x = -1;
            int y = -1;
            int w = 0;
            int h = 0;
            int.TryParse(strs[0], out x);
            int.TryParse(strs[1], out y);
            int.TryParse(strs[2], out w);
            int.TryParse(strs[3], out h);            
            // Example on a 400 by 300 image: 350,10,100,50 fails because a width of 100 exceeds
            // 400 - 350 = 50.
            if (w < 0 || h < 0 || y < 0 || w > bmpMosaic.PixelWidth - x || h > bmpMosaic.PixelHeight - y) return new Rect(-1, -1, 0, 0);
            
            return new Rect(x, y, w, h);
        }

        /// <summary>
        /// Detects the scrambled region when none was typed. Each interior pixel gets the sum of
        /// absolute channel differences to its four neighbours. These sums are added up per column
        /// and per row. The region starts where the column or row sum rises most from its
        /// predecessor and ends where it drops most, scanning only from index 10 to size - 10.
        /// </summary>
        private Rect GetMosaicRect(BitmapSource bmp)
        {
            Rect rect = GetCustomRect();
            // A valid typed region takes precedence over detection.
            if (rect.X >= 0) return rect;

            // Bytes per row, rounded up to whole bytes; for example, 24 bits at 101 pixels gives
            // (2424 + 7) / 8 = 303.
            int stride = (bmp.Format.BitsPerPixel * bmp.PixelWidth + 7) / 8;
            byte[] bs = new byte[bmp.PixelHeight * stride];
            bmp.CopyPixels(bs, stride, 0);

            int bytesPerPixel = bmp.Format.BitsPerPixel / 8;
            // Formats under 8 bits per pixel give 0 here, so detection is skipped and an empty
            // region at the origin is returned.
            if (bytesPerPixel == 0) return new Rect(0, 0, 0, 0);

            int width = bmp.PixelWidth;
            int height = bmp.PixelHeight;            

            double[,] values = new double[height, width];
            // Starts one row in and stops one row before the end, so the upper and lower neighbour
            // indexes stay inside the buffer; the row and column test also excludes the first and
            // last column.
            for (int i = width * bytesPerPixel; i < bs.Length - width * bytesPerPixel; i += bytesPerPixel)
            {
                int row = i / (width * bytesPerPixel);
                int col = (i - (row * width * bytesPerPixel)) / bytesPerPixel;

                if (row > 0 && row < height - 1 && col > 0 && col < width - 1)
                {                    
                    int upper = i - width * bytesPerPixel;
                    int lower = i + width * bytesPerPixel;
                    int left = i - bytesPerPixel;
                    int right = i + bytesPerPixel;

                    int diff = 0;
                    for (int k = 0; k < bytesPerPixel; k++)
                    {
                        diff += Math.Abs(bs[i + k] - bs[upper + k]);
                        diff += Math.Abs(bs[i + k] - bs[lower + k]);
                        diff += Math.Abs(bs[i + k] - bs[left + k]);
                        diff += Math.Abs(bs[i + k] - bs[right + k]);
                    }

                    values[row, col] = diff;
                }
            }

            double[] sumCol = new double[width];
            double[] sumRow = new double[height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    sumCol[x] += values[y, x];
                    sumRow[y] += values[y, x];
                }

            double[] diffCol = new double[width];
            double[] diffRow = new double[height];

            // The extremes start at 0, so only a positive rise or a negative drop is recorded; if
            // there is none, the index stays 0.
            double minColValue = 0, minRowValue = 0;
            double maxColValue = 0, maxRowValue = 0;
            int minColIndex = 0, minRowIndex = 0;
            int maxColIndex = 0, maxRowIndex = 0;

            for (int x = 10; x <= width - 10; x++)
            {
                // Example: column sums of 100 at x 49 and 900 at x 50 give a rise of 800 at 50, a
                // candidate left edge.
                diffCol[x] = sumCol[x] - sumCol[x - 1];
                if (diffCol[x] < minColValue)
                {
                    minColValue = diffCol[x];
                    minColIndex = x;
                }

                if (diffCol[x] > maxColValue)
                {
                    maxColValue = diffCol[x];
                    maxColIndex = x;
                }
            }

            for (int y = 10; y <= height - 10; y++)
            {
                diffRow[y] = sumRow[y] - sumRow[y - 1];
                if (diffRow[y] < minRowValue)
                {
                    minRowValue = diffRow[y];
                    minRowIndex = y;
                }

                if (diffRow[y] > maxRowValue)
                {
                    maxRowValue = diffRow[y];
                    maxRowIndex = y;
                }
            }

            // The end index is clamped to be no smaller than the start, so width and height are
            // never negative. If the largest drop lies before the largest rise, the region
            // collapses to zero width or height.
            maxColIndex = Math.Min(width - 1, Math.Max(0, maxColIndex));
            minColIndex = Math.Min(width - 1, Math.Max(maxColIndex, minColIndex));

            maxRowIndex = Math.Min(height - 1, Math.Max(0, maxRowIndex));
            minRowIndex = Math.Min(height - 1, Math.Max(maxRowIndex, minRowIndex));

            return new Rect(maxColIndex, maxRowIndex, minColIndex - maxColIndex, minRowIndex - maxRowIndex);
        }

        /// <summary>
        /// Rebuilds bmpProcessed from a fresh copy of bmpOrigin, scrambling every stored rectangle,
        /// so removing a rectangle from lstStroke and calling this again restores those pixels in
        /// the display. Each rectangle's bytes are gathered row by row, passed to randomSwap with
        /// the index list for the password seed and pixel count, and written back in the same
        /// order.
        /// </summary>
        private void EditMosaic()
        {
            if (null == bmpOrigin) return;

            BitmapSource bmp = bmpOrigin;            

            int stride = (bmp.Format.BitsPerPixel * bmp.PixelWidth + 7) / 8;
            byte[] bs = new byte[bmp.PixelHeight * stride];
            bmp.CopyPixels(bs, stride, 0);

            // Canvas-to-pixel scale; for example, 1000 pixels on a 500-unit canvas gives 2.
            double ratioX = bmp.PixelWidth / inkCanvas.ActualWidth;
            double ratioY = bmp.PixelHeight / inkCanvas.ActualHeight;
            
            ulong seed = 123456;//cipher
            if (password.Password.Length == 0)
            {
                return;
            }

            // The password box accepts only digits. A number above the ulong maximum fails to
            // parse and leaves seed at 0.
            ulong.TryParse(password.Password, out seed);                        

            int bytesPerPixel = bmp.Format.BitsPerPixel / 8;

            foreach (Rect rect in lstStroke)
            {

                // Convert.ToInt32 rounds to the nearest integer with halves going to even, so
                // 120.5 becomes 120 while 121.5 becomes 122.
                int rectY1 = Convert.ToInt32(rect.Y * ratioY);
                int rectY2 = Convert.ToInt32((rect.Y + rect.Height) * ratioY);
                int rectX1 = Convert.ToInt32(rect.X * ratioX);
                int rectX2 = Convert.ToInt32((rect.X + rect.Width) * ratioX);

                // The box shows the pixel region in the x,y,w,h form that GetCustomRect and
                // buttonSetRegion_Click read; with several rectangles, the last one wins.
                textMosaicRect.Text = rectX1.ToString() + "," + rectY1.ToString() + "," + (rectX2 - rectX1).ToString() + "," + (rectY2 - rectY1).ToString();

                byte[] bsRect = new byte[(rectY2 - rectY1) * (rectX2 - rectX1) * bytesPerPixel];

                int cnt2 = 0;
                for (int y = rectY1; y < rectY2; y++)
                    for (int x = rectX1; x < rectX2; x++)
                    {
                        // The byte offset of the pixel, computed as row times width plus column,
                        // times the bytes per pixel.
                        int cnt = (bmp.PixelWidth * y + x) * bytesPerPixel;
                        for (int k = 0; k < bytesPerPixel; k++)
                        {
                            bsRect[cnt2] = bs[cnt + k];
                            cnt2++;
                        }
                    }

                // The index list is requested with the password seed and the rectangle's pixel
                // count; MosaicToOrigin requests it with the same arguments for the same region.
                List<int> lstIndex = getRandomSequence(seed, (rectY2 - rectY1) * (rectX2 - rectX1));

                bsRect = randomSwap(bsRect, lstIndex, bmp.Format.BitsPerPixel);

                cnt2 = 0;
                for (int y = rectY1; y < rectY2; y++)
                    for (int x = rectX1; x < rectX2; x++)
                    {
                        int cnt = (bmp.PixelWidth * y + x) * bytesPerPixel;
                        for (int k = 0; k < bytesPerPixel; k++)
                        {
                            bs[cnt + k] = bsRect[cnt2];
                            cnt2++;
                        }
                    }
            }
            
            bmpProcessed = CreateBmp(bs, bmp.Format.BitsPerPixel, bmp.PixelWidth, bmp.PixelHeight, stride, bmp.Format, bmp.Palette);

            image.Source = bmpProcessed;
        }

        /// <summary>
        /// Decodes bmpMosaic into bmpOrigin. The region comes from rectMosaic, or from
        /// GetMosaicRect when its X is negative. It is stored in canvas units as the only entry of
        /// lstStroke and outlined, then its bytes pass through randomSwapReverse. The final
        /// EditMosaic call scrambles that region again unless auto decode cleared the list, which
        /// leaves the erase tool to reveal it.
        /// </summary>
        private void MosaicToOrigin()
        {
            BitmapSource bmp = bmpMosaic;
            ulong seed = 123456;//cipher
            if (password.Password.Length == 0)
            {
                return;
            }

            ulong.TryParse(password.Password, out seed);

            textStatus.Text = "";

            if (bmp == null) return;

            int stride = (bmp.Format.BitsPerPixel * bmp.PixelWidth + 7) / 8;
            byte[] bs = new byte[bmp.PixelHeight * stride];
            bmp.CopyPixels(bs, stride, 0);

            double ratioX = bmp.PixelWidth / inkCanvas.ActualWidth;
            double ratioY = bmp.PixelHeight / inkCanvas.ActualHeight;
            
            inkCanvas.Strokes.Clear();
            lstStroke.Clear();

            // The detected region is kept in rectMosaic, so later calls, such as one per password
            // key, reuse it until a new file or a typed region replaces it.
            if (rectMosaic.X < 0) rectMosaic = GetMosaicRect(bmp);

            Rect rect = new Rect();
            // Converts the pixel region to canvas units; the loop below multiplies back by the
            // same ratios and rounds to whole pixels.
            rect.X = rectMosaic.X / ratioX;
            rect.Y = rectMosaic.Y / ratioY;
            rect.Width = rectMosaic.Width / ratioX;
            rect.Height = rectMosaic.Height / ratioY;

            lstStroke.Add(rect);
            inkCanvas.Opacity = 1;
            DrawStroke(new Point(rect.X, rect.Y), new Point(rect.X + rect.Width, rect.Y + rect.Height));

            int bytesPerPixel = bmp.Format.BitsPerPixel / 8;

            foreach (Rect rect2 in lstStroke)
            {

                int rectY1 = Convert.ToInt32(rect2.Y * ratioY);
                int rectY2 = Convert.ToInt32((rect2.Y + rect2.Height) * ratioY);
                int rectX1 = Convert.ToInt32(rect2.X * ratioX);
                int rectX2 = Convert.ToInt32((rect2.X + rect2.Width) * ratioX);

                textMosaicRect.Text = rectX1.ToString() + "," + rectY1.ToString() + "," + (rectX2 - rectX1).ToString() + "," + (rectY2 - rectY1).ToString();

                byte[] bsRect = new byte[(rectY2 - rectY1) * (rectX2 - rectX1) * bytesPerPixel];

                int cnt2 = 0;
                for (int y = rectY1; y < rectY2; y++)
                    for (int x = rectX1; x < rectX2; x++)
                    {
                        int cnt = (bmp.PixelWidth * y + x) * bytesPerPixel;
                        for (int k = 0; k < bytesPerPixel; k++)
                        {
                            bsRect[cnt2] = bs[cnt + k];
                            cnt2++;
                        }
                    }

                List<int> lstIndex = getRandomSequence(seed, (rectY2 - rectY1) * (rectX2 - rectX1));

                bsRect = randomSwapReverse(bsRect, lstIndex, bmp.Format.BitsPerPixel);

                cnt2 = 0;
                for (int y = rectY1; y < rectY2; y++)
                    for (int x = rectX1; x < rectX2; x++)
                    {
                        int cnt = (bmp.PixelWidth * y + x) * bytesPerPixel;
                        for (int k = 0; k < bytesPerPixel; k++)
                        {
                            bs[cnt + k] = bsRect[cnt2];
                            cnt2++;
                        }
                    }
            }

            // The result keeps bmpMosaic's size, stride, format and palette.
            bmpOrigin = CreateBmp(bs, bmp.Format.BitsPerPixel, bmp.PixelWidth, bmp.PixelHeight, stride, bmp.Format, bmp.Palette);

            // With auto decode on, no rectangle remains, so the EditMosaic call below shows
            // bmpOrigin unchanged.
            if (checkAutoDecode.IsChecked == true)
            {
                lstStroke.Clear();
                inkCanvas.Strokes.Clear();
            }

            EditMosaic();
        }

        /// <summary>
        /// Opens a scrambled PNG or TIFF and switches to reverse mode. The region text becomes
        /// editable, only the erase tool stays enabled, and MosaicToOrigin decodes at once with the
        /// current password.
        /// </summary>
        private void RemoveMosaic()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "*.png;*.tif|*.png;*.tif";
            if (openFileDialog.ShowDialog() == true)
            {
                if (File.Exists(openFileDialog.FileName))
                {
                    reverseMosaic = true;
                    textMosaicRect.Text = "";
                    textMosaicRect.IsReadOnly = false;
                    buttonSetRegion.IsEnabled = true;
                    buttonSave.IsEnabled = true;

                    bmpMosaic = new BitmapImage(new Uri(openFileDialog.FileName, UriKind.Absolute));

                    image.Source = bmpMosaic;
                    // Forces a layout pass after the image changes, so the ActualWidth and
                    // ActualHeight that MosaicToOrigin reads come from a completed layout.
                    UpdateLayout();

                    // Drops the previous file's region; because the text was just cleared,
                    // MosaicToOrigin falls through to detection.
                    rectMosaic.X = -1;

                    MosaicToOrigin();

                    pointStart.X = -1;
                    pointEnd.X = -1;
                    radioMosaic.IsEnabled = false;
                    radioErase.IsEnabled = true;
                    radioErase.IsChecked = true;



                }
            }
        }

        private void menuRemoveMosaic_Click(object sender, RoutedEventArgs e)
        {
            RemoveMosaic();
        }


        private void buttonOpenMosaic_Click(object sender, RoutedEventArgs e)
        {
            RemoveMosaic();
        }


        /// <summary>
        /// Wraps raw bytes in a new bitmap at 0 DPI. Depths 8 and 32 keep the source format, and 8
        /// also keeps its palette. Depths 1, 2, 16, 24 and 48 get fixed formats, and any other
        /// depth returns null.
        /// </summary>
        BitmapSource CreateBmp(byte[] data, int bitsPerPixel, int pixelWidth, int pixelHeight, int stride, PixelFormat format, BitmapPalette palette)
        {
            BitmapSource bmp = null;
            if (bitsPerPixel == 1) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, PixelFormats.BlackWhite, null, data, stride);
            if (bitsPerPixel == 2) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, PixelFormats.Gray2, null, data, stride);
            if (bitsPerPixel == 8) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, format, palette, data, stride);
            if (bitsPerPixel == 16) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, PixelFormats.Gray16, null, data, stride);
            if (bitsPerPixel == 24) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, PixelFormats.Bgr24, null, data, stride);
            if (bitsPerPixel == 32) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, format, null, data, stride);
            if (bitsPerPixel == 48) bmp = BitmapSource.Create(pixelWidth, pixelHeight, 0, 0, PixelFormats.Rgb48, null, data, stride);

            return bmp;
        }

        /// <summary>
        /// Writes bmpProcessed as PNG or TIFF, chosen by the file name's ending; any other ending
        /// leaves without saving. A file error is reported with the localized message instead of
        /// being raised.
        /// </summary>
        private void Save()
        {
            if (null == bmpProcessed) return;

            SaveFileDialog sfd = new SaveFileDialog();

            sfd.Filter = "Png|*.png|Tif|*.tif";
            if (sfd.ShowDialog() == true)
            {
                BitmapEncoder encoder = null;

                if (sfd.FileName.EndsWith(".tif", StringComparison.OrdinalIgnoreCase)) encoder = new TiffBitmapEncoder();
                if (sfd.FileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) encoder = new PngBitmapEncoder();

                if (null == encoder) return;

                encoder.Frames.Add(BitmapFrame.Create(bmpProcessed));

                try
                {
                    using (FileStream fs = new FileStream(sfd.FileName,
                    FileMode.Create))
                    {
                        encoder.Save(fs);
                        fs.Close();
                    }
                }
                catch (Exception)
                {
                    MessageBox.Show(TryFindResource("msgFileError") as String);
                }
            }
        }

        private void menuSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void buttonSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }


        /// <summary>
        /// Marks any input containing a non-digit as handled so it is dropped, which keeps the
        /// password numeric for ulong.TryParse.
        /// </summary>
        private void password_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {            
            Regex re = new Regex("[^0-9]+");

            e.Handled = re.IsMatch(e.Text);
        }

        /// <summary>
        /// Applies a region typed as x,y,w,h in reverse mode and decodes again. A negative x passes
        /// the check and gives rectMosaic a negative X, which makes MosaicToOrigin detect the
        /// region; for example, -1,0,0,0 requests detection.
        /// </summary>
        private void buttonSetRegion_Click(object sender, RoutedEventArgs e)
        {
            if (textMosaicRect.Text.Length > 0 && reverseMosaic == true)
            {
                string[] strs = textMosaicRect.Text.Split(',');
                if (strs.Length != 4) return;
                int x = 0;
                int y = 0;
                int w = 0;
                int h = 0;
                int.TryParse(strs[0], out x);
                int.TryParse(strs[1], out y);
                int.TryParse(strs[2], out w);
                int.TryParse(strs[3], out h);
                if (w < 0 || h < 0 || (x >= 0 && (y < 0 || w > bmpMosaic.PixelWidth - x || h > bmpMosaic.PixelHeight - y))) return;
                rectMosaic = new Rect(x, y, w, h);
                MosaicToOrigin();
            }
        }


        private void menuLanguageEnglish_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage(0);
        }

        private void menuLanguageChinese_Click(object sender, RoutedEventArgs e)
        {
            SetLanguage(1);
        }

        /// <summary>
        /// Replaces all merged application dictionaries with the English (0) or Chinese (1) one, so
        /// later TryFindResource calls return that language's strings. It also saves the choice for
        /// the next start. A negative index changes nothing.
        /// </summary>
        private void SetLanguage(int index)
        {
            if (index >= 0)
            {
                ResourceDictionary rd = new ResourceDictionary();
                switch (index)
                {
                    case 0:rd.Source = new Uri("Resources\\EN.xaml", UriKind.Relative);
                        break;
                    case 1:rd.Source = new Uri("Resources\\CN.xaml", UriKind.Relative);
                        break;
                }
                
                Application.Current.Resources.MergedDictionaries.Clear();
                Application.Current.Resources.MergedDictionaries.Add(rd);

                Settings.Default.languageIndex = index;
                Settings.Default.Save();
            }

        }

        private void menuAbout_Click(object sender, RoutedEventArgs e)
        {
            About about = new About();
            about.Show();
        }

        private void menuGetFullVersion_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://mosaic-tool.example/cn");
        }

        private void menuWeb_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(TryFindResource("website") as String);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the About window modally at load while the showAboutV1_0 setting is true.
            if (Settings.Default.showAboutV1_0)
            {
                About about = new About();
                about.ShowDialog();
            }
        }

        /// <summary>
        /// Each key release with a non-empty password reruns decoding in reverse mode with the
        /// digits typed so far, then updates the status hint.
        /// </summary>
        private void password_KeyUp(object sender, KeyEventArgs e)
        {
            if (password.Password.Length > 0)
            {
                if (reverseMosaic)
                {                    
                    MosaicToOrigin();
                    textStatus.Text = TryFindResource("msgEraseRegion") as String;
                }
                else
                {                    
                    textStatus.Text = TryFindResource("msgDrawRegion") as String;
                }
            }
        }
    }
}

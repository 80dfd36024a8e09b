/*
 * Shows a live camera preview in a WPF image, decodes barcodes from the frames in the background,
 * outlines them on an overlay canvas and raises OnBarcodeSearch. Create must run first, because it
 * sizes the bitmap and sets the dimensions used for decoding. The DirectShow sample grabber then
 * calls BufferCB on its streaming thread for each frame. For the YUY2 type, the frame goes to the
 * image through the UI dispatcher and, when the decoder is idle, into m_BarcodeBuf, which wakes
 * the loop started by DecodeBarcode. That loop counts how often each text is seen across frames
 * and reports only the text with the highest count above 2.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DirectShowLib;
using ZXing;

namespace MeldeRel
{
    /// <summary>
    /// BarcodePreview.xaml 的互動邏輯
    /// </summary>
    public partial class BarcodePreview : System.Windows.Controls.UserControl, ISampleGrabberCB
    {
        /// <summary>
        /// Chooses how BufferCB treats a frame: YUY2 buffers are used as raw 24-bit BGR pixels and
        /// decoded for barcodes, while MJPG buffers are decoded as compressed images for display
        /// only.
        /// </summary>
        public enum SampleTypes
        {
            YUY2,
            MJPG,
        }
        public delegate void BarcodeSearchDelegate(string data, byte[] raw);
        public System.Windows.Size ImageSize { get; set; }
        /// <summary>
        /// Preview bitmap, null until Create runs; BufferCB drops YUY2 frames while it is null, and
        /// the MJPG path replaces it with each decoded frame.
        /// </summary>
        WriteableBitmap m_Bmp;
        bool m_IsWriteableBitmap;
        /// <summary>
        /// Frame size after orientation, with width and height swapped for 90 and 270 degrees; the
        /// decoder reads m_BarcodeBuf at this size and the overlay scales result points by it.
        /// </summary>
        int m_Width;
        int m_Height;
        System.Windows.Forms.ScreenOrientation m_Rotate;
        SampleTypes m_SampleType;

        public BarcodePreview()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Maps each barcode text to a count of recent frames in which it was found; DecodeBarcode
        /// raises the count on hits, lowers it on misses and drops entries at zero.
        /// </summary>
        Dictionary<string, int> m_CheckBarcodes = new Dictionary<string, int>();

        IBarcodeReader reader = new BarcodeReader();

        Task m_TaskDecodeBarcode;
        /// <summary>
        /// Guards m_BarcodeBuf: BufferCB writes it only when TryEnter succeeds, and the decode loop
        /// holds the lock while reading it.
        /// </summary>
        object m_BarcodeBufLock = new object();
        /// <summary>
        /// Auto-reset, so several frames copied during one pass wake the loop only once, and it
        /// then reads whatever copy is in the buffer.
        /// </summary>
        System.Threading.AutoResetEvent m_NewBufEvent = new System.Threading.AutoResetEvent(false);
        byte[] m_BarcodeBuf;

        /// <summary>
        /// Landing buffer reused for every frame from the grabber, reallocated only when the buffer
        /// length changes.
        /// </summary>
        byte[] m_PreviewBuf;
        ScaleTransform m_ScaleTransform;

        /// <summary>
        /// Must run on the UI thread, since it creates the bitmap and assigns img.Source. Returns
        /// true in every case.
        /// </summary>
        public bool Create(int width, int height, SampleTypes sampletype, System.Windows.Forms.ScreenOrientation rotate, bool writeablebmp)
        {
            var ret = true;
            System.Diagnostics.Trace.WriteLine(reader.Options.ToString());
            System.Diagnostics.Trace.WriteLine($"AllowedEANExtensions:{reader.Options.AllowedEANExtensions}");
            m_SampleType = sampletype;
            m_IsWriteableBitmap = writeablebmp;
            if (m_Bmp != null)
            {
                if (m_Bmp.PixelWidth != width ||
                    m_Bmp.PixelHeight != height ||
                    m_Rotate != rotate)
                {
                    m_Bmp = null;
                }
            }
            // For Angle90 or Angle270, a 640 by 480 request gives a bitmap 480 wide and 640 high,
            // and m_Width 480, m_Height 640; Angle0 and Angle180 keep 640 by 480.
            switch (rotate)
            {
                case System.Windows.Forms.ScreenOrientation.Angle0:
                case System.Windows.Forms.ScreenOrientation.Angle180:
                    m_Bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null);
                    break;
                case System.Windows.Forms.ScreenOrientation.Angle90:
                case System.Windows.Forms.ScreenOrientation.Angle270:
                    m_Bmp = new WriteableBitmap(height, width, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null);
                    break;
            }

            switch (rotate)
            {
                case System.Windows.Forms.ScreenOrientation.Angle0:
                case System.Windows.Forms.ScreenOrientation.Angle180:
                    m_Width = width;
                    m_Height = height;
                    break;
                case System.Windows.Forms.ScreenOrientation.Angle90:
                case System.Windows.Forms.ScreenOrientation.Angle270:
                    m_Width = height;
                    m_Height = width;
                    break;
            }
            m_Rotate = rotate;

            img.Source = m_Bmp;
            return ret;
        }
        /// <summary>
        /// Sample-based grabber callback: here the sample is only released, and frame data is
        /// handled in BufferCB.
        /// </summary>
        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            Marshal.ReleaseComObject(pSample);
            return 0;
        }
        public event BarcodeSearchDelegate OnBarcodeSearch;
        /// <summary>
        /// Starts the background decode loop; BufferCB calls this whenever no loop task exists or
        /// the previous one has completed. Each pass waits for a new frame, decodes it under the
        /// lock, updates the counts and posts the drawing and reporting to the UI thread.
        /// </summary>
        void DecodeBarcode()
        {
            m_TaskDecodeBarcode = Task.Run(async () =>
            {
                while (true)
                {
                    m_NewBufEvent.WaitOne();
                    Monitor.Enter(m_BarcodeBufLock);
                    // Declared once per pass, so the UI callback queued below keeps this frame's
                    // results even after the next pass has started.
                    List<Result> drawinfo = new List<Result>();
                    try
                    {
                        // The buffer is read as BGR24 at m_Width by m_Height, so it is expected to
                        // hold m_Width * m_Height * 3 bytes.
                        var res = reader.DecodeMultiple(m_BarcodeBuf, m_Width, m_Height, RGBLuminanceSource.BitmapFormat.BGR24);

                        if (res != null)
                        {
                            foreach (var rs in res)
                            {
                                // Only these eleven formats are kept; any other format found is
                                // left out of both counting and drawing.
                                switch (rs.BarcodeFormat)
                                {
                                    case BarcodeFormat.AZTEC:
                                    case BarcodeFormat.CODE_128:
                                    case BarcodeFormat.CODABAR:
                                    case BarcodeFormat.CODE_93:
                                    case BarcodeFormat.CODE_39:
                                    case BarcodeFormat.EAN_13:
                                    case BarcodeFormat.EAN_8:
                                    case BarcodeFormat.ITF:
                                    case BarcodeFormat.QR_CODE:
                                    case BarcodeFormat.UPC_A:
                                    case BarcodeFormat.UPC_E:
                                        drawinfo.Add(rs);
                                        break;
                                }
                            }
                        }
                        if (drawinfo != null && drawinfo.Count > 0)
                        {
                            // Once any text is tracked, found texts count up and missing ones
                            // count down; a new text is not added until the dictionary has
                            // emptied.
                            if (m_CheckBarcodes.Count > 0)
                            {
                                foreach (var k in m_CheckBarcodes.Keys.Intersect(drawinfo.Select(x => x.Text)).ToList())
                                {
                                    // Growth stops at 4, because a count of 3 becomes 4 and 4
                                    // fails the test. From 4, four misses in a row remove the
                                    // text.
                                    if (m_CheckBarcodes[k] <= 3)
                                    {
                                        m_CheckBarcodes[k] += 1;
                                    }
                                }

                                foreach (var k in m_CheckBarcodes.Keys.Except(drawinfo.Select(x => x.Text)).ToList())
                                {
                                    m_CheckBarcodes[k] -= 1;
                                }
                            }
                            else
                            {
                                // With nothing tracked, each found text starts at 1 and reaches
                                // the reporting level of 3 after two more hits than misses.
                                foreach (var d in drawinfo)
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("{0} {1}", d.Text, d.BarcodeFormat));

                                    m_CheckBarcodes.Add(d.Text, 1);
                                }
                            }
                        }
                        else
                        {
                            // No accepted result in this frame, so every tracked count drops by
                            // one.
                            foreach (var k in m_CheckBarcodes.Keys.ToList())
                            {
                                if (m_CheckBarcodes.ContainsKey(k))
                                    m_CheckBarcodes[k] -= 1;
                            }
                        }


                        // Removal runs over a list copy, because the dictionary cannot change
                        // while it is being enumerated.
                        foreach (var k in m_CheckBarcodes.Where(x => x.Value <= 0).Select(x => x.Key).ToList())
                        {
                            m_CheckBarcodes.Remove(k);
                        }
                    }
                    catch (Exception err)
                    {
                        // Decode or counting failures are logged, and the loop goes on to the next
                        // frame.
                        System.Diagnostics.Trace.WriteLine(err.Message);
                        System.Diagnostics.Trace.WriteLine(err.StackTrace);
                    }
                    finally
                    {
                        // Released before the UI work, so BufferCB can copy the next frame while
                        // this one is being drawn.
                        Monitor.Exit(m_BarcodeBufLock);
                    }
                    // Read here, on the only thread that changes m_CheckBarcodes. With no count
                    // above 2, FirstOrDefault returns a default pair with a null Key, so no result
                    // matches and nothing is reported.
                    var maxBarcode = m_CheckBarcodes.Where(x => x.Value > 2).OrderByDescending(x => x.Value).FirstOrDefault().Key;
                    // Posted asynchronously so the loop does not wait for the UI thread.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Cleared on every pass, so outlines vanish as soon as a frame shows no
                        // reported barcode.
                        canvas.Children.Clear();
                        // Maps frame pixels to the displayed size: a frame 1280 wide shown 640
                        // wide gives scalex 0.5, so a point at x 400 is drawn at 200.
                        var scalex = img.ActualWidth / m_Width;
                        var scaley = img.ActualHeight / m_Height;

                        if (drawinfo != null)
                        {
                            foreach (var r in drawinfo)
                            {
                                // Only results carrying the top tracked text are reported and
                                // outlined; the handler runs once per such result, on the UI
                                // thread.
                                if (maxBarcode == r.Text)
                                {
                                    if (OnBarcodeSearch != null)
                                    {
                                        OnBarcodeSearch.Invoke(r.Text, r.RawBytes);
                                    }

                                    // Two points draw a line across a linear code, three or four
                                    // draw a polygon through them, and any other count is only
                                    // logged.
                                    if (r.ResultPoints.Length == 2)
                                    {
                                        Line l = new Line();
                                        l.Stroke = System.Windows.Media.Brushes.Red;
                                        l.StrokeThickness = 10;
                                        l.X1 = r.ResultPoints[0].X * scalex;
                                        l.Y1 = r.ResultPoints[0].Y * scaley;
                                        l.X2 = r.ResultPoints[1].X * scalex;
                                        l.Y2 = r.ResultPoints[1].Y * scaley;
                                        canvas.Children.Add(l);
                                    }
                                    else if (r.ResultPoints.Length == 3)
                                    {
                                        Polygon pg = new Polygon();
                                        foreach (var p in r.ResultPoints)
                                        {
                                            pg.Points.Add(new System.Windows.Point() { X = p.X * scalex, Y = p.Y * scaley });
                                        }
                                        pg.StrokeThickness = 10;
                                        pg.Stroke = System.Windows.Media.Brushes.Red;
                                        canvas.Children.Add(pg);
                                    }
                                    else if (r.ResultPoints.Length == 4)
                                    {
                                        Polygon pg = new Polygon();
                                        foreach (var p in r.ResultPoints)
                                        {
                                            pg.Points.Add(new System.Windows.Point() { X = p.X * scalex, Y = p.Y * scaley });
                                        }
                                        pg.StrokeThickness = 10;
                                        pg.Stroke = System.Windows.Media.Brushes.Red;
                                        canvas.Children.Add(pg);
                                    }
                                    else
                                    {
                                        foreach (var p in r.ResultPoints)
                                        {
                                            Trace.WriteLine($"x:{p.X} y:{p.Y}");
                                        }
                                    }


                                }
                            }
                        }
                    }));
                }
            });
        }
        /// <summary>
        /// Buffer-based grabber callback, run on the capture thread. The pointer is valid only
        /// during the call, so the bytes are copied out first. Returns 0 in every case.
        /// </summary>
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            {
                // Both buffers are reused and are reallocated only when the frame length changes.
                if (BufferLen > 0)
                {
                    if (m_PreviewBuf == null || m_PreviewBuf.Length != BufferLen)
                        m_PreviewBuf = new byte[BufferLen];

                    if (m_BarcodeBuf == null || m_BarcodeBuf.Length != BufferLen)
                        m_BarcodeBuf = new byte[BufferLen];
                }

                Marshal.Copy(pBuffer, m_PreviewBuf, 0, BufferLen);
                // The UI thread draws this frame later, by when the next one has overwritten
                // m_PreviewBuf, so it gets a copy of its own.
                var frame = (byte[])m_PreviewBuf.Clone();

                switch (m_SampleType)
                {
                    // The buffer is treated as 24-bit BGR pixels, both for decoding and for the
                    // bitmap.
                    case SampleTypes.YUY2:
                        // Frames arriving before Create has built the bitmap are dropped.
                        if (m_Bmp == null)
                            return 0;

                        if (m_ScaleTransform == null)
                        {
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                m_ScaleTransform = new ScaleTransform();
                                m_ScaleTransform.CenterX = 0.5;
                                m_ScaleTransform.CenterY = 0.5;
                                m_ScaleTransform.ScaleY = -1;
                            }));
                        }

                        // TryEnter does not block the capture thread: while a decode holds the
                        // lock, this frame is skipped for decoding but still shown.
                        if (Monitor.TryEnter(m_BarcodeBufLock))
                        {
                            m_PreviewBuf.CopyTo(m_BarcodeBuf, 0);
                            m_NewBufEvent.Set();
                            Monitor.Exit(m_BarcodeBufLock);
                        }

                        // On the first frame, the event is set before the loop exists; it stays
                        // signaled, so the new loop's first wait passes at once.
                        if (m_TaskDecodeBarcode == null || m_TaskDecodeBarcode.IsCompleted)
                        {
                            DecodeBarcode();
                        }
                        if (m_IsWriteableBitmap)
                        {
                            m_Bmp.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Waits up to one second for the back buffer and skips showing the frame if it
                    // cannot be locked. BufferLen bytes are written, so frames must match the
                    // bitmap's pixel data size.
                    if (m_Bmp.TryLock(new System.Windows.Duration(TimeSpan.FromSeconds(1))))
                    {
                        Marshal.Copy(frame, 0, m_Bmp.BackBuffer, BufferLen);
                        m_Bmp.AddDirtyRect(new System.Windows.Int32Rect(0, 0, m_Bmp.PixelWidth, m_Bmp.PixelHeight));
                        m_Bmp.Unlock();
                        img.InvalidateVisual();
                    }
                }));
                        }
                        else
                        {
                            // Builds a new image for each frame instead of writing into m_Bmp. The
                            // stride is three bytes per pixel, so a width of 640 gives rows of
                            // 1920 bytes. A size mismatch is caught and logged.
                            m_Bmp.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        img.Source = BitmapSource.Create(m_Bmp.PixelWidth, m_Bmp.PixelHeight, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, frame, m_Bmp.PixelWidth * 3);
                    }
                    catch (Exception exe)
                    {
                        System.Diagnostics.Trace.WriteLine(exe.Message);
                        System.Diagnostics.Trace.WriteLine(exe.StackTrace);
                    }
                }));
                        }
                        break;
                    case SampleTypes.MJPG:
                        // Decoded as a compressed image on the UI thread and shown; these frames
                        // never reach the barcode decoder, and m_Bmp becomes the latest decoded
                        // frame.
                        img.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            bi.StreamSource = new MemoryStream(frame, 0, BufferLen);
                            bi.EndInit();
                            m_Bmp = new WriteableBitmap(bi);
                            img.Source = m_Bmp;
                        }));
                        break;
                }



            }
            return 0;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}

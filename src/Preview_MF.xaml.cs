/*
 * User control that shows capture-engine preview frames in an Image through a WriteableBitmap.
 * Create must run first to size the bitmap for the frame size and rotation, and until then
 * OnSample drops every sample. OnSample runs on the capture callback thread and copies the first
 * buffer of each sample into a managed array. It then queues a copy of that array to the
 * dispatcher, which writes it into the bitmap's back buffer only when its byte count matches the
 * size Create computed.
 */
using MediaFoundation;
using MediaFoundation.Misc;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MeldeRel
{
    /// <summary>
    /// Preview_MF.xaml 的互動邏輯
    /// </summary>
    public partial class Preview_MF : System.Windows.Controls.UserControl, IMFCaptureEngineOnSampleCallback
    {
        #region Property
        private WriteableBitmap m_Bmp = null;
        private ScreenOrientation m_Rotate;
        /// <summary>
        /// Byte count Create expects per frame, at three bytes per Bgr24 pixel; it is 0 until
        /// Create has run, so no frame matches before then.
        /// </summary>
        private int m_BmpSize = 0;
        /// <summary>
        /// Staging array reused across samples, reallocated only when a sample's length differs
        /// from the previous one.
        /// </summary>
        private byte[] m_PreviewBuf;
        #endregion

        #region Function
        public Preview_MF()
        {
            InitializeComponent();
        }

        public bool Create(int width, int height, ScreenOrientation rotate)
        {
            // An existing bitmap is kept when width, height and rotation are unchanged, so
            // repeated calls with the same values do not replace the Image source.
            if (m_Bmp != null)
            {
                if (m_Bmp.PixelWidth != width || m_Bmp.PixelHeight != height || m_Rotate != rotate)
                {
                    m_Bmp = null;
                }
            }

            if (m_Bmp == null)
            {
                switch (rotate)
                {
                    case ScreenOrientation.Angle0:
                    case ScreenOrientation.Angle180:
                        Trace.WriteLine(string.Format("width:{0} height:{1} rotate:{2}", width, height, rotate));
                        m_Bmp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null);
                        break;
                    // For quarter turns the bitmap is built with width and height swapped; for
                    // example, a 640x480 frame at Angle90 gives a 480x640 bitmap.
                    case ScreenOrientation.Angle90:
                    case ScreenOrientation.Angle270:
                        Trace.WriteLine(string.Format("width:{0} height:{1} rotate:{2}", height, width, rotate));
                        m_Bmp = new WriteableBitmap(height, width, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null);
                        break;
                }

                Trace.WriteLine(string.Format("width:{0} height:{1} rotate:{2}", width, height, rotate));

                img.Source = m_Bmp;
                m_Rotate = rotate;
                // Counted from the unrotated size, since rotation does not change the pixel count:
                // 640x480 gives 921600 bytes.
                m_BmpSize = width * height * 3;
            }

            return true;
        }
        #endregion

        #region Struct/enum

        #endregion

        #region IMFCaptureEngineOnSampleCallback Members

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory", ExactSpelling = true)]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);
        private object m_Lock = new object();
        private bool m_WriteF = true;
        private IntPtr m_Tmp_IntPtr = IntPtr.Zero;

        private IMFSample m_Temp_Sample = null;
        private IMFMediaBuffer m_Temp_MFMediaBuffer = null;

        public HResult OnSample(IMFSample pSample)
        {
            if (pSample == null)
            {
                return HResult.S_OK;
            }

            if (m_Bmp == null)
            {
                return HResult.S_OK;
            }

            int totallength = 0;
            IMFMediaBuffer buffer = null;
            // Only buffer 0 is read, and its current length, not its capacity, sets how many bytes
            // are copied.
            pSample.GetBufferByIndex(0, out buffer);
            buffer.GetCurrentLength(out totallength);

            if (m_PreviewBuf == null || m_PreviewBuf.Length != totallength)
                m_PreviewBuf = new byte[totallength];

            IntPtr pbBuffer = IntPtr.Zero;
            int pcbMaxLength = 0;
            int pcbCurrentLength = 0;
            // If the lock fails the frame is skipped, but the buffer and sample are still released
            // below.
            if (buffer.Lock(out pbBuffer, out pcbMaxLength, out pcbCurrentLength) == HResult.S_OK)
            {
                Marshal.Copy(pbBuffer, m_PreviewBuf, 0, totallength);

                buffer.Unlock();

                // The bitmap belongs to the UI thread, so the write runs on the dispatcher. The
                // delegate gets a copy of this frame, as the next one overwrites or replaces
                // m_PreviewBuf before it runs.
                var frame = (byte[])m_PreviewBuf.Clone();
                this.Dispatcher.InvokeAsync(delegate()
                {
                    try
                    {
                        // Frames whose length differs from m_BmpSize are dropped, and TryLock
                        // waits at most 500 ms for the back buffer before dropping the frame.
                        if (m_BmpSize == totallength && m_Bmp.TryLock(new Duration(TimeSpan.FromMilliseconds(500))))
                        {
                            Marshal.Copy(frame, 0, m_Bmp.BackBuffer, frame.Length);
                            // Marks the whole bitmap as changed so WPF redraws all of it after
                            // Unlock.
                            m_Bmp.AddDirtyRect(new Int32Rect(0, 0, m_Bmp.PixelWidth, m_Bmp.PixelHeight));
                            m_Bmp.Unlock();
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex.Message);
                        Trace.WriteLine(ex.StackTrace);
                    }
                });
            }

            // Releases the buffer taken by GetBufferByIndex and then the sample; each return in
            // this method gives S_OK, so the engine gets no error code from this callback.
            COMBase.SafeRelease(buffer);
            COMBase.SafeRelease(pSample);
            return HResult.S_OK;
        }
        #endregion
    }
}

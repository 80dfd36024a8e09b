/*
 * Runs a full-screen camera window. It detects the device model from the BIOS product name, opens
 * the chosen camera through m_WebCam_, and places the preview, barcode overlay, thumbnail and
 * record clock for each model and screen orientation. It also handles the photo, video, GPS,
 * flash, barcode and settings buttons. The camera is switched only inside OpenCamera, which stops
 * any recording, closes the camera, recomputes rotation and layout, fills a SwitchData with sizes
 * (GetSize) and an output target (GetBarcodeMode), then switches and reveals the matching view
 * (ShowBarcodeMode). m_MainUI is the shared state bound to the XAML, and its IsBusy flag gates the
 * buttons while a switch, photo or record toggle is in progress. Photos may get a GPS text stamp,
 * videos get a first-frame thumbnail through Media Foundation, and decoded barcodes become mail,
 * browser or copy actions that expire after ten seconds.
 */
using MeldeRel.Define;
using MeldeRel.GPS;
using MeldeRel.UIData;
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.ReadWrite;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MeldeRel
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {

        #region Variable

        /// <summary>
        /// Shared view model, set as DataContext in Window_Loaded and read or written by most
        /// handlers. Its IsBusy flag keeps a second camera switch, photo or record toggle from
        /// starting while one is still in flight.
        /// </summary>
        private CMainUI m_MainUI;
        /// <summary>
        /// Win32 keyboard injection, used only by ScreenLockRotate to send a two-key chord.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);
        /// <summary>
        /// Win32 flag values for keybd_event: 1 marks the key as extended and 2 makes the call a
        /// key release. They are OR-ed together (3) to release the extended key.
        /// </summary>
        private const int KEYEVENTF_EXTENDEDKEY = 1;
        private const int KEYEVENTF_KEYUP = 2;
        /// <summary>
        /// Shutter and record sounds, built from pack resources on a worker thread in
        /// Window_Loaded. Both are played with PlaySync, which blocks the UI thread until the sound
        /// ends.
        /// </summary>
        private SoundPlayer m_SoundPlayer_Snap;
        private SoundPlayer m_SoundPlayer_Record;
        /// <summary>
        /// Camera wrapper. Its SwitchData carries the current camera name, mode, sizes and output
        /// target between calls; the mode, settings and camera-cycle handlers edit it and pass it
        /// back to OpenCamera.
        /// </summary>
        private CWebCam_ m_WebCam_ = new CWebCam_();
        /// <summary>
        /// Serial GPS reader opened by InitGPS. Its Data.State decides whether a photo gets a
        /// coordinate stamp.
        /// </summary>
        private CSerialGPS m_SerialGPS = new CSerialGPS();
        /// <summary>
        /// Windows Forms overlay over windowsformshost_mf. It is created on the first OpenCamera
        /// and rebuilt on each later one, and its child window handle is the video target whenever
        /// the barcode preview is not used.
        /// </summary>
        private WindowsFormHostOverlayWF picture_mf;
        /// <summary>
        /// Created on the first recording and reused afterwards; ticks every 300 ms to refresh the
        /// elapsed-time text.
        /// </summary>
        private DispatcherTimer m_Timer_Record;
        /// <summary>
        /// Compared by exact double equality in GetSize. 16.0 / 9 and, for example, 1920.0 / 1080
        /// round to this same double, so any exact 16:9 capture size matches.
        /// </summary>
        private double AspectRatio_16_9 = 1.7777777777777777;
        private double AspectRatio_4_3 = 1.3333333333333333;
        /// <summary>
        /// Full path of the latest photo or video. StopRecord builds the thumbnail from it and the
        /// thumbnail click opens it; it stays empty until the first capture.
        /// </summary>
        private string m_LastTake = "";
        /// <summary>
        /// DateTime.MinValue means no recording clock is running, and the tick handler does nothing
        /// while the field holds that value.
        /// </summary>
        private DateTime m_RecordStartTime = DateTime.MinValue;
        /// <summary>
        /// Set when the rotation-lock chord was sent at record start. StopRecord then sends the
        /// chord once more and clears the flag, so the presses stay paired.
        /// </summary>
        private bool m_LockScreen = false;
        /// <summary>
        /// One-second timer that hides a barcode message ten seconds after its OpenTime; created
        /// when the first code is decoded.
        /// </summary>
        private DispatcherTimer m_Timer_CloseBarcodeMsg;
        /// <summary>
        /// Members have no explicit values, so they are numbered 0 to 7 in declaration order, and
        /// ControlLED sends exactly those integers as command-line arguments. Reordering or
        /// inserting a member changes what the helper receives.
        /// </summary>
        private enum Operations
        {
            Sunplus_Init_5M,
            Sunplus_Init_8M,
            Sunplus_Flash_Auto,
            Sunplus_Flash_Off,
            Sunplus_Flash_Force,
            Sunplus_Torch_On,
            Sunplus_Torch_Off,
            Sunplus_UnInit,
        }

        /// <summary>
        /// Flag values for GetAutoRotationState. The record handler compares the whole value with
        /// AR_ENABLED (0), so any set bit, alone or combined with others, counts as not enabled.
        /// </summary>
        public enum tagAR_STATE
        {
            AR_ENABLED = 0,
            AR_DISABLED = 1,
            AR_SUPPRESSED = 2,
            AR_REMOTESESSION = 4,
            AR_MULTIMON = 8,
            AR_NOSENSOR = 16,
            AR_NOT_SUPPORTED = 32,
            AR_DOCKED = 64,
            AR_LAPTOP = 128,
        }

        /// <summary>
        /// Win32 call that fills in the auto-rotation state; its bool result is not read.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool GetAutoRotationState(out tagAR_STATE data);
        #endregion Variable

        /// <summary>
        /// Subscribes to static system events for the window's lifetime: a display change reopens
        /// the camera, and a suspend stops a recording.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        /// <summary>
        /// Only the Suspend mode is acted on; resume and other modes are ignored. The stop goes
        /// through StopRecord, the same path the record button uses, so the clock, thumbnail and
        /// rotation lock are handled as well.
        /// </summary>
        private async void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            var mode = e.Mode;

            if (mode == Microsoft.Win32.PowerModes.Suspend)
            {
                if (m_MainUI.IsRecording == true)
                {
                    await StopRecord();
                }
            }
        }

        /// <summary>
        /// A resolution or rotation change invalidates the hard-coded layout, so the camera is
        /// reopened with its current SwitchData. OpenCamera reads the new orientation through
        /// GetScreenAngle and places every control again.
        /// </summary>
        private void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
        {
            OpenCamera(m_WebCam_.SwitchData, true);
        }

        #region GetVideoSnapshot

        /// <summary>
        /// Decodes the first video frame of a file into a WPF bitmap. Media Foundation is asked for
        /// RGB32 output, which it can deliver because video processing is enabled on the reader.
        /// The locked buffer is copied into a managed array and wrapped as Bgr32. StopRecord calls
        /// this inside try/catch, so a file without a readable frame leaves the previous thumbnail
        /// in place.
        /// </summary>
        private BitmapSource GetVideoSnapshot(string filename)
        {

            IMFAttributes attributes = MediaFoundation.MF.CreateAttributes(1);
            // Lets the source reader insert a converter, so a compressed or YUV stream can come
            // out as RGB32 below.
            attributes.SetUINT32(MFAttributesClsid.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1);

            IMFSourceReader reader = null;
            MediaFoundation.MF.CreateSourceReaderFromURL(filename, attributes, out reader);


            IMFMediaType type = MediaFoundation.MF.CreateMediaType();
            type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);
            type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.RGB32);
            // -4 addresses the first video stream. The requested type names only the major type
            // and subtype, so the reader keeps the native frame size.
            reader.SetCurrentMediaType(-4, null, type);

            reader.SetStreamSelection(-4, true); //MF_SOURCE_READER_FIRST_VIDEO_STREAM

            IMFMediaType actualType;
            // The actual type is read back after negotiation because only it holds the frame size
            // used for the stride and the bitmap dimensions.
            reader.GetCurrentMediaType(-4, out actualType);//MF_SOURCE_READER_FIRST_VIDEO_STREAM


            int width = 0;
            int height = 0;
            MFExtern.MFGetAttributeSize(actualType, MFAttributesClsid.MF_MT_FRAME_SIZE, out width, out height);

            IMFSample sample;
            long timestamp;
            int streamIndex;
            MF_SOURCE_READER_FLAG dwFlags;
            // Flags 0 requests a plain synchronous read. The call returns the next sample, which
            // here is the first frame of the stream.
            reader.ReadSample(-4, 0, out streamIndex, out dwFlags, out timestamp, out sample);//MF_SOURCE_READER_FIRST_VIDEO_STREAM

            IMFMediaBuffer buffer;
            // A sample can hold several buffers; merging them gives one pointer that a single
            // Marshal.Copy can read.
            sample.ConvertToContiguousBuffer(out buffer);

            IntPtr pointer;
            int maxLength;
            int currentLength;
            buffer.Lock(out pointer, out maxLength, out currentLength);


            // maxLength bytes are copied, and BitmapSource.Create below reads stride × height of
            // them. For example, 1280 × 720 needs 5120 × 720 = 3,686,400 bytes.
            byte[] data = new byte[maxLength];
            Marshal.Copy(pointer, data, 0, maxLength);
            // The copy is all that is kept, so the reader lets the file go here.
            buffer.Unlock();
            COMBase.SafeRelease(buffer);
            COMBase.SafeRelease(sample);
            COMBase.SafeRelease(actualType);
            COMBase.SafeRelease(type);
            COMBase.SafeRelease(reader);
            COMBase.SafeRelease(attributes);
            // The stride is width × 4 because Bgr32 has four bytes per pixel. At 96 DPI one image
            // pixel equals one WPF unit.
            return BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, data, width * 4);
        }

        #endregion GetVideoSnapshot
        /// <summary>
        /// Startup sequence. It builds the view model once, resets the flash to auto, loads sounds
        /// and GPS in the background, picks the device model from the BIOS product name, fills the
        /// rear photo size list to match the cameras found, and opens the last used camera.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model and the error subscription are created only on the first Loaded
            // event; the steps after this block run on every one.
            if (m_MainUI == null)
            {
                m_WebCam_.OnErrorInfo += M_WebCam__OnErrorInfo;

                m_MainUI = new CMainUI();
                // Settings come from setting.txt in the working directory, the same file that the
                // save, camera-cycle and white-balance handlers write.
                m_MainUI.Setting = Setting.CSetting.Open("setting.txt");
                DataContext = m_MainUI;
            }

            // The flash is set to auto before any camera is opened. ControlLED returns at once if
            // the helper executable is absent.
            ControlLED(new List<Operations> { Operations.Sunplus_Flash_Auto });
            // Sounds and GPS start off the UI thread. GPS switched off shows the Fail state; the
            // GPS button sets it too.
            Task.Run(() =>
            {
                var tmp = Application.GetResourceStream(new Uri("pack://application:,,,/Sound/snap.wav", UriKind.Absolute));
                m_SoundPlayer_Snap = new SoundPlayer(tmp.Stream);
                tmp = Application.GetResourceStream(new Uri("pack://application:,,,/Sound/VideoButton.wav", UriKind.Absolute));
                m_SoundPlayer_Record = new SoundPlayer(tmp.Stream);


                try
                {
                    if (m_MainUI.Setting.IsEnableGPS == true)
                    {
                        InitGPS();
                    }
                    else
                    {
                        m_MainUI.GPSState = (int)CSerialGPS.States.Fail;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    Trace.WriteLine(ex.StackTrace);
                }
            });

            // The BIOS product name in the registry decides DeviceModes, which every layout,
            // settings and torch switch later branches on.
            var biosKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var biosVer = biosKey.GetValue("SystemProductName").ToString();
            Trace.WriteLine("getBiosVer:" + biosVer);

            // The substring matches are tried in this order, and a name matching none of them
            // falls back to PX501, so an unknown machine gets that layout. Every model except
            // PM311 gets a transparent thumbnail background.
            if (biosVer.Contains("PM-311B"))
            {
                m_MainUI.DeviceMode = DeviceModes.PM311;
            }
            else if (biosVer.Contains("PM-521"))
            {
                m_MainUI.DeviceMode = DeviceModes.PM521;
                border_tasksnapshot.Background = Brushes.Transparent;
            }
            else if (biosVer.Contains("Luna 3"))
            {
                m_MainUI.DeviceMode = DeviceModes.Luna3;
                border_tasksnapshot.Background = Brushes.Transparent;
            }
            else
            {
                m_MainUI.DeviceMode = DeviceModes.PX501;
                border_tasksnapshot.Background = Brushes.Transparent;
            }
            Trace.WriteLine(string.Format("DeviceMode:{0} {1}", m_MainUI.DeviceMode, biosVer));
            biosKey.Close();
            biosKey.Dispose();




            // The camera names drive two choices: which rear photo size list is used (the 8M list
            // when any name contains "8M", otherwise the 5M list) and which camera opens first.
            var names = m_WebCam_.GetAllCamera();

            foreach (var item in names)
            {
                Trace.WriteLine(item);
            }

            if (names.Any(x => x.Contains("8M")) == true)
            {
                // GetSize reads rear photo sizes from this UI copy, indexed by
                // Setting.RearSizes_Photo_Index, so the list chosen here decides which size that
                // index picks.
                foreach (var item in m_MainUI.Setting.RearSizes_Photo)
                {
                    m_MainUI.RearSizes_Photo.Add(item);
                }

            }
            else
            {
                foreach (var item in m_MainUI.Setting.RearSizes_Photo_5M)
                {
                    m_MainUI.RearSizes_Photo.Add(item);
                }
            }

            // The saved camera is kept only if it still exists; otherwise the first listed one is
            // used. With no cameras at all the saved name stays, and OpenCamera later skips the
            // switch because its own list is empty.
            var last_name = m_MainUI.Setting.Last_CameraName;
            if (names.Count > 0 && names.Contains(last_name) == false)
            {
                last_name = names[0];
            }
            // The camera type is inferred from the name alone: any name containing "Front" is
            // front, and all others are rear.
            m_MainUI.CameraType = last_name.Contains("Front") ? CameraTypes.Front : CameraTypes.Rear;//rear 1

            // Width and Height are placeholders here; GetSize inside OpenCamera replaces them from
            // the settings before the switch.
            var sd = new SwitchData { CameraName = last_name, SwitchMode = SwitchModes.Photo, Width = 640, Height = 480, RotateAngle = System.Windows.Forms.SystemInformation.ScreenOrientation };

            try
            {
                // OpenCamera is async void, so this try only catches what it throws before its
                // first await. Later failures are logged inside OpenCamera itself.
                OpenCamera(sd, true);
                // White balance is applied only for the rear camera on PM311.
                if (m_MainUI.CameraType == CameraTypes.Rear && m_MainUI.DeviceMode == DeviceModes.PM311)
                {
                    m_WebCam_.SetWhiteBalanceAsync(m_MainUI.Setting.WhiteBalance);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
        }
        private void M_WebCam__OnErrorInfo(string err)
        {
        }

        /// <summary>
        /// Corrects the reported orientation using the primary monitor's actual shape. Angles 0 and
        /// 180 are expected to be landscape and 90 and 270 portrait; when the shape contradicts the
        /// reported angle, the angle moves one step forward (0→90, 90→180, 180→270, 270→0).
        /// Example: Angle0 reported on a 1080 × 1920 screen has Height &gt; Width, so Angle90 is
        /// returned. A square screen keeps the reported angle.
        /// </summary>
        private System.Windows.Forms.ScreenOrientation GetScreenAngle()
        {
            var orientation = System.Windows.Forms.SystemInformation.ScreenOrientation;
            var size = System.Windows.Forms.SystemInformation.PrimaryMonitorSize;
            Trace.WriteLine(string.Format("orientation:{0} PrimaryMonitorSize Width:{1} Height:{2}", orientation, size.Width, size.Height));
            switch (orientation)
            {
                case System.Windows.Forms.ScreenOrientation.Angle0://橫向
                    if (size.Height > size.Width)
                    {
                        orientation = System.Windows.Forms.ScreenOrientation.Angle90;
                    }
                    break;
                case System.Windows.Forms.ScreenOrientation.Angle90: //直向
                    if (size.Width > size.Height)
                    {
                        orientation = System.Windows.Forms.ScreenOrientation.Angle180;
                    }
                    break;
                case System.Windows.Forms.ScreenOrientation.Angle180://橫向
                    if (size.Height > size.Width)
                    {
                        orientation = System.Windows.Forms.ScreenOrientation.Angle270;
                    }
                    break;
                case System.Windows.Forms.ScreenOrientation.Angle270://直向
                    if (size.Width > size.Height)
                    {
                        orientation = System.Windows.Forms.ScreenOrientation.Angle0;
                    }
                    break;
            }
            return orientation;
        }
        /// <summary>
        /// Central reopen path, and the order matters. It stops any recording, hides the overlay,
        /// closes the camera, reads the orientation, places all controls for the model and
        /// orientation, scales the Forms host for DPI and rebuilds its child. Only then does it
        /// size the SwitchData and choose its output ahead of SwitchAsync. IsBusy is held for the
        /// whole run and cleared in finally.
        /// </summary>
        private async void OpenCamera(SwitchData sd, bool changelayout = false)
        {
            Trace.WriteLine($"OpenCamera 1");
            m_MainUI.IsBusy = true;
            var sw = Stopwatch.StartNew();

            try
            {
                // Clearing Data lets a barcode that was on screen be recognised again after the
                // switch, because the search handler ignores a code equal to Data.
                m_MainUI.BarcodeUI.Data = "";
                m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.None;
                if (m_MainUI.IsRecording == true)
                {
                    await StopRecord();
                }
                if (picture_mf != null)
                {
                    picture_mf.Visible(false);
                }
                await m_WebCam_.CloseAsync();

                // The rotation is stored before the layout because both the canvas choice below
                // and sd.RotateAngle, and through it the barcode preview, depend on it.
                m_MainUI.Rotate = GetScreenAngle();

                // All six model/orientation backgrounds are hidden first so the switch below shows
                // exactly one. An orientation matching no case leaves all of them hidden.
                canvas_pm521_l.Visibility = Visibility.Collapsed;
                canvas_pm521_p.Visibility = Visibility.Collapsed;
                canvas_pm311_l.Visibility = Visibility.Collapsed;
                canvas_pm311_p.Visibility = Visibility.Collapsed;
                canvas_luna3_l.Visibility = Visibility.Collapsed;
                canvas_luna3_p.Visibility = Visibility.Collapsed;

                switch (m_MainUI.Rotate)
                {
                    case System.Windows.Forms.ScreenOrientation.Angle0:
                    case System.Windows.Forms.ScreenOrientation.Angle180://橫向
                        switch (m_MainUI.DeviceMode)
                        {
                            case DeviceModes.PM311:
                                {
                                    canvas_pm311_l.Visibility = Visibility.Visible;
                                    // Centres the preview in an 870-unit wide area: (870 − 700) /
                                    // 2 = 85.
                                    int barcodeleft = (870 - 700) / 2;
                                    int barcodetop = 11;
                                    double w_width = 700;
                                    double w_height = 515;
                                    barcodePreview.Width = w_width;
                                    barcodePreview.Height = w_height;
                                    Canvas.SetLeft(barcodePreview, barcodeleft);
                                    Canvas.SetTop(barcodePreview, barcodetop);


                                    windowsformshost_mf.Width = w_width;
                                    windowsformshost_mf.Height = w_height;
                                    Canvas.SetLeft(windowsformshost_mf, barcodeleft);
                                    Canvas.SetTop(windowsformshost_mf, barcodetop);

                                    border_tasksnapshot.Width = 133;
                                    border_tasksnapshot.Height = 100;
                                    Canvas.SetLeft(border_tasksnapshot, 865 - 69);
                                    Canvas.SetTop(border_tasksnapshot, 11);

                                    border_barcodemsg.Width = 500;
                                    border_barcodemsg.Height = 500;

                                    // Centres the message box over the preview: 85 + (700 − 500) /
                                    // 2 = 185 from the left and 11 + (515 − 500) / 2 = 18.5 from
                                    // the top.
                                    Canvas.SetLeft(border_barcodemsg, barcodeleft + (w_width - border_barcodemsg.Width) / 2);
                                    Canvas.SetTop(border_barcodemsg, barcodetop + (w_height - border_barcodemsg.Height) / 2);

                                    Canvas.SetLeft(textblock_recordtime, 910 - 7);
                                    Canvas.SetTop(textblock_recordtime, 549 - 19);
                                }
                                break;
                            // PX501 shares PM521's canvas and coordinates in both orientations.
                            case DeviceModes.PM521:
                            case DeviceModes.PX501:
                                {
                                    canvas_pm521_l.Visibility = Visibility.Visible;
                                    int barcodeleft = 241;
                                    int barcodetop = 244;
                                    int barcodew = 1280;
                                    int barcodeh = 720;

                                    barcodePreview.Width = barcodew;
                                    barcodePreview.Height = barcodeh;
                                    Canvas.SetLeft(barcodePreview, barcodeleft);
                                    Canvas.SetTop(barcodePreview, barcodetop);

                                    windowsformshost_mf.Width = barcodew;
                                    windowsformshost_mf.Height = barcodeh;
                                    Canvas.SetLeft(windowsformshost_mf, barcodeleft);
                                    Canvas.SetTop(windowsformshost_mf, barcodetop);

                                    border_tasksnapshot.Width = 165;
                                    border_tasksnapshot.Height = 125;
                                    Canvas.SetLeft(border_tasksnapshot, 1555);
                                    Canvas.SetTop(border_tasksnapshot, 205);

                                    border_barcodemsg.Width = 600;
                                    border_barcodemsg.Height = 600;

                                    // Centred over the preview: 241 + (1280 − 600) / 2 = 581 from
                                    // the left and 244 + (720 − 600) / 2 = 304 from the top.
                                    Canvas.SetLeft(border_barcodemsg, barcodeleft + (barcodew - border_barcodemsg.Width) / 2);
                                    Canvas.SetTop(border_barcodemsg, barcodetop + (barcodeh - border_barcodemsg.Height) / 2);

                                    Canvas.SetLeft(textblock_recordtime, 241);
                                    Canvas.SetTop(textblock_recordtime, 190);
                                }
                                break;
                            case DeviceModes.Luna3:
                                {
                                    canvas_luna3_l.Visibility = Visibility.Visible;
                                    int barcodeleft = 43;
                                    int barcodetop = 38;
                                    // The size comes from edge coordinates: 1090 − 43 = 1047 wide
                                    // and 683 − 38 = 645 high. The message box therefore lands at
                                    // 43 + 223.5 = 266.5 from the left and 38 + 22.5 = 60.5 from
                                    // the top.
                                    int barcodew = 1090 - 43;
                                    int barcodeh = 683 - 38;

                                    barcodePreview.Width = barcodew;
                                    barcodePreview.Height = barcodeh;
                                    Canvas.SetLeft(barcodePreview, barcodeleft);
                                    Canvas.SetTop(barcodePreview, barcodetop);

                                    windowsformshost_mf.Width = barcodew;
                                    windowsformshost_mf.Height = barcodeh;
                                    Canvas.SetLeft(windowsformshost_mf, barcodeleft);
                                    Canvas.SetTop(windowsformshost_mf, barcodetop);

                                    border_tasksnapshot.Width = 134;
                                    border_tasksnapshot.Height = 96;
                                    Canvas.SetLeft(border_tasksnapshot, 1115);
                                    Canvas.SetTop(border_tasksnapshot, 55);

                                    border_barcodemsg.Width = 600;
                                    border_barcodemsg.Height = 600;

                                    Canvas.SetLeft(border_barcodemsg, barcodeleft + (barcodew - border_barcodemsg.Width) / 2);
                                    Canvas.SetTop(border_barcodemsg, barcodetop + (barcodeh - border_barcodemsg.Height) / 2);



                                    Canvas.SetLeft(textblock_recordtime, 241);
                                    Canvas.SetTop(textblock_recordtime, 190);
                                }
                                break;
                        }

                        break;
                    case System.Windows.Forms.ScreenOrientation.Angle90:
                    case System.Windows.Forms.ScreenOrientation.Angle270://直向
                        switch (m_MainUI.DeviceMode)
                        {
                            case DeviceModes.PM311:
                                {
                                    Trace.WriteLine($"PM311B 90 270");
                                    canvas_pm311_p.Visibility = Visibility.Visible;
                                    int barcodeleft = 40;
                                    int barcodetop = 115;

                                    var w_width = 516;
                                    var w_height = 698;
                                    barcodePreview.Width = w_width;
                                    barcodePreview.Height = w_height;
                                    Canvas.SetLeft(barcodePreview, barcodeleft);
                                    Canvas.SetTop(barcodePreview, barcodetop);

                                    windowsformshost_mf.Width = w_width;
                                    windowsformshost_mf.Height = w_height;
                                    Canvas.SetLeft(windowsformshost_mf, barcodeleft);
                                    Canvas.SetTop(windowsformshost_mf, barcodetop);

                                    border_tasksnapshot.Width = 102;
                                    border_tasksnapshot.Height = 133;
                                    Canvas.SetLeft(border_tasksnapshot, barcodeleft + 1);
                                    Canvas.SetTop(border_tasksnapshot, 839);

                                    border_barcodemsg.Width = 500;
                                    border_barcodemsg.Height = 500;

                                    // Centred over the preview: 40 + (516 − 500) / 2 = 48 from the
                                    // left and 115 + (698 − 500) / 2 = 214 from the top.
                                    Canvas.SetLeft(border_barcodemsg, barcodeleft + (w_width - border_barcodemsg.Width) / 2);
                                    Canvas.SetTop(border_barcodemsg, barcodetop + (w_height - border_barcodemsg.Height) / 2);

                                    Canvas.SetLeft(textblock_recordtime, 450);
                                    Canvas.SetTop(textblock_recordtime, 955);
                                }
                                break;
                            case DeviceModes.PM521:
                            case DeviceModes.PX501:
                                {
                                    canvas_pm521_p.Visibility = Visibility.Visible;
                                    // Portrait mode uses the landscape 1280 × 720 area turned on
                                    // its side.
                                    barcodePreview.Width = 720;
                                    barcodePreview.Height = 1280;
                                    var left = 186;
                                    var top = 321;
                                    Canvas.SetLeft(barcodePreview, left);
                                    Canvas.SetTop(barcodePreview, top);

                                    var w = 720;
                                    var h = 1280;
                                    windowsformshost_mf.Width = w;
                                    windowsformshost_mf.Height = h;

                                    Canvas.SetLeft(windowsformshost_mf, left);
                                    Canvas.SetTop(windowsformshost_mf, top);

                                    border_tasksnapshot.Width = 125;
                                    border_tasksnapshot.Height = 165;
                                    Canvas.SetLeft(border_tasksnapshot, 120);
                                    Canvas.SetTop(border_tasksnapshot, 1630);

                                    // These fixed values equal the centred position computed
                                    // below, 186 + (720 − 600) / 2 = 246 and 321 + (1280 − 600) /
                                    // 2 = 661, so the result is the same either way.
                                    Canvas.SetLeft(border_barcodemsg, 246);
                                    Canvas.SetTop(border_barcodemsg, 661);
                                    border_barcodemsg.Width = 600;
                                    border_barcodemsg.Height = 600;

                                    Canvas.SetLeft(border_barcodemsg, left + (w - border_barcodemsg.Width) / 2);
                                    Canvas.SetTop(border_barcodemsg, top + (h - border_barcodemsg.Height) / 2);
                                }
                                break;
                            case DeviceModes.Luna3:
                                {
                                    canvas_luna3_p.Visibility = Visibility.Visible;
                                    int barcodeleft = 60;
                                    int barcodetop = 140;
                                    int barcodew = 737 - 60;
                                    int barcodeh = 1070 - 140;

                                    barcodePreview.Width = barcodew;
                                    barcodePreview.Height = barcodeh;
                                    Canvas.SetLeft(barcodePreview, barcodeleft);
                                    Canvas.SetTop(barcodePreview, barcodetop);

                                    windowsformshost_mf.Width = barcodew;
                                    windowsformshost_mf.Height = barcodeh;
                                    Canvas.SetLeft(windowsformshost_mf, barcodeleft);
                                    Canvas.SetTop(windowsformshost_mf, barcodetop);

                                    border_tasksnapshot.Width = 100;
                                    border_tasksnapshot.Height = 130;
                                    Canvas.SetLeft(border_tasksnapshot, 141);
                                    Canvas.SetTop(border_tasksnapshot, 1096);

                                    // The centred placement below replaces these values. For a 677
                                    // × 930 preview the box lands at 60 + 38.5 = 98.5 from the
                                    // left and 140 + 165 = 305 from the top.
                                    Canvas.SetLeft(border_barcodemsg, 246);
                                    Canvas.SetTop(border_barcodemsg, 661);
                                    border_barcodemsg.Width = 600;
                                    border_barcodemsg.Height = 600;

                                    Canvas.SetLeft(border_barcodemsg, barcodeleft + (barcodew - border_barcodemsg.Width) / 2);
                                    Canvas.SetTop(border_barcodemsg, barcodetop + (barcodeh - border_barcodemsg.Height) / 2);

                                }
                                break;
                        }
                        break;
                    default:
                        break;
                }



                // The Forms host is sized in device pixels: dividing by the DPI scale makes WPF
                // draw it at exactly the numbers above. At 150% (M11 = 1.5), a width of 1280
                // becomes 853.33 units, which covers 1280 physical pixels. barcodePreview is not
                // scaled and stays in WPF units.
                var source = PresentationSource.FromVisual(this);
                var matrix = source.CompositionTarget.TransformToDevice;
                windowsformshost_mf.Width = windowsformshost_mf.Width / matrix.M11;
                windowsformshost_mf.Height = windowsformshost_mf.Height / matrix.M22;


                // The overlay wraps the host only once. ReBuildChild then supplies a fresh child
                // window on every reopen, and GetBarcodeMode may hand that window's handle to the
                // camera.
                if (picture_mf == null)
                {
                    picture_mf = new WindowsFormHostOverlayWF(windowsformshost_mf);
                }

                picture_mf.ReBuildChild();

                var name_list = m_WebCam_.GetAllCamera();

                // With no camera attached the whole switch is skipped and only the layout changes.
                if (name_list.Count > 0)
                {
                    // The camera type is derived from the saved name (or from the first camera if
                    // that name is gone), not from sd.CameraName.
                    var camera_name = m_MainUI.Setting.Last_CameraName;


                    if (name_list.Contains(camera_name) == false)
                    {
                        camera_name = name_list[0];
                    }
                    m_MainUI.CameraType = camera_name.Contains("Front") ? CameraTypes.Front : CameraTypes.Rear;
                    sd.RotateAngle = m_MainUI.Rotate;
                    // GetSize must run before GetBarcodeMode, because it sets Width_Preview and
                    // Height_Preview, which barcodePreview.Create uses.
                    GetSize(sd);
                    GetBarcodeMode(sd);
                    var result = await m_WebCam_.SwitchAsync(sd, TimeSpan.FromMilliseconds(33));
                    // On failure the user is told and the method returns inside try, so finally
                    // still clears IsBusy. The timing trace at the end is skipped, and
                    // ShowBarcodeMode is not called, so both outputs stay hidden as GetBarcodeMode
                    // left them.
                    if (result == false)
                    {
                        MessageBox.Show(this, "Open camera fail");
                        return;
                    }
                    ShowBarcodeMode(sd);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("OpenCamera " + ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
            finally
            {
                m_MainUI.IsBusy = false;
            }
            sw.Stop();
            Trace.WriteLine($"OpenCamera ms:{sw.ElapsedMilliseconds}");
        }
        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription, even though this
        /// runs from both startup and the GPS button. The port name is fixed.
        /// </summary>
        private void InitGPS()
        {
            m_SerialGPS.OnChange -= M_SerialGPS_OnChange;
            m_SerialGPS.OnChange += M_SerialGPS_OnChange;
            m_SerialGPS.Open("COM3");
        }

        /// <summary>
        /// Dispatcher.Invoke runs the update on the UI thread and blocks the calling thread until
        /// it finishes, so the bound GPSState changes on the thread that owns the window.
        /// </summary>
        private void M_SerialGPS_OnChange(CSerialGPS.GPSData data)
        {
            Dispatcher.Invoke(() =>
            {
                m_MainUI.GPSState = (int)data.State;
            });
        }
        /// <summary>
        /// Chooses where frames go before the switch. The rear camera in photo mode feeds a sample
        /// callback (barcodePreview, YUY2 at the preview size and rotation) and gets no window
        /// handle; every other combination renders into the Forms child window. Both views are
        /// hidden here so nothing stale shows until ShowBarcodeMode reveals the right one after
        /// SwitchAsync.
        /// </summary>
        private void GetBarcodeMode(SwitchData sd)
        {
            barcodePreview.Visibility = Visibility.Collapsed;
            windowsformshost_mf.Visibility = Visibility.Hidden;
            sd.IsEnableBarcode = sd.SwitchMode == SwitchModes.Photo && m_MainUI.CameraType == CameraTypes.Rear;

            if (sd.IsEnableBarcode == true)
            {
                sd.Preview = IntPtr.Zero;
                barcodePreview.Create(sd.Width_Preview, sd.Height_Preview, BarcodePreview.SampleTypes.YUY2, sd.RotateAngle,
                    m_MainUI.DeviceMode != DeviceModes.Luna3);
                sd.PreviewGrabberCB = barcodePreview;
            }
            else
            {
                sd.PreviewGrabberCB = null;
                sd.Preview = picture_mf.Child.Handle;
            }


        }
        /// <summary>
        /// Re-derives the barcode flag with the same rule as GetBarcodeMode and shows the matching
        /// view: the barcode preview for the rear camera in photo mode, otherwise the Forms host.
        /// </summary>
        private async void ShowBarcodeMode(SwitchData sd)
        {
            sd.IsEnableBarcode = sd.SwitchMode == SwitchModes.Photo && m_MainUI.CameraType == CameraTypes.Rear;

            if (sd.IsEnableBarcode == true)
            {
                barcodePreview.Visibility = Visibility.Visible;

                windowsformshost_mf.Visibility = Visibility.Hidden;
                await Task.Delay(500);
            }
            else
            {
                barcodePreview.Visibility = Visibility.Collapsed;
                windowsformshost_mf.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Fills the capture size from the settings index for the camera side and mode, and mirrors
        /// only front cameras. Front cameras return early, so only rear sizes reach the
        /// preview-size step. An exact 16:9 size such as 1920 × 1080 gives a 1280 × 720 preview,
        /// and anything else, such as 2592 × 1944, gives 640 × 480. A null argument is ignored.
        /// </summary>
        private void GetSize(SwitchData data)
        {
            if (data == null)
            {
                return;
            }

            // The side is taken from CameraName containing "Front", the same rule used for
            // CameraType elsewhere.
            if (data.CameraName.Contains("Front") == true)
            {
                data.IsMirror = true;
                if (data.SwitchMode == SwitchModes.Photo)
                {
                    Trace.WriteLine($"GetSize 6 index:{m_MainUI.Setting.FrontSizes_Photo_Index}");
                    data.Width = m_MainUI.Setting.FrontSizes_Photo[m_MainUI.Setting.FrontSizes_Photo_Index].Width;
                    data.Height = m_MainUI.Setting.FrontSizes_Photo[m_MainUI.Setting.FrontSizes_Photo_Index].Height;
                }
                else if (data.SwitchMode == SwitchModes.Record)
                {
                    Trace.WriteLine($"GetSize 7 index:{m_MainUI.Setting.FrontSizes_Record_Index}");

                    data.Width = m_MainUI.Setting.FrontSizes_Record[m_MainUI.Setting.FrontSizes_Record_Index].Width;
                    data.Height = m_MainUI.Setting.FrontSizes_Record[m_MainUI.Setting.FrontSizes_Record_Index].Height;
                }
                return;
            }
            else
            {
                data.IsMirror = false;
                if (data.SwitchMode == SwitchModes.Photo)
                {
                    Trace.WriteLine($"GetSize 3 index:{m_MainUI.Setting.RearSizes_Photo_Index}");
                    // Rear photo sizes come from the UI list filled in Window_Loaded (the 8M or 5M
                    // list), while front sizes and rear record sizes come straight from Setting.
                    data.Width = m_MainUI.RearSizes_Photo[m_MainUI.Setting.RearSizes_Photo_Index].Width;
                    data.Height = m_MainUI.RearSizes_Photo[m_MainUI.Setting.RearSizes_Photo_Index].Height;
                }
                else if (data.SwitchMode == SwitchModes.Record)
                {
                    Trace.WriteLine($"GetSize 4 index:{m_MainUI.Setting.RearSizes_Record_Index}");
                    data.Width = m_MainUI.Setting.RearSizes_Record[m_MainUI.Setting.RearSizes_Record_Index].Width;
                    data.Height = m_MainUI.Setting.RearSizes_Record[m_MainUI.Setting.RearSizes_Record_Index].Height;
                }
            }

            if (1.0 * data.Width / data.Height == AspectRatio_16_9)
            {
                data.Width_Preview = 1280;
                data.Height_Preview = 720;
            }
            else
            {
                data.Width_Preview = 640;
                data.Height_Preview = 480;
            }
        }

        /// <summary>
        /// Runs the flash helper once per call on a pool thread and waits there for it to exit, so
        /// the UI does not block. The operations become space-separated integers: a list holding
        /// only the flash-auto member (index 2) gives "2", and the torch-on and torch-off members
        /// together would give "5 6". Without the executable in the working directory the call does
        /// nothing.
        /// </summary>
        private void ControlLED(List<Operations> datas)
        {

            if (File.Exists("CameraFlash.exe") == false)
            {
                return;
            }
            Task.Run(() =>
            {
                string args = "";
                foreach (var item in datas)
                {
                    // A space goes before every item except the first.
                    if (string.IsNullOrEmpty(args) == false)
                    {
                        args += " ";
                    }
                    args += ((int)item).ToString();
                }
                var AppProcess = new Process
                {
                    StartInfo =
                    {
                        FileName = "CameraFlash.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        Arguments = args
                    }
                };
                AppProcess.Start();
                AppProcess.WaitForExit();
                AppProcess.Close();
                AppProcess.Dispose();
            });
        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Trace.WriteLine($"windows size:{(int)Width}-{(int)Height}");
        }
        /// <summary>
        /// Entering settings stops any recording and closes the camera so that the settings grid
        /// replaces the preview; PX501 uses the PM521 grid. The click is ignored while busy.
        /// </summary>
        private async void Button_setting_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            if (m_MainUI.IsBusy == true)
            {
                return;
            }
            if (m_MainUI.IsRecording == true)
            {
                await StopRecord();
            }
            await m_WebCam_.CloseAsync();
            m_MainUI.IsRecording = false;
            windowsformshost_mf.Visibility = Visibility.Hidden;
            canvas_camera.Visibility = Visibility.Collapsed;
            switch (m_MainUI.DeviceMode)
            {
                case DeviceModes.PM311:
                    grid_Setting_pm311.Visibility = Visibility.Visible;
                    break;
                case DeviceModes.PM521:
                case DeviceModes.PX501:
                    grid_setting_px501.Visibility = Visibility.Visible;
                    break;
                case DeviceModes.Luna3:
                    grid_Setting_luna3.Visibility = Visibility.Visible;
                    break;
            }

        }

        private void Button_exit_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Leaves settings: the grids are hidden, the camera reopens with the edited values, and
        /// the settings are written to setting.txt.
        /// </summary>
        private void Button_setting_save_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            grid_Setting_pm311.Visibility = Visibility.Collapsed;
            grid_setting_px501.Visibility = Visibility.Collapsed;
            grid_Setting_luna3.Visibility = Visibility.Collapsed;
            canvas_camera.Visibility = Visibility.Visible;
            OpenCamera(m_WebCam_.SwitchData);
            m_MainUI.Setting.Save("setting.txt");
        }

        private void Button_setting_cancel_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            grid_Setting_pm311.Visibility = Visibility.Collapsed;
            grid_setting_px501.Visibility = Visibility.Collapsed;
            grid_Setting_luna3.Visibility = Visibility.Collapsed;
            canvas_camera.Visibility = Visibility.Visible;
            OpenCamera(m_WebCam_.SwitchData);
            // The file is reread to discard unsaved edits. OpenCamera returns to this method at
            // its first await, so this line runs before OpenCamera reaches GetSize unless that
            // await completed at once.
            m_MainUI.Setting = Setting.CSetting.Open("setting.txt");
        }

        /// <summary>
        /// Changes SavePath only in memory; the new path reaches the file when the settings are
        /// next saved.
        /// </summary>
        private void Image_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                m_MainUI.Setting.SavePath = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The button state is cast straight to SwitchModes, so its state numbers must match that
        /// enum. Both the view model and the camera's SwitchData get the new mode before the
        /// reopen.
        /// </summary>
        private void Button_mode_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            if (m_MainUI.IsBusy == false)
            {
                m_MainUI.SwitchMode = m_WebCam_.SwitchData.SwitchMode = (SwitchModes)e.State;
                OpenCamera(m_WebCam_.SwitchData);
            }
        }

        /// <summary>
        /// Button states 0, 1 and 2 select auto, forced and off flash; any other state sends
        /// nothing.
        /// </summary>
        private void Button_ledcontrol_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            switch (e.State)
            {
                case 0:
                    ControlLED(new List<Operations> { Operations.Sunplus_Flash_Auto });
                    break;
                case 1:
                    ControlLED(new List<Operations> { Operations.Sunplus_Flash_Force });
                    break;
                case 2:
                    ControlLED(new List<Operations> { Operations.Sunplus_Flash_Off });
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ignored while a photo is pending or another operation holds IsBusy. The shutter sound
        /// plays synchronously before capture starts. In record mode only the sound plays.
        /// </summary>
        private async void Button_takephoto_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            if (m_WebCam_.IsPhotoing == true || m_MainUI.IsBusy == true)
            {
                return;
            }
            m_MainUI.IsBusy = true;
            if (Directory.Exists(m_MainUI.Setting.SavePath) == false)
            {
                Directory.CreateDirectory(m_MainUI.Setting.SavePath);
            }
            m_SoundPlayer_Snap.PlaySync();
            if (m_WebCam_.SwitchData.SwitchMode == SwitchModes.Photo)
            {
                // The file name is the local time to the second, in yyyyMMdd_HHmmss form, under
                // SavePath.
                m_LastTake = m_MainUI.Setting.SavePath + @"\" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg";
                // Passes a two-second TimeSpan; the stamping and thumbnail steps below read the
                // file this call writes.
                await m_WebCam_.TakePhotoAsync(m_LastTake, TimeSpan.FromSeconds(2));
                try
                {
                    Trace.WriteLine($"IsStampGPS:{m_MainUI.Setting.IsStampGPS} IsEnableGPS:{m_MainUI.Setting.IsEnableGPS} State:{m_SerialGPS.Data.State}");
                    // A stamp needs all three conditions: stamping enabled, GPS enabled, and the
                    // reader currently in the Normal state.
                    if (m_MainUI.Setting.IsStampGPS == true && m_MainUI.Setting.IsEnableGPS == true && m_SerialGPS.Data.State == CSerialGPS.States.Normal)
                    {
                        // The file is read into memory first, so GDI+ holds no lock on it and
                        // img.Save can overwrite the same path.
                        MemoryStream ms = new MemoryStream(File.ReadAllBytes(m_LastTake));
                        System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                        System.Drawing.Graphics gp = System.Drawing.Graphics.FromImage(img);
                        System.Drawing.Font gpfont = new System.Drawing.Font("Arial", 24);
                        var gps = m_SerialGPS.Data;
                        // Each axis is written as the reader's three parts joined by dots,
                        // followed by its DN or DE field.
                        var message = $"{gps.X1}.{gps.X2}.{gps.X3}{gps.DN} {gps.Y1}.{gps.Y2}.{gps.Y3}{gps.DE}";
                        System.Drawing.SizeF messageSize = gp.MeasureString(message, gpfont);
                        System.Drawing.PointF pStart = new System.Drawing.PointF();
                        // Places the text bottom-right with a 10-pixel margin. For a 2000 × 1500
                        // image and a 300 × 37 text, drawing starts at (1690, 1453).
                        pStart.X = img.Width - messageSize.Width - 10;
                        pStart.Y = img.Height - messageSize.Height - 10;
                        gp.DrawString(message, gpfont, System.Drawing.Brushes.Red, pStart);
                        gp.Save();
                        img.Save(m_LastTake);
                        ms.Close();
                        ms.Dispose();
                        gpfont.Dispose();
                        img.Dispose();
                        gp.Dispose();
                    }
                    if (File.Exists(m_LastTake) == true)
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();

                        // Loading from a byte copy keeps the thumbnail from locking the file, so
                        // it can still be opened from the thumbnail click.
                        bi.StreamSource = new MemoryStream(File.ReadAllBytes(m_LastTake));
                        bi.EndInit();
                        m_MainUI.TakeSnapshot = bi;
                        // A 2-unit border marks that a thumbnail exists.
                        border_tasksnapshot.BorderThickness = new Thickness(2);
                    }

                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    Trace.WriteLine(ex.StackTrace);
                }
            }
            m_MainUI.IsBusy = false;
        }

        /// <summary>
        /// Sends a two-key chord: the first key goes down as extended, then the second key, a 100
        /// ms hold, and both are released in reverse order. The record handler sends it when
        /// auto-rotation is enabled and StopRecord sends it again afterwards, so the chord goes out
        /// in pairs. Thread.Sleep blocks the calling UI thread for the hold.
        /// </summary>
        private void ScreenLockRotate()
        {
            Trace.WriteLine("ScreenLockRotate");
            keybd_event(0x5B, 0, KEYEVENTF_EXTENDEDKEY, 0); //按下
            keybd_event(0x4F, 0, 0, 0);
            Thread.Sleep(100);
            keybd_event(0x4F, 0, KEYEVENTF_KEYUP, 0);
            keybd_event(0x5B, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0); //松开
        }

        /// <summary>
        /// Ends a recording and restores the UI: it resets the clock, stops the timer, turns off
        /// the rear torch on PM311, PM521 and Luna3, builds the thumbnail from the video's first
        /// frame, and resends the rotation chord if recording sent it. Every call in this class is
        /// guarded by IsRecording, which is set true only in the record handler before it creates
        /// m_Timer_Record and before its first await, so the timer exists here.
        /// </summary>
        private async Task<bool> StopRecord()
        {
            Trace.WriteLine("StopRecord 1");
            // Cleared first so that a timer tick arriving during the await below leaves the text
            // alone.
            m_RecordStartTime = DateTime.MinValue;
            await m_WebCam_.StopRecordAsync();
            m_Timer_Record.Stop();
            // PX501 matches no case, so it gets no torch command, just as at record start.
            if (m_MainUI.CameraType == CameraTypes.Rear)
            {
                switch (m_MainUI.DeviceMode)
                {
                    case DeviceModes.PM311:
                    case DeviceModes.PM521:
                        ControlLED(new List<Operations> { Operations.Sunplus_Torch_Off });
                        break;
                    case DeviceModes.Luna3:
                        ControlLED(new List<Operations> { Operations.Sunplus_Torch_Off });
                        break;
                }
            }
            m_MainUI.RecordState = 0;
            textblock_recordtime.Text = "00:00";


            try
            {
                // m_LastTake holds the .mp4 path set at record start. If reading its first frame
                // fails, the failure is logged and the old thumbnail stays.
                if (File.Exists(m_LastTake) == true)
                {
                    BitmapSource bi = GetVideoSnapshot(m_LastTake);
                    m_MainUI.TakeSnapshot = bi;
                    border_tasksnapshot.BorderThickness = new Thickness(2);
                }

            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
            m_MainUI.IsRecording = false;
            if (m_LockScreen == true)
            {
                ScreenLockRotate();
                m_LockScreen = false;
            }
            return true;
        }

        /// <summary>
        /// Toggles recording, but only in record mode; in photo mode it only makes sure the save
        /// folder exists. IsBusy blocks a second press until the start or stop has finished.
        /// </summary>
        private async void Button_takerecord_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            if (m_MainUI.IsBusy == true)
            {
                return;
            }
            m_MainUI.IsBusy = true;
            if (Directory.Exists(m_MainUI.Setting.SavePath) == false)
            {
                Directory.CreateDirectory(m_MainUI.Setting.SavePath);
            }
            if (m_WebCam_.SwitchData.SwitchMode == SwitchModes.Record)
            {
                m_SoundPlayer_Record.PlaySync();
                if (m_MainUI.IsRecording == true)
                {
                    await StopRecord();
                }
                else
                {
                    // Set before any await, so other handlers that check IsRecording already see
                    // the recording in progress.
                    m_MainUI.IsRecording = true;
                    tagAR_STATE data;
                    GetAutoRotationState(out data);
                    Trace.WriteLine($"rotate_state:{data}");
                    // Only a fully enabled auto-rotation (value 0) triggers the lock chord, and
                    // m_LockScreen remembers this for StopRecord.
                    if (data == tagAR_STATE.AR_ENABLED)
                    {
                        m_LockScreen = true;
                        ScreenLockRotate();
                    }

                    if (m_Timer_Record == null)
                    {
                        m_Timer_Record = new DispatcherTimer();
                        m_Timer_Record.Interval = TimeSpan.FromMilliseconds(300);
                        m_Timer_Record.Tick += M_Timer_Record_Tick;
                    }


                    // Video files get a DC prefix and an .mp4 extension, with the same
                    // second-resolution timestamp as photos.
                    m_LastTake = m_MainUI.Setting.SavePath + @"\DC" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4";
                    await m_WebCam_.StartRecordAsync(m_LastTake);
                    // The clock starts after StartRecordAsync returns, so the displayed time
                    // counts from the moment recording has begun.
                    m_RecordStartTime = DateTime.Now;
                    textblock_recordtime.Text = "00:00";
                    m_Timer_Record.Start();
                    Trace.WriteLine($"this.m_MainUI.LEDTorch:{m_MainUI.LEDTorch}");
                    // The torch is lit only for the rear camera when LEDTorch is 0; PX501 again
                    // matches no case.
                    if (m_MainUI.CameraType == CameraTypes.Rear && m_MainUI.LEDTorch == 0)
                    {
                        switch (m_MainUI.DeviceMode)
                        {
                            case DeviceModes.PM311:
                            case DeviceModes.PM521:
                                ControlLED(new List<Operations> { Operations.Sunplus_Torch_On });
                                break;
                            case DeviceModes.Luna3:
                                ControlLED(new List<Operations> { Operations.Sunplus_Torch_On });
                                break;
                        }

                    }

                }
            }
            m_MainUI.IsBusy = false;
        }

        /// <summary>
        /// Shows elapsed minutes and seconds. TimeSpan.Minutes wraps at 60, so 1 h 02 min 05 s
        /// shows as 02:05.
        /// </summary>
        private void M_Timer_Record_Tick(object sender, EventArgs e)
        {
            if (m_RecordStartTime != DateTime.MinValue)
            {
                var ts = DateTime.Now - m_RecordStartTime;
                textblock_recordtime.Text = string.Format("{0:00}:{1:00}", ts.Minutes, ts.Seconds);
            }
        }

        /// <summary>
        /// Cycles to the next camera in enumeration order, wrapping at the end: with three cameras,
        /// index 1 goes to 2 and index 2 goes to 0. A current name missing from the list gives
        /// IndexOf −1, so the first camera is chosen. The choice is saved at once.
        /// </summary>
        private void ImagesButton_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            if (m_MainUI.IsBusy == false)
            {
                var names = m_WebCam_.GetAllCamera();
                var idx = names.IndexOf(m_WebCam_.SwitchData.CameraName);
                idx += 1;
                if (idx >= names.Count)
                {
                    idx = 0;
                }
                m_MainUI.Setting.Last_CameraName = names[idx];

                m_MainUI.Setting.Save("setting.txt");


                m_WebCam_.SwitchData.CameraName = names[idx];
                // This mirror value is provisional, because GetSize inside OpenCamera resets
                // IsMirror from whether the name contains "Front".
                m_WebCam_.SwitchData.IsMirror = idx > 0;
                m_MainUI.CameraType = m_WebCam_.SwitchData.CameraName.Contains("Front") ? CameraTypes.Front : CameraTypes.Rear;
                OpenCamera(m_WebCam_.SwitchData);
            }
        }

        /// <summary>
        /// Toggles GPS. Switching off sets GPSState to Fail; switching on opens COM3 again.
        /// </summary>
        private void Button_gps_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            if (m_MainUI.Setting.IsEnableGPS == true)
            {
                m_MainUI.Setting.IsEnableGPS = false;
                m_MainUI.GPSState = (int)CSerialGPS.States.Fail;
                m_SerialGPS.Close();
            }
            else
            {
                m_MainUI.Setting.IsEnableGPS = true;
                InitGPS();
            }
        }

        /// <summary>
        /// Creating the folder first gives the shell an existing folder to open, and Process.Start
        /// with a folder path opens it in the default file browser.
        /// </summary>
        private void Button_gallery_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            try
            {
                if (Directory.Exists(m_MainUI.Setting.SavePath) == false)
                {
                    Directory.CreateDirectory(m_MainUI.Setting.SavePath);
                }
                Process.Start(m_MainUI.Setting.SavePath, "");
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
        }
        /// <summary>
        /// Accepts dot-separated groups of word characters and hyphens, an @, then a domain
        /// containing at least one dot. A host with no dot, as in local@host, fails, as does any
        /// character other than \w, '-' and '.'. The same pattern decides the Mail action in
        /// BarcodePreview_OnBarcodeSearch.
        /// </summary>
        public bool IsValidEMailAddress(string email)
        {
            //r新增信箱 xxx@xxxxx
            //r新增信箱 xxx@xxxxx,xxx@xxxxx
            return Regex.IsMatch(email, @"^([\w-]+\.)*?[\w-]+@[\w-]+\.([\w-]+\.)*?[\w]+$");
        }
        /// <summary>
        /// Classifies a newly decoded code. A code equal to the one on screen is ignored, so a code
        /// held in view is handled once until Data is cleared. mailto, smtp and matmsg URIs become
        /// Mail, http and https become Browser, and other schemes or non-URI text become Copy. Each
        /// new code restarts the ten-second display window.
        /// </summary>
        private void BarcodePreview_OnBarcodeSearch(string data, byte[] raw)
        {
            if (m_MainUI.BarcodeUI.Data != data)
            {
                if (m_Timer_CloseBarcodeMsg == null)
                {
                    m_Timer_CloseBarcodeMsg = new DispatcherTimer();
                    m_Timer_CloseBarcodeMsg.Interval = TimeSpan.FromSeconds(1);
                    m_Timer_CloseBarcodeMsg.Tick += M_Timer_CloseBarcodeMsg_Tick;
                }


                var b_copy = false;
                // Scheme is reset so that the previous mail code's scheme cannot steer
                // Button_barcode_openmail_Click.
                m_MainUI.BarcodeUI.Scheme = "";

                m_MainUI.BarcodeUI.Data = m_MainUI.BarcodeUI.DisplayData = data;
                try
                {
                    var url = new Uri(data);
                    if (url.Scheme == "mailto" || url.Scheme == "smtp" || url.Scheme == "matmsg")
                    {
                        m_MainUI.BarcodeUI.Scheme = url.Scheme;
                        m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.Mail;
                        var mailLines = new StringBuilder();
                        switch (url.Scheme)
                        {
                            case "mailto":
                                // For example, mailto:x?subject=hi&body=yo gives the display lines
                                // x, subject=hi and body=yo.
                                foreach (var item in data.Replace("mailto:", "").Split(new string[] { "?", "&" }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    mailLines.AppendLine(item);
                                }
                                break;
                            default:
                                // For smtp and matmsg, the parts are separated by ';' and each
                                // part becomes one display line.
                                foreach (var item in url.LocalPath.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    mailLines.AppendLine(item);
                                }
                                break;
                        }

                        m_MainUI.BarcodeUI.DisplayData = mailLines.ToString();
                    }
                    else if (url.Scheme == "http" || url.Scheme == "https")
                    {
                        m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.Browser;
                    }
                    else
                    {
                        b_copy = true;
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    Trace.WriteLine(ex.StackTrace);
                    // new Uri throws for text that is not an absolute URI, such as plain words or
                    // a bare address, and that text falls back to Copy.
                    b_copy = true;
                }

                // Checked after the URI step and overrides Copy: a bare address fails new Uri but
                // matches here, so it becomes Mail while Scheme stays empty.
                if (Regex.IsMatch(data, @"^([\w-]+\.)*?[\w-]+@[\w-]+\.([\w-]+\.)*?[\w]+$"))
                {
                    m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.Mail;
                }
                else if (b_copy == true)
                {
                    m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.Copy;
                }
                // One timer serves all codes; if it is already running it keeps going and simply
                // sees the new OpenTime.
                if (m_Timer_CloseBarcodeMsg.IsEnabled == false)
                {
                    m_Timer_CloseBarcodeMsg.Start();
                }
                switch (m_MainUI.BarcodeUI.BarcodeOp)
                {
                    case BarcodeOps.Browser:
                        m_MainUI.BarcodeUI.Title = "Open browser";
                        break;
                    case BarcodeOps.Copy:
                        m_MainUI.BarcodeUI.Title = "Text content";
                        break;
                    case BarcodeOps.Mail:
                        m_MainUI.BarcodeUI.Title = "Send mail";
                        break;
                }
                m_MainUI.BarcodeUI.OpenTime = DateTime.Now;

            }
        }

        /// <summary>
        /// Runs each second. Ten seconds after OpenTime the message is cleared and the timer stops;
        /// if the user has already dismissed the message (op None), the timer stops early.
        /// </summary>
        private void M_Timer_CloseBarcodeMsg_Tick(object sender, EventArgs e)
        {
            if ((DateTime.Now - m_MainUI.BarcodeUI.OpenTime).TotalSeconds >= 10)
            {
                m_MainUI.BarcodeUI.Data = "";
                m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.None;
                m_Timer_CloseBarcodeMsg.Stop();
            }
            else
            {
                if (m_MainUI.BarcodeUI.BarcodeOp == BarcodeOps.None)
                {
                    m_Timer_CloseBarcodeMsg.Stop();
                }
            }

        }

        /// <summary>
        /// Opens the latest photo or video with its default shell application.
        /// </summary>
        private void Image_takesnapshot_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(m_LastTake) == false)
                {
                    if (File.Exists(m_LastTake) == true)
                    {

                        Process.Start(m_LastTake);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                Trace.WriteLine(ex.StackTrace);
            }
        }

        /// <summary>
        /// The white balance window is modeless and shares m_MainUI, so edits go straight into the
        /// settings. They are saved and applied to the camera only when the window closes.
        /// </summary>
        private void Button_setwb_StateClick(object sender, StateClickRoutedEventArgs e)
        {
            var setwb = new Windows_SetWB();
            setwb.Closed += Setwb_Closed;
            setwb.DataContext = m_MainUI;
            setwb.Show();
        }

        private void Setwb_Closed(object sender, EventArgs e)
        {
            m_MainUI.Setting.Save("setting.txt");
            m_WebCam_.SetWhiteBalanceAsync(m_MainUI.Setting.WhiteBalance);

        }

        /// <summary>
        /// Clearing Data hides the message and lets the same code be recognised again.
        /// </summary>
        private void Button_barcode_cancel_Click(object sender, StateClickRoutedEventArgs e)
        {
            Trace.WriteLine($"Button_barcode_cancel_Click");
            m_MainUI.BarcodeUI.Data = "";
            m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.None;
        }

        private void Button_barcode_clipboard_Click(object sender, StateClickRoutedEventArgs e)
        {
            Trace.WriteLine($"Button_barcode_clipboard_Click");
            // Copies the raw code text, not the formatted DisplayData.
            System.Windows.Clipboard.SetData(DataFormats.Text, m_MainUI.BarcodeUI.Data);
            m_MainUI.BarcodeUI.Data = "";
            m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.None;
        }

        /// <summary>
        /// Chooses how to launch from Scheme. An empty scheme means a bare address, which gets a
        /// mailto: prefix; matmsg is rewritten to a mailto URI first; mailto and smtp are passed on
        /// as escaped URIs. The message is closed afterwards whether or not anything launched.
        /// </summary>
        private void Button_barcode_openmail_Click(object sender, StateClickRoutedEventArgs e)
        {
            Trace.WriteLine("Button_barcode_openmail_Click");
            if (string.IsNullOrEmpty(m_MainUI.BarcodeUI.Scheme) == true)
            {
                Process.Start("mailto:" + m_MainUI.BarcodeUI.Data);
            }
            else if (m_MainUI.BarcodeUI.Scheme == "matmsg")
            {
                var path = m_MainUI.BarcodeUI.Data;
                path = Matmsg2mailto(path);
                Trace.WriteLine(path);
                string escaped;
                if (TryGetEscapedUri(path, out escaped) == true)
                {
                    Process.Start(escaped);
                }
            }
            else
            {
                string escaped;
                if (TryGetEscapedUri(m_MainUI.BarcodeUI.Data, out escaped) == true)
                {
                    Process.Start(escaped);
                }
            }
            m_MainUI.BarcodeUI.Data = "";
            m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.None;
        }

        /// <summary>
        /// Succeeds only for non-empty text that parses as an absolute URI, and returns its escaped
        /// form; for example, a space in mailto:x?subject=hi there becomes %20.
        /// </summary>
        private static bool TryGetEscapedUri(string text, out string escaped)
        {
            escaped = null;
            Uri uri;
            if (string.IsNullOrEmpty(text) || Uri.TryCreate(text, UriKind.Absolute, out uri) == false)
            {
                return false;
            }
            escaped = uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Cuts a matmsg payload into TO, SUB and BODY segments. It finds each key in an uppercased
        /// copy, sorts the hits by position, and takes each segment up to the next key or the end
        /// of the original text. A key found at index 0 is dropped. Example:
        /// MATMSG:TO:x;SUB:hi;BODY:yo;; has TO:x; at 7, SUB:hi; at 12 and BODY:yo;; from 19 to 28,
        /// so the result is mailto:x?subject=hi&amp;body=yo;.
        /// </summary>
        private string Matmsg2mailto(string mailto)
        {
            var datax = mailto.ToUpperInvariant();
            var toidx = datax.IndexOf("TO:");
            List<Tuple<int, string>> listidx = new List<Tuple<int, string>>();
            if (toidx > 0)
            {
                listidx.Add(new Tuple<int, string>(toidx, "TO:"));
            }
            var subidx = datax.IndexOf("SUB:");
            if (subidx > 0)
            {
                listidx.Add(new Tuple<int, string>(subidx, "SUB:"));
            }
            var bodyidx = datax.IndexOf("BODY:");
            if (bodyidx > 0)
            {
                listidx.Add(new Tuple<int, string>(bodyidx, "BODY:"));
            }

            var _to = "";
            var _sub = "";
            var _body = "";
            listidx = listidx.OrderBy(x => x.Item1).ToList();
            for (int i = 0; i < listidx.Count; i++)
            {
                var nexi = i + 1;
                if (nexi == listidx.Count)
                {
                    nexi = mailto.Length;
                }
                else
                {
                    nexi = listidx[i + 1].Item1;
                }
                // Positions come from the uppercased copy, but the text is cut from the original,
                // so the values keep their case.
                var temp = mailto.Substring(listidx[i].Item1, nexi - listidx[i].Item1);

                switch (listidx[i].Item2)
                {
                    case "TO:":
                        // The TO value loses its last character whatever it is, while SUB and BODY
                        // lose one only when it is ';'. A missing key leaves its part empty.
                        _to = temp.Remove(0, "TO:".Length);
                        if (_to.Length > 0)
                        {
                            _to = _to.Remove(_to.Length - 1, 1);
                        }
                        break;
                    case "SUB:":
                        _sub = temp.Remove(0, "SUB:".Length);
                        if (_sub.Length > 0 && _sub.Last() == ';')
                        {
                            _sub = _sub.Remove(_sub.Length - 1, 1);
                        }
                        break;
                    case "BODY:":
                        _body = temp.Remove(0, "BODY:".Length);
                        if (_body.Length > 0 && _body.Last() == ';')
                        {
                            _body = _body.Remove(_body.Length - 1, 1);
                        }
                        break;
                }
            }

            // Values are inserted unescaped; the caller escapes the whole string through
            // TryGetEscapedUri.
            var output = "mailto:" + _to + "?subject=" + _sub + "&body=" + _body;
            return output;
        }

        /// <summary>
        /// Launches only absolute http or https URIs, quoted so the shell receives them as one
        /// argument; anything else just closes the message.
        /// </summary>
        private void Button_barcode_openbrowser_Click(object sender, StateClickRoutedEventArgs e)
        {
            Trace.WriteLine($"Button_barcode_openbrowser_Click");
            Uri url;
            if (Uri.TryCreate(m_MainUI.BarcodeUI.Data, UriKind.Absolute, out url) == true
                && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start("explorer", "\"" + url.AbsoluteUri + "\"");
            }
            m_MainUI.BarcodeUI.Data = "";
            m_MainUI.BarcodeUI.BarcodeOp = BarcodeOps.None;
        }
    }
}

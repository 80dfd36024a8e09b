/*
 * Drives a webcam through a DirectShow filter graph: it lists capture devices, builds a graph for
 * plain photo preview, barcode preview or recording, applies rotation and mirroring through a
 * rotate filter, and saves still frames as JPEG files. Switch, StartRecord and StopRecord each
 * tear the current graph down with CloseInterfaces, create a fresh one with InitInterfaces, bind
 * the device filters and then call one graph-building method, so the COM fields refer to the
 * latest graph. Snapshot triggers the still pin and blocks on an event, while the sample grabber
 * calls BufferCB on a DirectShow thread; BufferCB copies the frame, saves it on a worker task and
 * sets that event. SaveSizeInfo records the grabber's negotiated subtype and frame size, which
 * BufferCB later uses to choose how to decode the buffer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DirectShowLib;
using DirectShowLib.Utils;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;




namespace MeldeRel.DShow_
{ 
    /// <summary>
    /// Implements ISampleGrabberCB so the instance itself can be handed to a sample grabber as the
    /// frame callback for snapshots.
    /// </summary>
    public class CWebCam_DShow:ISampleGrabberCB
    {
        /// <summary>
        /// Settings from the last Switch call; StartRecord, StopRecord, the rotate filter and
        /// BufferCB all read it, so Switch must run before them.
        /// </summary>
        public Define.SwitchData SwitchData { get; protected set; }
        /// <summary>
        /// True only while Snapshot is waiting for a frame to be saved.
        /// </summary>
        public bool IsPhotoing { get; protected set; }
        public bool IsRecording { get; protected set; }

        /// <summary>
        /// Target path shared between Snapshot and BufferCB; BufferCB saves a frame only while it
        /// is non-empty and clears it when a save finishes.
        /// </summary>
        private string m_SnapshotName = null;
        private IBaseFilter theVideoDevice = null;
        private IBaseFilter theAudioDevice = null;
        private IGraphBuilder m_graphBuilder = null;
        private ICaptureGraphBuilder2 m_captureGraphBuilder = null;
        private IMediaControl m_mediaControl = null;
        private IVideoWindow m_videoWindow = null;
        private IMediaEventEx m_mediaEventEx = null;
        private IAMVideoProcAmp m_AMVideoProcAmp = null;
        /// <summary>
        /// Auto-reset, so each Set releases exactly one pending WaitOne in Snapshot and then resets
        /// itself.
        /// </summary>
        private AutoResetEvent m_WaitSnapshot = new AutoResetEvent(false);
        private IPin m_pinStill = null;
        private IAMVideoControl m_VidControl = null;
        private int videoStride;
        private ISampleGrabber m_SampGrabber = null;
        /// <summary>
        /// Overwritten by SaveSizeInfo with the grabber's connected subtype; BufferCB branches on
        /// it to decode MJPG or raw RGB24 frames.
        /// </summary>
        private Guid m_SampleGrabberType = MediaSubType.MJPG;
        private IBaseFilter m_RotateFilter = null;
        /// <summary>
        /// Frame size from the grabber's connected format, used only to rebuild RGB24 frames in
        /// BufferCB.
        /// </summary>
        private int m_SnapshotWidth = 0;
        private int m_SnapshotHeight = 0;

        /// <summary>
        /// Effect codes passed to the rotate filter, running from 1000 to 1007 in the listed order.
        /// </summary>
        public enum RotateFilter_Operations
        {
            Rotate_0 = 1000
            , Rotate_90 = 1001
            , Rotate_180 = 1002
            , Rotate_270 = 1003
            , H_Flip = 1004
            , V_Flip = 1005
            , Rotate_90_HFlip = 1006
            , Rotate_270_HFlip = 1007
        };

        /// <summary>
        /// Returns the friendly names of all video capture devices in enumeration order; these
        /// names are what SetVideoInputDevice and SwitchData.CameraName expect.
        /// </summary>
        public List<string> GetAllCamera()
        {
            List<string> ret = new List<string>();
            foreach (var one in DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice))
            {
                ret.Add(one.Name);
            }

            return ret;
        }

        /// <summary>
        /// Returns audio capture device names in enumeration order; StartRecord uses the first
        /// entry, and an empty list makes that indexing throw.
        /// </summary>
        public List<string> GetAudioInputDevice()
        {
            List<string> ret = new List<string>();
            foreach (var one in DsDevice.GetDevicesOfCat(FilterCategory.AudioInputDevice))
            {
                ret.Add(one.Name);
            }

            return ret;
        }
        /// <summary>
        /// 关闭摄像头
        /// </summary>
        public void Close()
        {
            CloseInterfaces();
        }

        /// <summary>
        /// Stores the settings, releases any running graph, and builds a new graph for the
        /// requested mode. Returns false only when the barcode preview fails; VideoPreview and
        /// VideoRecord throw instead. A mode other than Photo or Record leaves the graph closed and
        /// returns true.
        /// </summary>
        public bool Switch(Define.SwitchData data)
        {
            bool bRes = true;

            SwitchData = data;
            CloseInterfaces();

            Trace.WriteLine(string.Format("DShow Width:{0} Height:{1} Width_Preview:{2} Height_Preview:{3} Rotate:{4} IsMirror:{5} IsEnableBarcode:{6}", data.Width, data.Height, data.Width_Preview, data.Height_Preview, data.RotateAngle, data.IsMirror, data.IsEnableBarcode));

            //调整模式
            switch (data.SwitchMode)
            {
                case Define.SwitchModes.Photo:
                    // InitInterfaces has to come before SetVideoInputDevice and the builders,
                    // because CloseInterfaces just released and nulled every graph field.
                    InitInterfaces();
                    SetVideoInputDevice(data.CameraName);

                    // A caller-supplied preview callback selects the barcode graph, which sends
                    // preview frames to that callback instead of a video window.
                    if (SwitchData.PreviewGrabberCB != null)
                    {
                        bRes = VideoPreview_Barcode();
                    }
                    else
                    {
                        VideoPreview();
                    }
                    break;

                case Define.SwitchModes.Record:
                    InitInterfaces();
                    SetVideoInputDevice(data.CameraName);
                    // An empty file name builds a preview-only graph with no audio device and no
                    // file output.
                    VideoRecord("");
                    break;
            }

            return bRes;
        }

        /// <summary>
        /// Asks the camera to fire its still pin and waits up to 10000 ms for BufferCB to save the
        /// frame to filename. Returns false if SetMode reports a non-zero HRESULT or the wait times
        /// out. If the device has no IAMVideoControl, it returns true at once and does not wait;
        /// the name stays set, so the next buffer that reaches BufferCB in Photo mode is saved.
        /// </summary>
        public bool Snapshot(string filename)
        {
            bool bRes = true;

            IsPhotoing = true;

            Trace.WriteLine("Snapshot " + filename);

            // Must be set before the trigger, since BufferCB ignores buffers while the name is
            // empty.
            m_SnapshotName = filename;

            Trace.WriteLine("Snapshot 2");


            // Looks up the still pin again on the current device; this replaces the reference that
            // the preview builder stored.
            m_pinStill = DirectShowLib.DsFindPin.ByCategory(theVideoDevice, PinCategory.Still, 0);

            m_VidControl = theVideoDevice as IAMVideoControl;

            if (m_VidControl != null)
            {
                Trace.WriteLine("Snapshot 3");
                // VideoControlFlags.Trigger on the still pin makes the device produce one still
                // frame, which goes to the snapshot grabber connected to that pin.
                int iRes = m_VidControl.SetMode(m_pinStill, VideoControlFlags.Trigger);
                if (iRes == 0)
                {
                    Trace.WriteLine("Snapshot 5");
                    // Set by the finally block of BufferCB's save task, whether the save succeeded
                    // or threw, so a failed save still ends the wait early with true.
                    bRes = m_WaitSnapshot.WaitOne(10000);
                    Trace.WriteLine("Snapshot 6");
                }
                else
                {
                    Trace.WriteLine(string.Format("Snapshot 4 {0}", iRes));
                    bRes = false;
                }
            }
            else
            {
                Trace.WriteLine("Snapshot 7");
            }

            IsPhotoing = false;

            return bRes;
        }

        /// <summary>
        /// Rebuilds the graph with the selected camera and the first audio input and starts writing
        /// an ASF file. It depends on SwitchData from an earlier Switch and throws if no audio
        /// input device exists.
        /// </summary>
        public bool StartRecord(string filename)
        {
            bool bRes = true;

            CloseInterfaces();

            InitInterfaces();

            SetVideoInputDevice(SwitchData.CameraName);
            GetAudioInputDevice();
            // The filter is bound by name, so of several devices sharing a name only the first
            // enumerated one is used.
            SetAudioInputDevice(GetAudioInputDevice()[0]);

            VideoRecord(filename);

            IsRecording = true;

            return bRes;
        }

        /// <summary>
        /// Releasing the recording graph in CloseInterfaces stops the file output; the camera is
        /// then restarted in preview-only mode with no file.
        /// </summary>
        public bool StopRecord()
        {
            bool bRes = true;

            CloseInterfaces();

            InitInterfaces();

            SetVideoInputDevice(SwitchData.CameraName);
            VideoRecord("");

            IsRecording = false;
            return bRes;
        }

        /// <summary>
        /// Auto passes the enum's integer as the value together with the Auto flag. Other values
        /// are placed at thirds of the device range and rounded down to a multiple of Step.
        /// Example: Min 2800, Max 6500, Step 10 and (int)data 2 give Separate 1233 and 2800 + 2466
        /// = 5266, which rounds to 5260. It needs a device that exposes IAMVideoProcAmp, since
        /// m_AMVideoProcAmp is null otherwise.
        /// </summary>
        public bool SetWhiteBalance(Define.WhiteBalances data)
        {
            bool bRes = true;

            if (data == Define.WhiteBalances.Auto)
            {
                int hr = m_AMVideoProcAmp.Set(VideoProcAmpProperty.WhiteBalance, (int)data, VideoProcAmpFlags.Auto);
                Trace.WriteLine("SetWhiteBalance auto");
                DsError.ThrowExceptionForHR(hr);
            }
            else
            {
                int Min, Max, Step, Default1;
                VideoProcAmpFlags Flag;
                m_AMVideoProcAmp.GetRange(VideoProcAmpProperty.WhiteBalance, out Min, out Max, out Step, out Default1, out Flag);
                Trace.WriteLine(string.Format("SetWhiteBalance min:{0} max:{1} step:{2} default1:{3} flag:{4}", Min, Max, Step,Default1,Flag));

                // Integer division, so the remainder of the range is dropped: a span of 3700 gives
                // 1233.
                int Separate = (Max - Min) / 3;

                int WhiteValue = Min + Separate * (int)data;
                // Dividing and then multiplying by Step snaps the value down onto the device's
                // step grid.
                WhiteValue /= Step;
                WhiteValue *= Step;

                Trace.WriteLine(string.Format("SetWhiteBalance {0} manual", WhiteValue));

                DsError.ThrowExceptionForHR(m_AMVideoProcAmp.Set(VideoProcAmpProperty.WhiteBalance, WhiteValue, VideoProcAmpFlags.Manual));
            }

            return bRes;
        }

        /// <summary>
        /// 视频记录
        /// </summary>
        /// <param name="filename">视频录制后存储的记录文件名称</param>
        private void VideoRecord(string filename)
        {
            try
            {
                SmartTee theSmartTee = new SmartTee();

                // Add the video device
                DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(theVideoDevice, "Video Capture"));

                // Audio is added only when recording; GetStillFormat here just traces the audio
                // pin's capabilities.
                if (!string.IsNullOrEmpty(filename))
                {
                    int hr = this.m_graphBuilder.AddFilter(theAudioDevice, "Audio Capture");
                    DsError.ThrowExceptionForHR(hr);

                    IPin AudioCapPin = DsFindPin.ByCategory(theAudioDevice, PinCategory.Capture, 0);

                    GetStillFormat(AudioCapPin);



                    DsError.ThrowExceptionForHR(hr);
                }

                // The capture pin's format is set before any RenderStream call, since formats have
                // to be chosen before the pin is connected.
                IPin pinCap = DsFindPin.ByCategory(theVideoDevice, PinCategory.Capture, 0);


                // With IsPreviewSyncPhoto the stream runs at the photo size; otherwise it is fixed
                // at 640 by 480 MJPG.
                if (SwitchData.IsPreviewSyncPhoto)
                {
                    SetConfigParms(pinCap, SwitchData.Width, SwitchData.Height, 24, MediaSubType.MJPG);
                }
                else
                {
                    SetConfigParms(pinCap, 640, 480, 24, MediaSubType.MJPG);
                }

                // The rotate filter is added before RenderStream so the graph builder can route
                // the stream through it.
                if (SwitchData.RotateAngle != ScreenOrientation.Angle0 || SwitchData.IsMirror)
                {
                    m_RotateFilter = CreateRotateFilter();
                    DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(m_RotateFilter, "Rotate Filter"));
                    SetRotateFilter(m_RotateFilter);

                }

                 // 使用Capture等渲染视频流，并且根据输出的方式来做不同方式的处理
                //site:http://stackoverflow.com/questions/6372771/c-sharp-directshow-net-problem-rendering-capture-still

                //设置视频渲染
                DsError.ThrowExceptionForHR(this.m_captureGraphBuilder.RenderStream(PinCategory.Preview, MediaType.Video, theVideoDevice, null, null));

                //如果需要视频输出，则为此增加输出流
                if (!string.IsNullOrEmpty(filename))
                {


                    IBaseFilter mux;
                    IFileSinkFilter sink;
                    // SetOutputFileName creates the ASF mux and file writer, then the video
                    // capture stream and the audio stream are routed into the mux.
                    this.m_captureGraphBuilder.SetOutputFileName(MediaSubType.Asf, filename, out mux, out sink);
                    DsError.ThrowExceptionForHR(this.m_captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video, theVideoDevice, null, mux));
                    DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(null, null, theAudioDevice, null, mux));
                }

                // 设置视频预览模式为显示

                //site:http://msdn.microsoft.com/en-us/library/windows/desktop/dd390925%28v=vs.85%29.aspx
                // Set the video window to be a child of the main window
                DsError.ThrowExceptionForHR(m_videoWindow.put_Owner(SwitchData.Preview));


                // Set video window style
                DsError.ThrowExceptionForHR(m_videoWindow.put_WindowStyle(
                    WindowStyle.Child | WindowStyle.ClipSiblings
                    | WindowStyle.ClipChildren));




                // Make the video window visible, now that it is properly positioned
                DsError.ThrowExceptionForHR(m_videoWindow.put_Visible(OABool.True));

                // Run the graph to start the webcam playing
                DsError.ThrowExceptionForHR(this.m_mediaControl.Run());


                // Every start writes the built graph to 456.grf in the current directory. The graph
                // runs already, so a file that cannot be written is only traced.
                try
                {
                    FilterGraphTools.SaveGraphFile(m_graphBuilder, "456.grf");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            catch (Exception ue)
            {

                Trace.WriteLine(ue.Message);
                Trace.WriteLine(ue.StackTrace);

                throw new Exception("VideoPreview函数出现异常，视频预览失败！");

            }

        }

        /// <summary>
        /// Binds the named camera and takes its IAMVideoProcAmp interface; the cast returns null if
        /// the device does not support it. The result is always true, even if no device matched.
        /// </summary>
        public bool SetVideoInputDevice(string VideoInputDeviceName)
        {

            theVideoDevice = CreateFilter(FilterCategory.VideoInputDevice, VideoInputDeviceName);
            m_AMVideoProcAmp = theVideoDevice as IAMVideoProcAmp;
            return true;
        }

        public bool SetAudioInputDevice(string AudioInputDeviceName)
        {
            theAudioDevice = CreateFilter(FilterCategory.AudioInputDevice, AudioInputDeviceName);
            return true;
        }

        /// <summary>
        /// Enumerates the category and binds the first device whose name matches friendlyname
        /// exactly (ordinal, case-sensitive). Returns null when no device matches.
        /// </summary>
        private IBaseFilter CreateFilter(Guid category, string friendlyname)
        {
            object source = null;
            Guid iid = typeof(IBaseFilter).GUID;
            foreach (DsDevice device in DsDevice.GetDevicesOfCat(category))
            {
                if (device.Name.CompareTo(friendlyname) == 0)
                {
                    device.Mon.BindToObject(null, null, ref iid, out source);
                    break;
                }
            }

            return (IBaseFilter)source;
        }


        /// <summary>
        /// 初始化图形接口
        /// </summary>
        private void InitInterfaces()
        {
            // One filter graph object serves as IGraphBuilder, IMediaControl, IVideoWindow and
            // IMediaEventEx; the casts only query interfaces on that object.
            this.m_graphBuilder = (IGraphBuilder)new FilterGraph();
            this.m_captureGraphBuilder = (ICaptureGraphBuilder2)new CaptureGraphBuilder2();

            this.m_mediaControl = (IMediaControl)this.m_graphBuilder;
            this.m_videoWindow = (IVideoWindow)this.m_graphBuilder;
            this.m_mediaEventEx = (IMediaEventEx)this.m_graphBuilder;

            // Links the capture graph builder to this graph; its RenderStream calls need this
            // link.
            int hr = m_captureGraphBuilder.SetFiltergraph(m_graphBuilder);
            DsError.ThrowExceptionForHR(hr);
        }

        /// <summary>
        /// 关闭对应的接口变量
        /// </summary>
        private void CloseInterfaces()
        {
            // Stop previewing data
            try
            {
                // A failed Stop is swallowed so that the releases below still run.
                if (m_graphBuilder != null)
                {
                    (m_graphBuilder as IMediaControl).Stop();
                }
            }
            catch (Exception)
            { }

            {
                // 释放Graph实体
                if (this.m_graphBuilder != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(this.m_graphBuilder);
                    this.m_graphBuilder = null;
                }

                if (m_captureGraphBuilder != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_captureGraphBuilder);
                    m_captureGraphBuilder = null;
                }

                if (m_SampGrabber != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_SampGrabber);
                    m_SampGrabber = null;
                }

                if (m_RotateFilter != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_RotateFilter);
                    m_RotateFilter = null;
                }

                if (m_VidControl != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_VidControl);
                    m_VidControl = null;
                }

                if (m_pinStill != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_pinStill);
                    m_pinStill = null;
                }

                if (m_AMVideoProcAmp != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(m_AMVideoProcAmp);
                    m_AMVideoProcAmp = null;
                }

                if (theVideoDevice != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(theVideoDevice);
                    theVideoDevice = null;
                }

                if (theAudioDevice != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(theAudioDevice);
                    theAudioDevice = null;
                }
            }
        }

        /// <summary>
        /// Builds the barcode graph: the preview stream goes to a grabber that calls the caller's
        /// PreviewGrabberCB with RGB24 frames, and a second grabber on the still pin (or the
        /// capture pin if there is no still pin) calls this class with MJPG frames for Snapshot. No
        /// video window is configured here. Exceptions are traced and return false.
        /// </summary>
        public bool VideoPreview_Barcode()
        {
            bool Result = true;
            try
            {
                //site:http://stackoverflow.com/questions/6469496/unable-to-get-data-from-isamplegrabber
                // Add capture filter to our graph.
                DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(theVideoDevice, "Video Capture"));




                //设置视频旋转滤镜
                if (SwitchData.RotateAngle != ScreenOrientation.Angle0 || SwitchData.IsMirror)
                {
                    m_RotateFilter = CreateRotateFilter();
                    DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(m_RotateFilter, "Rotate Filter"));
                    SetRotateFilter(m_RotateFilter);
                }


                IPin pinCap = DsFindPin.ByCategory(theVideoDevice, PinCategory.Capture, 0);
                // Preview resolution comes from Width_Preview and Height_Preview, separate from
                // the photo size applied to the still pin below.
                SetConfigParms(pinCap, SwitchData.Width_Preview, SwitchData.Height_Preview, 24,MediaSubType.MJPG);
                Marshal.ReleaseComObject(pinCap);// to avoid memory leaks


                // Create the Sample Grabber filter.
                ISampleGrabber sampGrabber = new SampleGrabber() as ISampleGrabber;
                IBaseFilter baseGrabFlt = sampGrabber as IBaseFilter;

                // The grabber accepts any video of subtype RGB24, so the graph inserts a converter
                // in front of it when needed.
                ConfigureSampleGrabber(sampGrabber, SwitchData.PreviewGrabberCB, MediaSubType.RGB24);

                DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(baseGrabFlt, "Barcode Grabber"));




                // Connect the Sample Grabber to the Capture output pin.
                DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(PinCategory.Preview, MediaType.Video, theVideoDevice, null, baseGrabFlt));



                //site:http://stackoverflow.com/questions/5134035/take-a-picture-with-directshow-net
                //这个引脚的相片分辨率比预览更高
                m_pinStill = DirectShowLib.DsFindPin.ByCategory(theVideoDevice, PinCategory.Still, 0);

                // Cameras without a still pin fall back to the capture pin, and snapshots then
                // come from the continuous stream.
                if (m_pinStill == null)
                {
                    //site:http://stackoverflow.com/questions/35091476/directshow-net-camera-capture-to-bmp-problems
                    m_pinStill = DirectShowLib.DsFindPin.ByCategory(theVideoDevice, PinCategory.Capture, 0);
                }

                m_VidControl = theVideoDevice as IAMVideoControl;


                SetConfigParms(m_pinStill, SwitchData.Width, SwitchData.Height, 24, MediaSubType.MJPG);


                // Create the Sample Grabber filter.
                m_SampGrabber = new SampleGrabber() as ISampleGrabber;
                // SetOneShot(false) keeps the grabber passing samples after the first one, so the
                // graph does not stop after a single frame.
                m_SampGrabber.SetOneShot(false);
                IBaseFilter baseGrabFlt_SNAPSHOT = m_SampGrabber as IBaseFilter;

                // MJPG here means BufferCB receives compressed JPEG data and takes its decoder
                // path.
                ConfigureSampleGrabber(m_SampGrabber, this, MediaSubType.MJPG);

                DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(baseGrabFlt_SNAPSHOT, "Snapshot Grabber"));


                // With IAMVideoControl the still pin is rendered, so frames only arrive when
                // Snapshot triggers; without it the grabber gets the capture stream.
                if (m_VidControl != null)
                {
                    // Connect the Sample Grabber to the Capture output pin.
                    DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(PinCategory.Still, MediaType.Video, theVideoDevice, null, baseGrabFlt_SNAPSHOT));
                }
                else
                {
                    DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video, theVideoDevice, null, baseGrabFlt_SNAPSHOT));
                }


                //// Retrieve the media type. This is exactly equal to the capture formats we set earlier.
                SaveSizeInfo(m_SampGrabber);

                // Start previewing video data
                DsError.ThrowExceptionForHR(m_mediaControl.Run());



            }
            catch (Exception ue)
            {
                Trace.WriteLine(ue.Message);
                Trace.WriteLine(ue.StackTrace);
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Creates a COM object from a fixed CLSID and casts it to IBaseFilter; SetRotateFilter
        /// later drives it through IIPEffect.
        /// </summary>
        private IBaseFilter CreateRotateFilter()
        {
            // create dmo wrapper object
            Type type = Type.GetTypeFromCLSID(new Guid("{64e05355-4630-4bce-8853-984282312ab2}"));

            object comObj = Activator.CreateInstance(type);

            return (IBaseFilter)comObj;
        }

        /// <summary>
        /// Maps rotation and mirroring to one effect code. Mirroring combined with 90 or 270
        /// degrees uses the opposite rotation plus a horizontal flip, and mirroring at 180 degrees
        /// becomes a vertical flip. An angle outside the four cases leaves the filter unset.
        /// </summary>
        private void SetRotateFilter(IBaseFilter filter)
        {
            IIPEffect iEffect = filter as IIPEffect;

            switch (SwitchData.RotateAngle)
            {
                case ScreenOrientation.Angle0:
                    if (SwitchData.IsMirror) 
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.H_Flip);
                    else
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.Rotate_0);
                    break;

                case ScreenOrientation.Angle90:
                    if (SwitchData.IsMirror) 
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.Rotate_270_HFlip);
                    else
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.Rotate_90);
                    break;

                case ScreenOrientation.Angle180:
                    if (SwitchData.IsMirror) 
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.V_Flip);
                    else
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.Rotate_180);
                    break;

                case ScreenOrientation.Angle270:
                    if (SwitchData.IsMirror) 
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.Rotate_90_HFlip);
                    else
                        iEffect.put_IPEffect(MeldeRel.DShow_.RotateFilter_Operations.Rotate_270);
                    break;
            }
        }

        /// <summary>
        /// 视频预览
        /// </summary>
        private void VideoPreview()
        {
            try
            {
                //site:http://stackoverflow.com/questions/6469496/unable-to-get-data-from-isamplegrabber
                // Add capture filter to our graph.
                DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(theVideoDevice, "Video Capture"));




                //设置视频旋转滤镜
                if (SwitchData.RotateAngle != ScreenOrientation.Angle0 || SwitchData.IsMirror)
                {

                    m_RotateFilter = CreateRotateFilter();
                    DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(m_RotateFilter, "Rotate Filter"));
                    SetRotateFilter(m_RotateFilter);
                }


                // Set the preview video pin resolution
                IPin pinCap = DsFindPin.ByCategory(theVideoDevice, PinCategory.Capture, 0);

                if (SwitchData.IsPreviewSyncPhoto)
                {
                    SetConfigParms(pinCap, SwitchData.Width, SwitchData.Height, 24, MediaSubType.MJPG);
                }
                else
                {
                    SetConfigParms(pinCap, 640, 480, 24, MediaSubType.MJPG);
                }

                // Only this local pin reference is released; the device filter still holds the
                // pin.
                Marshal.ReleaseComObject(pinCap);// to avoid memory leaks
               

                DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(PinCategory.Preview, MediaType.Video, theVideoDevice, null, null));


                m_pinStill = DirectShowLib.DsFindPin.ByCategory(theVideoDevice, PinCategory.Still, 0);

                if(m_pinStill == null)
                {
                    //site:http://stackoverflow.com/questions/35091476/directshow-net-camera-capture-to-bmp-problems
                    m_pinStill = DirectShowLib.DsFindPin.ByCategory(theVideoDevice, PinCategory.Capture, 0);
                }

                m_VidControl = theVideoDevice as IAMVideoControl;


                // The still pin takes the full photo size, so snapshots can be larger than the
                // preview.
                SetConfigParms(m_pinStill, SwitchData.Width, SwitchData.Height, 24, MediaSubType.MJPG);


                // Create the Sample Grabber filter.
                m_SampGrabber = new SampleGrabber() as ISampleGrabber;
                IBaseFilter baseGrabFlt = m_SampGrabber as IBaseFilter;

                // RGB24 makes BufferCB rebuild the bitmap from raw pixels using the size that
                // SaveSizeInfo saved.
                ConfigureSampleGrabber(m_SampGrabber, this, MediaSubType.RGB24);

                DsError.ThrowExceptionForHR(m_graphBuilder.AddFilter(baseGrabFlt, "Ds.NET Grabber"));

                
                if(m_VidControl != null)
                {
                    // Connect the Sample Grabber to the Capture output pin.
                    DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(PinCategory.Still, MediaType.Video, theVideoDevice, null, baseGrabFlt));
                }
                else
                {
                    DsError.ThrowExceptionForHR(m_captureGraphBuilder.RenderStream(PinCategory.Capture, MediaType.Video, theVideoDevice, null, baseGrabFlt));
                }


                //// Retrieve the media type. This is exactly equal to the capture formats we set earlier.
                SaveSizeInfo(m_SampGrabber);



                //site:http://msdn.microsoft.com/en-us/library/windows/desktop/dd390925%28v=vs.85%29.aspx
                // Set the video window to be a child of the main window
                int hr = m_videoWindow.put_Owner(SwitchData.Preview);
                DsError.ThrowExceptionForHR(hr);


                // Set video window style
                hr = m_videoWindow.put_WindowStyle(
                    WindowStyle.Child | WindowStyle.ClipSiblings
                    | WindowStyle.ClipChildren);
                DsError.ThrowExceptionForHR(hr);




                // Make the video window visible, now that it is properly positioned
                hr = m_videoWindow.put_Visible(OABool.True);
                DsError.ThrowExceptionForHR(hr);


                // Start previewing video data
                DsError.ThrowExceptionForHR(m_mediaControl.Run());


            }
            catch (Exception ue)
            {
                Trace.WriteLine(ue.Message);
                Trace.WriteLine(ue.StackTrace);

                throw new Exception("VideoPreview函数出现异常，视频预览失败！");

            }
        }

        /// <summary>
        /// Configure the Sample Grabber
        /// </summary>
        private void ConfigureSampleGrabber(ISampleGrabber sampGrabber, ISampleGrabberCB samplecb, Guid mediatype)
        {

            //site:http://directshownet.sourceforge.net/
            // Set the media type to Video
            AMMediaType media = new AMMediaType();
            media.majorType = MediaType.Video;
            media.subType = mediatype;
            media.formatType = FormatType.VideoInfo;
            DsError.ThrowExceptionForHR(sampGrabber.SetMediaType(media));

            // SetMediaType copies what it needs, so the local type can be freed right away.
            DsUtils.FreeAMMediaType(media);
            media = null;

            DsError.ThrowExceptionForHR(sampGrabber.SetCallback(samplecb, 1));
        }

        /// <summary>
        /// Same pattern as ConfigureSampleGrabber, but for audio with a WaveFormatEx header.
        /// </summary>
        private void ConfigureSampleGrabber_Audio(ISampleGrabber sampGrabber, ISampleGrabberCB samplecb, Guid mediatype)
        {

            //site:http://directshownet.sourceforge.net/
            // Set the media type to Audio
            AMMediaType media = new AMMediaType();
            media.majorType = MediaType.Audio;
            media.subType = mediatype;
            media.formatType = FormatType.WaveEx;
            DsError.ThrowExceptionForHR(sampGrabber.SetMediaType(media));

            DsUtils.FreeAMMediaType(media);
            media = null;

            DsError.ThrowExceptionForHR(sampGrabber.SetCallback(samplecb, 1));
        }

        /// <summary>
        /// Set the Framerate, and video size
        /// </summary>
        private void SetConfigParms(IPin pStill, int iWidth, int iHeight, short iBPP, Guid mediatype)
        {
            //site:http://stackoverflow.com/questions/5134035/take-a-picture-with-directshow-net
            if (iWidth <= 0 && iHeight <= 0)
            {
                return;
            }

            int hr;
            AMMediaType media;
            VideoInfoHeader v;

            IAMStreamConfig videoStreamConfig = pStill as IAMStreamConfig;
            //site:http://msdn.microsoft.com/en-us/library/windows/desktop/dd375345(v=vs.85).aspx


            hr = videoStreamConfig.GetFormat(out media);
            DsError.ThrowExceptionForHR(hr);

            try
            {
                v = new VideoInfoHeader();


                // Copies the native VideoInfoHeader into the managed object so its bitmap header
                // fields can be edited.
                Marshal.PtrToStructure(media.formatPtr, v);

                if (iWidth > 0)
                {
                    v.BmiHeader.Width = iWidth;

                }

                if (iHeight > 0)
                {
                    v.BmiHeader.Height = iHeight;
                }


                if (iBPP > 0)
                {
                    v.BmiHeader.BitCount = iBPP;
                }

                // Copy the media structure back
                Marshal.StructureToPtr(v, media.formatPtr, false);

                media.subType = mediatype;

                // Set the new format
                hr = videoStreamConfig.SetFormat(media);
                DsError.ThrowExceptionForHR(hr);
            }
            finally
            {
                // The finally block frees the format block even when SetFormat throws.
                DsUtils.FreeAMMediaType(media);
                media = null;
            }
        }

        /// <summary>
        /// Reads the type that the grabber actually connected with and stores its subtype and frame
        /// size for BufferCB. A connected format other than VideoInfo, or one with no format block,
        /// throws NotSupportedException.
        /// </summary>
        private void SaveSizeInfo(ISampleGrabber sampGrabber)
        {
            int hr;

            // Get the media type from the SampleGrabber
            AMMediaType media = new AMMediaType();
            hr = sampGrabber.GetConnectedMediaType(media);
            DsError.ThrowExceptionForHR(hr);

            if ((media.formatType != FormatType.VideoInfo) || (media.formatPtr == IntPtr.Zero))
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            // Grab the size info
            m_SampleGrabberType = media.subType;
            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            m_SnapshotWidth = videoInfoHeader.BmiHeader.Width;
            m_SnapshotHeight = videoInfoHeader.BmiHeader.Height;
            Trace.WriteLine(string.Format("SaveSizeInfo width:{0} height:{1} bitcount:{2}", m_SnapshotWidth, m_SnapshotHeight,videoInfoHeader.BmiHeader.BitCount));

            DsUtils.FreeAMMediaType(media);
            media = null;
        }

        /// <summary>
        /// Audio counterpart of SaveSizeInfo; it only checks for a WaveFormatEx header and traces
        /// its fields, storing nothing.
        /// </summary>
        private void SaveSizeInfo_Audio(ISampleGrabber sampGrabber)
        {
            int hr;

            // Get the media type from the SampleGrabber
            AMMediaType media = new AMMediaType();
            hr = sampGrabber.GetConnectedMediaType(media);
            DsError.ThrowExceptionForHR(hr);
            Trace.WriteLine(string.Format("formatType:{0} formatPtr:{1}", media.formatType, media.formatPtr));
            if ((media.formatType != FormatType.WaveEx) || (media.formatPtr == IntPtr.Zero))
            {
                throw new NotSupportedException("Unknown Grabber Media Format");
            }

            WaveFormatEx waveFormat = (WaveFormatEx)Marshal.PtrToStructure(media.formatPtr, typeof(WaveFormatEx));

            Trace.WriteLine(string.Format("wBitsPerSample:{0} nSamplesPerSec:{1} nChannels:{2} nBlockAlign:{3} nAvgBytesPerSec:{4}", waveFormat.wBitsPerSample, waveFormat.nSamplesPerSec, waveFormat.nChannels, waveFormat.nBlockAlign, waveFormat.nAvgBytesPerSec));
            DsUtils.FreeAMMediaType(media);
            media = null;
        }

        /// <summary>
        /// Held by a save task while it writes a file, so only one snapshot is written at a time.
        /// </summary>
        private object m_SaveSnapshotLock = new object();

        /// <summary>
        /// Releases the sample and returns 0; the grabbers in this class are registered with mode
        /// 1, which sends frames to BufferCB.
        /// </summary>
        public int SampleCB(double SampleTime, IMediaSample pSample)
        {
            Marshal.ReleaseComObject(pSample);

            return 0;
        }

        /// <summary>
        /// Walks the pin's capability list and traces each video format (YUY2, MJPG or other) and
        /// each PCM audio format. Each entry's media type and caps buffer are freed in the same
        /// pass.
        /// </summary>
        private void GetStillFormat(IPin pin)
        {
            //site:http://stackoverflow.com/questions/6172465/c-sharp-directshow-example-of-ammediatype-use
            //site:http://directshownet.sourceforge.net/
            IAMStreamConfig videoStreamConfig = pin as IAMStreamConfig;

            int iCount;
            int iSize;

            videoStreamConfig.GetNumberOfCapabilities(out iCount, out iSize);
            Trace.WriteLine(string.Format("count={0} count1={1}",iCount,iSize));
            for (int i = 0; i < iCount; i++)
            {
                AMMediaType media;
                // GetStreamCaps writes a capability structure of iSize bytes here, so a new buffer
                // of that size is allocated for each entry.
                IntPtr myPTR = Marshal.AllocCoTaskMem(iSize);

                videoStreamConfig.GetStreamCaps(i, out media, myPTR);
                Guid mediatype = media.majorType;

                if (mediatype == MediaType.Video)
                {
                    if (media.subType == MediaSubType.YUY2)
                    {
                        Guid curType = media.formatType;
                        if (curType == FormatType.VideoInfo)
                        {
                            VideoInfoHeader videoInfo = new VideoInfoHeader();
                            Marshal.PtrToStructure(media.formatPtr, videoInfo);


                            Trace.WriteLine(string.Format("YUY2 width:{0} height:{1} bit:{2}", videoInfo.BmiHeader.Width, videoInfo.BmiHeader.Height, videoInfo.BmiHeader.BitCount));
                        }
                    }
                    else if (media.subType == MediaSubType.MJPG)
                    {
                        Guid curType = media.formatType;
                        if (curType == FormatType.VideoInfo)
                        {
                            VideoInfoHeader videoInfo = new VideoInfoHeader();
                            Marshal.PtrToStructure(media.formatPtr, videoInfo);


                            Trace.WriteLine(string.Format("MJPG width:{0} height:{1} bit:{2}", videoInfo.BmiHeader.Width, videoInfo.BmiHeader.Height, videoInfo.BmiHeader.BitCount));
                        }
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("Video majorType={0} subType={1} formatType={2}", media.majorType, media.subType, media.formatType));
                    }
                }
                else if (mediatype == MediaType.Audio)
                {
                    if (media.subType == MediaSubType.PCM)
                    {
                        Guid curType = media.formatType;
                        if (curType == FormatType.WaveEx)
                        {
                            WaveFormatEx audio = new WaveFormatEx();
                            Marshal.PtrToStructure(media.formatPtr, audio);


                            Trace.WriteLine(string.Format("PCM wBitsPerSample:{0} nSamplesPerSec:{1} nChannels:{2} nBlockAlign:{3} nAvgBytesPerSec:{4}", audio.wBitsPerSample, audio.nSamplesPerSec, audio.nChannels, audio.nBlockAlign, audio.nAvgBytesPerSec));
                        }
                        else
                        {
                            Trace.WriteLine(string.Format("Aduio majorType={0} subType={1} formatType={2}", media.majorType, media.subType, media.formatType));
                        }
                    }
                }
                else
                {
                    Trace.WriteLine(string.Format("majorType={0} subType={1} formatType={2}", media.majorType, media.subType, media.formatType));
                }
                DsUtils.FreeAMMediaType(media);
                Marshal.FreeCoTaskMem(myPTR);
            }
        }

      


        /// <summary>
        /// Called on a DirectShow streaming thread for every grabbed frame. It acts only while a
        /// snapshot name is pending and the mode is Photo. The buffer is copied before returning,
        /// since pBuffer is valid only during the call, and the file is written on a worker task so
        /// the stream is not blocked. Returning 0 lets the graph continue.
        /// </summary>
        public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
        {
            Trace.WriteLine("BufferCB 1");
            if (!string.IsNullOrEmpty(m_SnapshotName) && SwitchData.SwitchMode == Define.SwitchModes.Photo)
            {
                Trace.WriteLine("BufferCB 2");
                byte[] buf = new byte[BufferLen];

                System.Runtime.InteropServices.Marshal.Copy(pBuffer, buf, 0, BufferLen);
                Trace.WriteLine(string.Format("BufferCB BufferLen={0}", BufferLen));

                //site:http://stackoverflow.com/questions/4899689/convert-bitmap-in-c-sharp-to-jpeg-h264-and-show-preview
                //save the BitmapSource in a file
                Task.Run(() =>
                {
                    // TryEnter makes a task that arrives while another save is running just trace
                    // and return without writing.
                    if (Monitor.TryEnter(m_SaveSnapshotLock))
                    {
                        try
                        {

                            // m_SampleGrabberType comes from SaveSizeInfo. It is MJPG for the
                            // snapshot grabber in barcode mode and RGB24 in plain preview.
                            if (m_SampleGrabberType == MediaSubType.MJPG)
                            {
                                Trace.WriteLine("BufferCB MJPG");
                                using (System.IO.MemoryStream stream = new System.IO.MemoryStream(buf))
                                {
                                    // The MJPG buffer is a complete JPEG, so it is decoded and
                                    // then re-encoded with rotation and mirroring applied.
                                    var decoder = new System.Windows.Media.Imaging.JpegBitmapDecoder(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.None);

                                    using (System.IO.FileStream ms = new System.IO.FileStream(m_SnapshotName, System.IO.FileMode.Create))
                                    {
                                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                        encoder.QualityLevel = 90;
                                        encoder.FlipHorizontal = SwitchData.IsMirror;
                                        // The cast maps by underlying integer onto WPF Rotation
                                        // (Rotate0, Rotate90, Rotate180, Rotate270), so it depends
                                        // on ScreenOrientation using the same order and values.
                                        encoder.Rotation = (Rotation)SwitchData.RotateAngle;
                                        encoder.Frames.Add(decoder.Frames[0]);
                                        encoder.Save(ms);

                                    }
                                }
                            }
                            else if (m_SampleGrabberType == MediaSubType.RGB24)
                            {
                                Trace.WriteLine("BufferCB RGB24");
                                int nWidth = m_SnapshotWidth;
                                int nHeight = m_SnapshotHeight;
                                double dpiX = 96;
                                double dpiY = 96;
                                System.Windows.Media.PixelFormat pixelFormat = System.Windows.Media.PixelFormats.Bgr24;
                                // Bytes per row for Bgr24: (24 + 7) / 8 = 3 bytes per pixel, so a
                                // 640-pixel row gives 1920. No row padding is added, so the buffer
                                // is read as tightly packed rows.
                                int nStride = (pixelFormat.BitsPerPixel + 7) / 8 * nWidth;

                                BitmapSource bmpSource = BitmapSource.Create(nWidth, nHeight, dpiX, dpiY, pixelFormat,
                                        null, buf, nStride);

                                using (System.IO.FileStream ms = new System.IO.FileStream(m_SnapshotName, System.IO.FileMode.Create))
                                {
                                    JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                    // RGB24 video frames with a positive height are stored
                                    // bottom-up, so the encoder flips vertically to put the image
                                    // upright.
                                    encoder.FlipVertical = true;
                                    encoder.QualityLevel = 90;
                                    encoder.FlipHorizontal = SwitchData.IsMirror;
                                    encoder.Rotation = (Rotation)SwitchData.RotateAngle;
                                    encoder.Frames.Add(BitmapFrame.Create(bmpSource));
                                    encoder.Save(ms);
                                }
                            }
                            else
                            {
                                Trace.WriteLine("not match subtype");
                            }
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine(ex.Message);
                            Trace.WriteLine(ex.StackTrace);
                        }
                        finally
                        {
                            // Clearing the name makes later buffers skip saving, and setting the
                            // event releases Snapshot's wait. Both run whether or not the save
                            // succeeded.
                            m_SnapshotName = "";
                            Trace.WriteLine("BufferCB SetEvent");
                            m_WaitSnapshot.Set();
                            Trace.WriteLine("BufferCB SetEvent 1");
                        }
                        Monitor.Exit(m_SaveSnapshotLock);
                    }
                    else
                    {
                        Trace.WriteLine(string.Format("BufferCB more {0}", BufferLen));
                    }
                });
            }
            else
            {
                Trace.WriteLine("BufferCB 100");
            }

            return 0;
        }
    }
}

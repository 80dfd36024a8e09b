// Stand-in for DirectShowLib (DirectShow.NET), Windows' DirectShow camera stack and a camera.
// Written for building and testing MeldeRel where Windows is missing: it holds only the types and
// members that MeldeRel calls. The graph connects and keeps formats but makes no pictures; on a
// tablet the real DirectShowLib.dll replaces it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

[assembly: InternalsVisibleTo("MediaFoundation")]

namespace DirectShowLib
{
    /// <summary>
    /// Base of every stand-in object that MeldeRel may hand to Marshal.ReleaseComObject. The
    /// runtime treats a class derived from a ComImport class as a COM object, so the release
    /// succeeds; each derived class calls Register from its static constructor, which gives the
    /// runtime a plain object as the unmanaged part instead of creating one by CLSID. Under Mono
    /// such objects are reached through a proxy: other objects use their properties and methods,
    /// never their fields, nor the methods of System.Object.
    /// </summary>
    [ComImport, Guid("5b3c1f0e-7d2a-4c86-9b41-2f6e8a0d7c13")]
    public class ComStandIn
    {
    }

    internal static class ComStandIns
    {
        internal static void Register()
        {
            ExtensibleClassFactory.RegisterObjectCreationCallback(aggregator => Marshal.GetIUnknownForObject(new object()));
        }
    }

    /// <summary>
    /// The cameras of the stand-in tablet. Media Foundation's stand-in lists the same ones.
    /// </summary>
    internal static class StandInDevices
    {
        internal static readonly string[] VideoNames = { "8M Rear Camera", "Front Camera" };
        internal static readonly string[] AudioNames = { "Microphone Array" };
    }

    #region Guids and enums

    public static class FilterCategory
    {
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
        public static readonly Guid AudioInputDevice = new Guid("33d9a762-90c8-11d0-bd43-00a0c911ce86");
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
        public static readonly Guid Still = new Guid("fb6c428a-0353-11d1-905f-0000c0cc16ba");
    }

    public static class MediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
    }

    public static class MediaSubType
    {
        public static readonly Guid MJPG = new Guid("47504a4d-0000-0010-8000-00aa00389b71");
        public static readonly Guid YUY2 = new Guid("32595559-0000-0010-8000-00aa00389b71");
        public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00aa00389b71");
        public static readonly Guid Asf = new Guid("3db80f90-9412-11d1-aded-0000f8754b99");
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }

    [Flags]
    public enum WindowStyle
    {
        ClipChildren = 0x02000000,
        ClipSiblings = 0x04000000,
        Child = 0x40000000,
    }

    public enum OABool
    {
        False = 0,
        True = -1,
    }

    [Flags]
    public enum VideoControlFlags
    {
        Trigger = 0x4,
    }

    public enum VideoProcAmpProperty
    {
        WhiteBalance = 6,
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        Auto = 0x1,
        Manual = 0x2,
    }

    #endregion

    #region Structures

    /// <summary>
    /// formatPtr points at formatSize bytes of unmanaged memory that DsUtils.FreeAMMediaType frees.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int ImageSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    #endregion

    #region Interfaces

    public interface IMediaSample
    {
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface IBaseFilter
    {
    }

    public interface IPin
    {
    }

    public interface IFileSinkFilter
    {
    }

    public interface IMediaEventEx
    {
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);
    }

    public interface IMediaControl
    {
        int Run();
        int Stop();
    }

    public interface IVideoWindow
    {
        int put_Owner(IntPtr Owner);
        int put_WindowStyle(WindowStyle WindowStyle);
        int put_Visible(OABool Visible);
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);
        int SetOutputFileName(Guid pType, string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink);
        int RenderStream(Guid? PinCategory, Guid? MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);
        int GetFormat(out AMMediaType pmt);
        int GetNumberOfCapabilities(out int piCount, out int piSize);
        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface IAMVideoControl
    {
        int SetMode(IPin pPin, VideoControlFlags Mode);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags);
        int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags);
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool OneShot);
        int SetMediaType(AMMediaType pmt);
        int GetConnectedMediaType(AMMediaType pmt);
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    #endregion

    #region Helpers

    public static class DsError
    {
        /// <summary>
        /// Throws for a failure code, that is any negative value; success codes pass.
        /// </summary>
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
        }
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType != null && mediaType.formatPtr != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
        }

        /// <summary>
        /// Copies the type with a format block of its own.
        /// </summary>
        internal static void CopyMediaType(AMMediaType source, AMMediaType target)
        {
            target.majorType = source.majorType;
            target.subType = source.subType;
            target.formatType = source.formatType;
            target.formatSize = source.formatSize;
            target.formatPtr = IntPtr.Zero;
            if (source.formatPtr != IntPtr.Zero && source.formatSize > 0)
            {
                var bytes = new byte[source.formatSize];
                Marshal.Copy(source.formatPtr, bytes, 0, bytes.Length);
                target.formatPtr = Marshal.AllocCoTaskMem(bytes.Length);
                Marshal.Copy(bytes, 0, target.formatPtr, bytes.Length);
            }
        }

        internal static AMMediaType CreateMediaType(Guid major, Guid sub, Guid format, object block)
        {
            var media = new AMMediaType { majorType = major, subType = sub, formatType = format, formatSize = Marshal.SizeOf(block) };
            media.formatPtr = Marshal.AllocCoTaskMem(media.formatSize);
            Marshal.StructureToPtr(block, media.formatPtr, false);
            return media;
        }
    }

    public static class DsFindPin
    {
        /// <summary>
        /// The index counts only the pins of that category; null when there is none.
        /// </summary>
        public static IPin ByCategory(IBaseFilter vSource, Guid PinCategory, int iIndex)
        {
            var device = vSource as DeviceFilter;
            if (device == null)
            {
                return null;
            }
            var found = device.Pins.FindAll(x => x.Category == PinCategory);
            return iIndex < found.Count ? found[iIndex] : null;
        }
    }

    public class DsDevice
    {
        private DsDevice(string name, Guid category)
        {
            Name = name;
            Mon = new DeviceMoniker(category);
        }

        public string Name { get; private set; }
        public DeviceMoniker Mon { get; private set; }

        public static DsDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            string[] names = FilterCategory == DirectShowLib.FilterCategory.VideoInputDevice ? StandInDevices.VideoNames
                : FilterCategory == DirectShowLib.FilterCategory.AudioInputDevice ? StandInDevices.AudioNames
                : new string[0];
            return Array.ConvertAll(names, x => new DsDevice(x, FilterCategory));
        }
    }

    /// <summary>
    /// Binds to a new filter for the device each time, as a device moniker does.
    /// </summary>
    public class DeviceMoniker
    {
        private readonly Guid m_Category;

        internal DeviceMoniker(Guid category)
        {
            m_Category = category;
        }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            ppvResult = new DeviceFilter(m_Category == FilterCategory.AudioInputDevice);
        }
    }

    #endregion

    #region Filters

    /// <summary>
    /// A capture device: a capture and a still pin for video, a capture pin for audio. The video
    /// filter answers white-balance requests within its range.
    /// </summary>
    internal class DeviceFilter : ComStandIn, IBaseFilter, IAMVideoProcAmp
    {
        static DeviceFilter() { ComStandIns.Register(); }

        internal List<StandInPin> Pins { get; } = new List<StandInPin>();
        private readonly VideoProcAmp m_ProcAmp = new VideoProcAmp();

        internal DeviceFilter(bool audio)
        {
            if (audio)
            {
                Pins.Add(new StandInPin(PinCategory.Capture, DsUtils.CreateMediaType(MediaType.Audio, MediaSubType.PCM, FormatType.WaveEx,
                    new WaveFormatEx { wFormatTag = 1, nChannels = 2, nSamplesPerSec = 44100, wBitsPerSample = 16, nBlockAlign = 4, nAvgBytesPerSec = 176400 })));
            }
            else
            {
                Pins.Add(new StandInPin(PinCategory.Capture, VideoType(640, 480)));
                Pins.Add(new StandInPin(PinCategory.Still, VideoType(640, 480)));
            }
        }

        private static AMMediaType VideoType(int width, int height)
        {
            var header = new BitmapInfoHeader { Size = Marshal.SizeOf(typeof(BitmapInfoHeader)), Width = width, Height = height, Planes = 1, BitCount = 24 };
            return DsUtils.CreateMediaType(MediaType.Video, MediaSubType.MJPG, FormatType.VideoInfo, new VideoInfoHeader { AvgTimePerFrame = 333333, BmiHeader = header });
        }

        public int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags)
        {
            return m_ProcAmp.GetRange(Property, out pMin, out pMax, out pSteppingDelta, out pDefault, out pCapsFlags);
        }

        public int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags)
        {
            return m_ProcAmp.Set(Property, lValue, Flags);
        }
    }

    /// <summary>
    /// The white-balance control of a stand-in camera, in kelvin.
    /// </summary>
    internal class VideoProcAmp
    {
        internal const int Min = 2800, Max = 6500, Step = 100, Default = 4600;

        internal int GetRange(VideoProcAmpProperty Property, out int pMin, out int pMax, out int pSteppingDelta, out int pDefault, out VideoProcAmpFlags pCapsFlags)
        {
            pMin = Min;
            pMax = Max;
            pSteppingDelta = Step;
            pDefault = Default;
            pCapsFlags = VideoProcAmpFlags.Auto | VideoProcAmpFlags.Manual;
            return 0;
        }

        /// <summary>
        /// A manual value outside the range or off the step is refused with E_INVALIDARG.
        /// </summary>
        internal int Set(VideoProcAmpProperty Property, int lValue, VideoProcAmpFlags Flags)
        {
            if (Flags == VideoProcAmpFlags.Manual && (lValue < Min || lValue > Max || lValue % Step != 0))
            {
                return unchecked((int)0x80070057);
            }
            return 0;
        }
    }

    /// <summary>
    /// Keeps the format last set on it and hands out copies of it.
    /// </summary>
    internal class StandInPin : ComStandIn, IPin, IAMStreamConfig
    {
        static StandInPin() { ComStandIns.Register(); }

        private readonly AMMediaType m_Format;

        internal StandInPin(Guid category, AMMediaType format)
        {
            Category = category;
            m_Format = format;
        }

        internal Guid Category { get; private set; }

        internal AMMediaType Format
        {
            get { return m_Format; }
        }

        public int GetFormat(out AMMediaType pmt)
        {
            pmt = new AMMediaType();
            DsUtils.CopyMediaType(m_Format, pmt);
            return 0;
        }

        /// <summary>
        /// A type of another major type or format is refused with VFW_E_INVALIDMEDIATYPE.
        /// </summary>
        public int SetFormat(AMMediaType pmt)
        {
            if (pmt == null || pmt.majorType != m_Format.majorType || pmt.formatType != m_Format.formatType)
            {
                return unchecked((int)0x80040200);
            }
            DsUtils.FreeAMMediaType(m_Format);
            DsUtils.CopyMediaType(pmt, m_Format);
            return 0;
        }

        public int GetNumberOfCapabilities(out int piCount, out int piSize)
        {
            piCount = 1;
            piSize = 64;
            return 0;
        }

        public int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC)
        {
            return GetFormat(out ppmt);
        }
    }

    /// <summary>
    /// Takes the type of the pin rendered into it, with the subtype asked for by SetMediaType
    /// when one was asked for, as a decoder between them would give.
    /// </summary>
    public class SampleGrabber : ComStandIn, ISampleGrabber, IBaseFilter
    {
        static SampleGrabber() { ComStandIns.Register(); }

        private Guid m_SubType = Guid.Empty;
        private AMMediaType m_Connected;

        public int SetOneShot(bool OneShot)
        {
            return 0;
        }

        public int SetMediaType(AMMediaType pmt)
        {
            m_SubType = pmt.subType;
            return 0;
        }

        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            return 0;
        }

        internal void Connect(AMMediaType pinType)
        {
            m_Connected = new AMMediaType();
            DsUtils.CopyMediaType(pinType, m_Connected);
            if (m_SubType != Guid.Empty)
            {
                m_Connected.subType = m_SubType;
            }
        }

        /// <summary>
        /// VFW_E_NOT_CONNECTED until a stream is rendered into the grabber.
        /// </summary>
        public int GetConnectedMediaType(AMMediaType pmt)
        {
            if (m_Connected == null)
            {
                return unchecked((int)0x80040209);
            }
            DsUtils.CopyMediaType(m_Connected, pmt);
            return 0;
        }
    }

    public class SmartTee : ComStandIn, IBaseFilter
    {
        static SmartTee() { ComStandIns.Register(); }
    }

    internal class FileWriter : ComStandIn, IBaseFilter, IFileSinkFilter
    {
        static FileWriter() { ComStandIns.Register(); }
    }

    /// <summary>
    /// The graph keeps its filters; it runs without a video window to draw into.
    /// </summary>
    public class FilterGraph : ComStandIn, IGraphBuilder, IMediaControl, IVideoWindow, IMediaEventEx
    {
        static FilterGraph() { ComStandIns.Register(); }

        internal List<IBaseFilter> Filters { get; } = new List<IBaseFilter>();

        /// <summary>
        /// A null filter is refused with E_POINTER.
        /// </summary>
        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            if (pFilter == null)
            {
                return unchecked((int)0x80004003);
            }
            Filters.Add(pFilter);
            return 0;
        }

        public int Run()
        {
            return 0;
        }

        public int Stop()
        {
            return 0;
        }

        public int put_Owner(IntPtr Owner)
        {
            return 0;
        }

        public int put_WindowStyle(WindowStyle WindowStyle)
        {
            return 0;
        }

        public int put_Visible(OABool Visible)
        {
            return 0;
        }
    }

    /// <summary>
    /// Connects a device pin, found by category, to the filter rendered into; a preview request
    /// on a device without a preview pin takes the capture pin, as a smart tee would.
    /// </summary>
    public class CaptureGraphBuilder2 : ComStandIn, ICaptureGraphBuilder2
    {
        static CaptureGraphBuilder2() { ComStandIns.Register(); }

        private FilterGraph m_Graph;

        public int SetFiltergraph(IGraphBuilder pfg)
        {
            m_Graph = pfg as FilterGraph;
            return m_Graph == null ? unchecked((int)0x80004003) : 0;
        }

        public int SetOutputFileName(Guid pType, string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink)
        {
            var writer = new FileWriter();
            ppbf = writer;
            ppSink = writer;
            return m_Graph.AddFilter(writer, "File Writer");
        }

        /// <summary>
        /// E_FAIL for a source outside the graph or a device without such a pin.
        /// </summary>
        public int RenderStream(Guid? PinCategory, Guid? MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
        {
            var device = pSource as DeviceFilter;
            if (m_Graph == null || device == null || m_Graph.Filters.Exists(x => ReferenceEquals(x, device)) == false)
            {
                return unchecked((int)0x80004005);
            }
            var category = PinCategory ?? DirectShowLib.PinCategory.Capture;
            var pin = DsFindPin.ByCategory(device, category, 0) as StandInPin;
            if (pin == null && category == DirectShowLib.PinCategory.Preview)
            {
                pin = DsFindPin.ByCategory(device, DirectShowLib.PinCategory.Capture, 0) as StandInPin;
            }
            if (pin == null || (MediaType != null && MediaType != pin.Format.majorType))
            {
                return unchecked((int)0x80004005);
            }
            var grabber = pfRenderer as SampleGrabber;
            if (grabber != null)
            {
                grabber.Connect(pin.Format);
            }
            return 0;
        }
    }

    #endregion
}

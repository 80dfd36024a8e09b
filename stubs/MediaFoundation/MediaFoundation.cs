// Stand-in for MediaFoundation.NET, Windows' Media Foundation capture engine and a camera.
// Written for building and testing MeldeRel where Windows is missing: it holds only the types and
// members that MeldeRel calls. Attribute stores keep what is set on them, the engine keeps its
// sinks and device types and answers each call with the event the caller waits for; it makes no
// pictures and writes no files. On a tablet the real MediaFoundation.dll replaces it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DirectShowLib;
using MediaFoundation.Misc;
using MediaFoundation.ReadWrite;
using MediaFoundation.Transform;

namespace MediaFoundation
{
    #region HResult, Guids and enums

    /// <summary>
    /// Imitates the Media Foundation capture engine and the helpers around it. Attribute stores are
    /// dictionaries keyed by GUID, and one of these stores also serves as a media type and as a
    /// device activator. The class factory creates an engine whose Initialize, preview, record and
    /// photo calls check the source and sinks that earlier calls set up. The engine reports most
    /// finished steps straight back through the event callback. The capture source checks media
    /// types against a fixed list of NV12 sizes, and the sinks only keep the streams and file names
    /// given to them.
    /// </summary>
    public enum HResult
    {
        S_OK = 0,
        E_POINTER = unchecked((int)0x80004003),
        E_INVALIDARG = unchecked((int)0x80070057),
        MF_E_INVALIDREQUEST = unchecked((int)0xC00D36B2),
        MF_E_INVALIDSTREAMNUMBER = unchecked((int)0xC00D36B3),
        MF_E_INVALIDMEDIATYPE = unchecked((int)0xC00D36B4),
        MF_E_NOT_INITIALIZED = unchecked((int)0xC00D36B6),
        MF_E_NO_MORE_TYPES = unchecked((int)0xC00D36B9),
        MF_E_INVALIDINDEX = unchecked((int)0xC00D36BF),
        MF_E_UNSUPPORTED_BYTESTREAM_TYPE = unchecked((int)0xC00D36C4),
        MF_E_ATTRIBUTENOTFOUND = unchecked((int)0xC00D36E6),
        MF_E_INVALIDTYPE = unchecked((int)0xC00D36BD),
    }

    public static class MFAttributesClsid
    {
        public static readonly Guid MF_MT_MAJOR_TYPE = new Guid("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
        public static readonly Guid MF_MT_SUBTYPE = new Guid("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
        public static readonly Guid MF_MT_FRAME_SIZE = new Guid("1652c33d-d6b2-4012-b834-72030849a37d");
        public static readonly Guid MF_MT_FRAME_RATE = new Guid("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
        public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
        public static readonly Guid MF_MT_INTERLACE_MODE = new Guid("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
        public static readonly Guid MF_MT_ALL_SAMPLES_INDEPENDENT = new Guid("c9173739-5e56-461c-b713-46fb995cb95f");
        public static readonly Guid MF_MT_AVG_BITRATE = new Guid("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
        public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME = new Guid("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
        public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE = new Guid("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
        public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK = new Guid("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
        public static readonly Guid MF_CAPTURE_ENGINE_D3D_MANAGER = new Guid("76e25e7b-d595-4283-962c-c594afd78ddf");
        public static readonly Guid MF_LOW_LATENCY = new Guid("9c27891a-ed7a-40e1-88e8-b22727a024ee");
        public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new Guid("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    }

    public static class MFMediaType
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
        public static readonly Guid Image = new Guid("72178c23-e45b-11d5-bc2a-00b0d0f3f4ab");
        public static readonly Guid NV12 = new Guid("3231564e-0000-0010-8000-00aa00389b71");
        public static readonly Guid RGB24 = new Guid("00000014-0000-0010-8000-00aa00389b71");
        public static readonly Guid RGB32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid MFVideoFormat_H264_ES = new Guid("3f40f4f0-5622-4ff8-b6d8-a17a584bee5e");
        public static readonly Guid WMV3 = new Guid("33564d57-0000-0010-8000-00aa00389b71");
        public static readonly Guid AAC = new Guid("00001610-0000-0010-8000-00aa00389b71");
        public static readonly Guid WMAudioV9 = new Guid("00000162-0000-0010-8000-00aa00389b71");
    }

    public static class CLSID
    {
        public static readonly Guid CLSID_MFCaptureEngine = new Guid("efce38d3-8914-4674-a7df-ae1b3d654b8a");
        public static readonly Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID = new Guid("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
    }

    /// <summary>
    /// Extended types of the capture engine's events.
    /// </summary>
    public static class MF_CAPTURE_ENGINE
    {
        public static readonly Guid INITIALIZED = new Guid("219992bc-cf92-4531-a1ae-96e1e886c8f1");
        public static readonly Guid PREVIEW_STARTED = new Guid("a416df21-f9d3-4a74-991b-b817298952c4");
        public static readonly Guid PREVIEW_STOPPED = new Guid("13d5143c-1edd-4e50-a2ef-350a47678060");
        public static readonly Guid RECORD_STOPPED = new Guid("55e5200a-f98f-4c83-a614-3f8e0d8b2a1a");
        public static readonly Guid PHOTO_TAKEN = new Guid("3c50c445-7304-48eb-865d-bba19ba3af5c");
        public static readonly Guid ERROR = new Guid("46b89fc6-33cc-4399-9dad-784de77d587c");
        public static readonly Guid D3D_MANAGER = new Guid("76e25e7b-d595-4283-962c-c594afd78ddf");
    }

    public enum MF_CAPTURE_ENGINE_SINK_TYPE
    {
        Record = 0,
        Preview = 1,
        Photo = 2,
    }

    public enum MF_CAPTURE_ENGINE_DEVICE_TYPE
    {
        Audio = 0,
        Video = 1,
    }

    #endregion

    #region Interfaces

    public interface IMFAttributes
    {
        HResult GetItem(Guid guidKey, PropVariant pValue);
        HResult SetItem(Guid guidKey, PropVariant Value);
        HResult GetGUID(Guid guidKey, out Guid pguidValue);
        HResult SetGUID(Guid guidKey, Guid guidValue);
        HResult SetUINT32(Guid guidKey, int unValue);
        HResult SetUnknown(Guid guidKey, object pUnknown);
        HResult GetAllocatedString(Guid guidKey, out string ppwszValue, out int pcchLength);
    }

    public interface IMFMediaType : IMFAttributes
    {
    }

    public interface IMFActivate : IMFAttributes
    {
    }

    public interface IMFMediaEvent
    {
        HResult GetStatus(out HResult phrStatus);
        HResult GetExtendedType(out Guid pguidExtendedType);
    }

    public interface IMFMediaBuffer
    {
        HResult Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
        HResult Unlock();
        HResult GetCurrentLength(out int pcbCurrentLength);
    }

    public interface IMFSample
    {
        HResult GetBufferByIndex(int dwIndex, out IMFMediaBuffer ppBuffer);
        HResult ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
    }

    public interface IMFCollection
    {
        HResult GetElement(int dwElementIndex, out object ppUnkElement);
    }

    public interface IMFMediaSource
    {
    }

    public interface IMFCaptureEngineOnEventCallback
    {
        HResult OnEvent(IMFMediaEvent pEvent);
    }

    public interface IMFCaptureEngineOnSampleCallback
    {
        HResult OnSample(IMFSample pSample);
    }

    public interface IMFCaptureSink
    {
        HResult AddStream(int dwSourceStreamIndex, IMFMediaType pMediaType, IMFAttributes pAttributes, out int pdwSinkStreamIndex);
        HResult RemoveAllStreams();
    }

    public interface IMFCapturePreviewSink : IMFCaptureSink
    {
        HResult SetRenderHandle(IntPtr handle);
        HResult SetSampleCallback(int dwStreamSinkIndex, IMFCaptureEngineOnSampleCallback pCallback);
        HResult SetRotation(int dwStreamIndex, int dwRotationValue);
    }

    public interface IMFCaptureRecordSink : IMFCaptureSink
    {
        HResult SetOutputFileName(string fileName);
        HResult SetRotation(int dwStreamIndex, int dwRotationValue);
    }

    public interface IMFCapturePhotoSink : IMFCaptureSink
    {
        HResult SetOutputFileName(string fileName);
    }

    public interface IMFCaptureSource
    {
        HResult GetCaptureDeviceSource(MF_CAPTURE_ENGINE_DEVICE_TYPE mfCaptureEngineDeviceType, out IMFMediaSource ppMediaSource);
        HResult GetAvailableDeviceMediaType(int dwSourceStreamIndex, int dwMediaTypeIndex, out IMFMediaType ppMediaType);
        HResult SetCurrentDeviceMediaType(int dwSourceStreamIndex, IMFMediaType pMediaType);
        HResult GetCurrentDeviceMediaType(int dwSourceStreamIndex, out IMFMediaType ppMediaType);
        HResult AddEffect(int dwSourceStreamIndex, object pUnknown);
        HResult RemoveAllEffects(int dwSourceStreamIndex);
    }

    public interface IMFCaptureEngine
    {
        HResult Initialize(IMFCaptureEngineOnEventCallback pEventCallback, IMFAttributes pAttributes, object pAudioSource, object pVideoSource);
        HResult StartPreview();
        HResult StopPreview();
        HResult StartRecord();
        HResult StopRecord(bool bFinalize, bool bFlushUnprocessedSamples);
        HResult TakePhoto();
        HResult GetSink(MF_CAPTURE_ENGINE_SINK_TYPE mfCaptureEngineSinkType, out IMFCaptureSink ppSink);
        HResult GetSource(out IMFCaptureSource ppSource);
    }

    public interface IMFCaptureEngineClassFactory
    {
        HResult CreateInstance(Guid clsid, Guid riid, out object ppvObject);
    }

    #endregion

    #region Functions

    public static class MF
    {
        public static IMFAttributes CreateAttributes(int cInitialSize)
        {
            return new MFAttributes();
        }

        public static HResult CreateAttributes(int cInitialSize, out IMFAttributes ppMFAttributes)
        {
            ppMFAttributes = new MFAttributes();
            return HResult.S_OK;
        }

        public static IMFMediaType CreateMediaType()
        {
            return new MFAttributes();
        }

        public static HResult CreateMediaType(out IMFMediaType ppMFType)
        {
            ppMFType = new MFAttributes();
            return HResult.S_OK;
        }

        /// <summary>
        /// The stand-in decodes no files, so it refuses every one.
        /// </summary>
        public static HResult CreateSourceReaderFromURL(string pwszURL, IMFAttributes pAttributes, out IMFSourceReader ppSourceReader)
        {
            ppSourceReader = null;
            return HResult.MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
        }

        /// <summary>
        /// One stereo 44.1 kHz type of the asked subtype.
        /// </summary>
        public static HResult TranscodeGetAudioOutputAvailableTypes(Guid guidSubType, MFT_EnumFlag dwMFTFlags, IMFAttributes pCodecConfig, out IMFCollection ppAvailableTypes)
        {
            var type = new MFAttributes();
            type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Audio);
            type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, guidSubType);
            ppAvailableTypes = new MFCollection(type);
            return HResult.S_OK;
        }
    }

    public static class MFExtern
    {
        public static HResult MFCreateAttributes(out IMFAttributes ppMFAttributes, int cInitialSize)
        {
            return MF.CreateAttributes(cInitialSize, out ppMFAttributes);
        }

        /// <summary>
        /// Lists the stand-in cameras for the video capture source type, and nothing else.
        /// </summary>
        public static HResult MFEnumDeviceSources(IMFAttributes pAttributes, out IMFActivate[] pppSourceActivate, out int pcSourceActivate)
        {
            Guid type;
            HResult hr = pAttributes.GetGUID(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, out type);
            pppSourceActivate = new IMFActivate[0];
            if (hr == HResult.S_OK && type == CLSID.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID)
            {
                pppSourceActivate = Array.ConvertAll(StandInDevices.VideoNames, name =>
                {
                    var activate = new MFAttributes();
                    activate.SetItem(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME, new PropVariant(name));
                    activate.SetItem(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, new PropVariant(@"\\?\usb#" + name));
                    return (IMFActivate)activate;
                });
            }
            pcSourceActivate = pppSourceActivate.Length;
            return hr;
        }

        /// <summary>
        /// Sizes and ratios are kept as one 64-bit value, the first number in the high half.
        /// </summary>
        public static HResult MFGetAttributeSize(IMFAttributes pAttributes, Guid guidKey, out int punWidth, out int punHeight)
        {
            var value = new PropVariant();
            HResult hr = pAttributes.GetItem(guidKey, value);
            if (hr == HResult.S_OK && (value.Value is long) == false)
            {
                hr = HResult.MF_E_INVALIDTYPE;
            }
            long packed = hr == HResult.S_OK ? (long)value.Value : 0;
            punWidth = (int)(packed >> 32);
            punHeight = (int)(packed & 0xFFFFFFFF);
            return hr;
        }

        public static HResult MFSetAttributeSize(IMFAttributes pAttributes, Guid guidKey, int unWidth, int unHeight)
        {
            return pAttributes.SetItem(guidKey, new PropVariant(((long)unWidth << 32) | (uint)unHeight));
        }

        public static HResult MFGetAttributeRatio(IMFAttributes pAttributes, Guid guidKey, out int punNumerator, out int punDenominator)
        {
            return MFGetAttributeSize(pAttributes, guidKey, out punNumerator, out punDenominator);
        }
    }

    #endregion

    #region Stand-in objects

    /// <summary>
    /// One attribute store serves as attributes, media type and device activator.
    /// </summary>
    internal class MFAttributes : ComStandIn, IMFMediaType, IMFActivate
    {
        static MFAttributes() { ComStandIns.Register(); }

        private readonly Dictionary<Guid, object> m_Items = new Dictionary<Guid, object>();

        public HResult GetItem(Guid guidKey, PropVariant pValue)
        {
            object value;
            if (m_Items.TryGetValue(guidKey, out value) == false)
            {
                return HResult.MF_E_ATTRIBUTENOTFOUND;
            }
            pValue.Value = value;
            return HResult.S_OK;
        }

        public HResult SetItem(Guid guidKey, PropVariant Value)
        {
            m_Items[guidKey] = Value.Value;
            return HResult.S_OK;
        }

        public HResult GetGUID(Guid guidKey, out Guid pguidValue)
        {
            object value;
            pguidValue = Guid.Empty;
            if (m_Items.TryGetValue(guidKey, out value) == false)
            {
                return HResult.MF_E_ATTRIBUTENOTFOUND;
            }
            if ((value is Guid) == false)
            {
                return HResult.MF_E_INVALIDTYPE;
            }
            pguidValue = (Guid)value;
            return HResult.S_OK;
        }

        public HResult SetGUID(Guid guidKey, Guid guidValue)
        {
            m_Items[guidKey] = guidValue;
            return HResult.S_OK;
        }

        public HResult SetUINT32(Guid guidKey, int unValue)
        {
            m_Items[guidKey] = unValue;
            return HResult.S_OK;
        }

        public HResult SetUnknown(Guid guidKey, object pUnknown)
        {
            m_Items[guidKey] = pUnknown;
            return HResult.S_OK;
        }

        public HResult GetAllocatedString(Guid guidKey, out string ppwszValue, out int pcchLength)
        {
            object value;
            m_Items.TryGetValue(guidKey, out value);
            ppwszValue = value as string;
            pcchLength = ppwszValue == null ? 0 : ppwszValue.Length;
            return ppwszValue != null ? HResult.S_OK : value == null ? HResult.MF_E_ATTRIBUTENOTFOUND : HResult.MF_E_INVALIDTYPE;
        }

        internal MFAttributes Clone()
        {
            var copy = new MFAttributes();
            foreach (var item in m_Items)
            {
                copy.SetItem(item.Key, new PropVariant(item.Value));
            }
            return copy;
        }
    }

    internal class MFCollection : ComStandIn, IMFCollection
    {
        static MFCollection() { ComStandIns.Register(); }

        private readonly object[] m_Elements;

        internal MFCollection(params object[] elements)
        {
            m_Elements = elements;
        }

        public HResult GetElement(int dwElementIndex, out object ppUnkElement)
        {
            bool inside = dwElementIndex >= 0 && dwElementIndex < m_Elements.Length;
            ppUnkElement = inside ? m_Elements[dwElementIndex] : null;
            return inside ? HResult.S_OK : HResult.MF_E_INVALIDINDEX;
        }
    }

    internal class MFMediaEvent : ComStandIn, IMFMediaEvent
    {
        static MFMediaEvent() { ComStandIns.Register(); }

        private readonly Guid m_Type;

        internal MFMediaEvent(Guid type)
        {
            m_Type = type;
        }

        public HResult GetStatus(out HResult phrStatus)
        {
            // Every event reports success, unlike the real engine, whose events carry the failure
            // code of a step that went wrong, so a caller's error handling for failed events is
            // never reached with this stub.
            phrStatus = HResult.S_OK;
            return HResult.S_OK;
        }

        public HResult GetExtendedType(out Guid pguidExtendedType)
        {
            pguidExtendedType = m_Type;
            return HResult.S_OK;
        }
    }

    /// <summary>
    /// The camera's device source; it carries the white-balance control as a real one does.
    /// </summary>
    internal class MFMediaSource : ComStandIn, IMFMediaSource, IAMVideoProcAmp
    {
        static MFMediaSource() { ComStandIns.Register(); }

        private readonly VideoProcAmp m_ProcAmp = new VideoProcAmp();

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
    /// The camera's streams: the preview and record selectors share stream 0, photos have stream
    /// 1, and there is no audio stream. Each video stream offers NV12 at 30 fps in every size the
    /// tablet's settings list.
    /// </summary>
    internal class CaptureSource : ComStandIn, IMFCaptureSource
    {
        static CaptureSource() { ComStandIns.Register(); }

        private static readonly int[,] Sizes = { { 640, 480 }, { 1280, 720 }, { 1600, 1200 }, { 1920, 1080 }, { 2048, 1536 }, { 2592, 1944 }, { 3264, 2448 } };
        private readonly MFAttributes[] m_Current = new MFAttributes[2];
        private readonly List<object> m_Effects = new List<object>();
        private readonly MFMediaSource m_Device = new MFMediaSource();

        /// <summary>
        /// Maps the preferred-stream selectors (-6 preview, -7 record, -8 photo) and the stream
        /// numbers 0 and 1 to a stream; -1 for any other.
        /// </summary>
        private static int Stream(int index)
        {
            switch (index)
            {
                case -6:
                case -7:
                case 0:
                    return 0;
                case -8:
                case 1:
                    return 1;
                default:
                    return -1;
            }
        }

        private static MFAttributes AvailableType(int index)
        {
            var type = new MFAttributes();
            type.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);
            type.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.NV12);
            MFExtern.MFSetAttributeSize(type, MFAttributesClsid.MF_MT_FRAME_SIZE, Sizes[index, 0], Sizes[index, 1]);
            MFExtern.MFSetAttributeSize(type, MFAttributesClsid.MF_MT_FRAME_RATE, 30, 1);
            MFExtern.MFSetAttributeSize(type, MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            type.SetUINT32(MFAttributesClsid.MF_MT_INTERLACE_MODE, 2);
            return type;
        }

        public HResult GetCaptureDeviceSource(MF_CAPTURE_ENGINE_DEVICE_TYPE mfCaptureEngineDeviceType, out IMFMediaSource ppMediaSource)
        {
            ppMediaSource = mfCaptureEngineDeviceType == MF_CAPTURE_ENGINE_DEVICE_TYPE.Video ? m_Device : null;
            return ppMediaSource != null ? HResult.S_OK : HResult.MF_E_INVALIDREQUEST;
        }

        public HResult GetAvailableDeviceMediaType(int dwSourceStreamIndex, int dwMediaTypeIndex, out IMFMediaType ppMediaType)
        {
            ppMediaType = null;
            if (Stream(dwSourceStreamIndex) < 0)
            {
                return HResult.MF_E_INVALIDSTREAMNUMBER;
            }
            if (dwMediaTypeIndex < 0 || dwMediaTypeIndex >= Sizes.GetLength(0))
            {
                return HResult.MF_E_NO_MORE_TYPES;
            }
            ppMediaType = AvailableType(dwMediaTypeIndex);
            return HResult.S_OK;
        }

        /// <summary>
        /// Only a type that the stream offers, by subtype and frame size, is taken.
        /// </summary>
        public HResult SetCurrentDeviceMediaType(int dwSourceStreamIndex, IMFMediaType pMediaType)
        {
            int stream = Stream(dwSourceStreamIndex);
            var type = pMediaType as MFAttributes;
            if (stream < 0)
            {
                return HResult.MF_E_INVALIDSTREAMNUMBER;
            }
            Guid subtype;
            int width, height;
            if (type == null || type.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out subtype) != HResult.S_OK || subtype != MFMediaType.NV12
                || MFExtern.MFGetAttributeSize(type, MFAttributesClsid.MF_MT_FRAME_SIZE, out width, out height) != HResult.S_OK)
            {
                return HResult.MF_E_INVALIDMEDIATYPE;
            }
            for (int i = 0; i < Sizes.GetLength(0); i++)
            {
                if (Sizes[i, 0] == width && Sizes[i, 1] == height)
                {
                    m_Current[stream] = type.Clone();
                    return HResult.S_OK;
                }
            }
            return HResult.MF_E_INVALIDMEDIATYPE;
        }

        /// <summary>
        /// A stream that was never set has its first type.
        /// </summary>
        public HResult GetCurrentDeviceMediaType(int dwSourceStreamIndex, out IMFMediaType ppMediaType)
        {
            int stream = Stream(dwSourceStreamIndex);
            ppMediaType = null;
            if (stream < 0)
            {
                return HResult.MF_E_INVALIDSTREAMNUMBER;
            }
            ppMediaType = (m_Current[stream] ?? AvailableType(0)).Clone();
            return HResult.S_OK;
        }

        public HResult AddEffect(int dwSourceStreamIndex, object pUnknown)
        {
            if (Stream(dwSourceStreamIndex) < 0)
            {
                return HResult.MF_E_INVALIDSTREAMNUMBER;
            }
            // The effect is only kept, in one list shared by both streams, and is never applied to
            // a frame, unlike the real capture source, which runs it on that stream.
            m_Effects.Add(pUnknown);
            return HResult.S_OK;
        }

        public HResult RemoveAllEffects(int dwSourceStreamIndex)
        {
            if (Stream(dwSourceStreamIndex) < 0)
            {
                return HResult.MF_E_INVALIDSTREAMNUMBER;
            }
            m_Effects.Clear();
            return HResult.S_OK;
        }
    }

    /// <summary>
    /// One class serves the preview, record and photo sinks; it keeps its streams and output
    /// file. Audio streams are refused, as the engine has no audio source.
    /// </summary>
    internal class CaptureSink : ComStandIn, IMFCapturePreviewSink, IMFCaptureRecordSink, IMFCapturePhotoSink
    {
        static CaptureSink() { ComStandIns.Register(); }

        internal List<IMFMediaType> Streams { get; } = new List<IMFMediaType>();
        internal string FileName { get; private set; }

        public HResult AddStream(int dwSourceStreamIndex, IMFMediaType pMediaType, IMFAttributes pAttributes, out int pdwSinkStreamIndex)
        {
            pdwSinkStreamIndex = -1;
            if (dwSourceStreamIndex < -8 || dwSourceStreamIndex > 1)
            {
                return HResult.MF_E_INVALIDSTREAMNUMBER;
            }
            if (pMediaType == null)
            {
                return HResult.E_POINTER;
            }
            pdwSinkStreamIndex = Streams.Count;
            Streams.Add(pMediaType);
            return HResult.S_OK;
        }

        public HResult RemoveAllStreams()
        {
            Streams.Clear();
            return HResult.S_OK;
        }

        public HResult SetRenderHandle(IntPtr handle)
        {
            // The handle is ignored and nothing is drawn, unlike the real preview sink, which
            // renders the preview into that window.
            return HResult.S_OK;
        }

        public HResult SetSampleCallback(int dwStreamSinkIndex, IMFCaptureEngineOnSampleCallback pCallback)
        {
            // The callback is never called, unlike the real preview sink, which hands it each
            // sample of that stream.
            return HResult.S_OK;
        }

        public HResult SetRotation(int dwStreamIndex, int dwRotationValue)
        {
            return dwRotationValue % 90 == 0 ? HResult.S_OK : HResult.E_INVALIDARG;
        }

        public HResult SetOutputFileName(string fileName)
        {
            FileName = fileName;
            return string.IsNullOrEmpty(fileName) ? HResult.E_INVALIDARG : HResult.S_OK;
        }
    }

    /// <summary>
    /// Answers each call on the event callback at once, with the event the real engine sends when
    /// that step is done.
    /// </summary>
    internal class CaptureEngine : ComStandIn, IMFCaptureEngine
    {
        static CaptureEngine() { ComStandIns.Register(); }

        private IMFCaptureEngineOnEventCallback m_Callback;
        private CaptureSource m_Source;
        private readonly CaptureSink[] m_Sinks = { new CaptureSink(), new CaptureSink(), new CaptureSink() };
        private bool m_Previewing;
        private bool m_Recording;

        private HResult Raise(Guid type)
        {
            // OnEvent runs on the caller's thread before the engine call returns, unlike the real
            // engine, which calls back later from a worker thread of its own.
            m_Callback.OnEvent(new MFMediaEvent(type));
            return HResult.S_OK;
        }

        /// <summary>
        /// The video source must be one of the listed cameras; the engine is initialized once.
        /// </summary>
        public HResult Initialize(IMFCaptureEngineOnEventCallback pEventCallback, IMFAttributes pAttributes, object pAudioSource, object pVideoSource)
        {
            string name;
            int length;
            var device = pVideoSource as IMFActivate;
            if (pEventCallback == null || device == null)
            {
                return HResult.E_POINTER;
            }
            if (m_Source != null)
            {
                return HResult.MF_E_INVALIDREQUEST;
            }
            if (device.GetAllocatedString(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME, out name, out length) != HResult.S_OK
                || Array.IndexOf(StandInDevices.VideoNames, name) < 0)
            {
                return HResult.E_INVALIDARG;
            }
            // pAttributes and pAudioSource are ignored here, unlike the real engine, which uses a
            // D3D manager passed in the attributes for hardware video processing and captures
            // sound from an audio source.
            m_Callback = pEventCallback;
            m_Source = new CaptureSource();
            return Raise(MF_CAPTURE_ENGINE.INITIALIZED);
        }

        public HResult GetSink(MF_CAPTURE_ENGINE_SINK_TYPE mfCaptureEngineSinkType, out IMFCaptureSink ppSink)
        {
            ppSink = m_Source == null ? null : m_Sinks[(int)mfCaptureEngineSinkType];
            return ppSink != null ? HResult.S_OK : HResult.MF_E_NOT_INITIALIZED;
        }

        public HResult GetSource(out IMFCaptureSource ppSource)
        {
            ppSource = m_Source;
            return ppSource != null ? HResult.S_OK : HResult.MF_E_NOT_INITIALIZED;
        }

        /// <summary>
        /// The preview needs a stream.
        /// </summary>
        public HResult StartPreview()
        {
            var sink = m_Sinks[(int)MF_CAPTURE_ENGINE_SINK_TYPE.Preview];
            if (m_Source == null || sink.Streams.Count == 0)
            {
                return HResult.MF_E_INVALIDREQUEST;
            }
            m_Previewing = true;
            return Raise(MF_CAPTURE_ENGINE.PREVIEW_STARTED);
        }

        public HResult StopPreview()
        {
            if (m_Previewing == false)
            {
                return HResult.MF_E_INVALIDREQUEST;
            }
            m_Previewing = false;
            return Raise(MF_CAPTURE_ENGINE.PREVIEW_STOPPED);
        }

        public HResult StartRecord()
        {
            var sink = m_Sinks[(int)MF_CAPTURE_ENGINE_SINK_TYPE.Record];
            if (m_Source == null || m_Recording || sink.Streams.Count == 0 || sink.FileName == null)
            {
                return HResult.MF_E_INVALIDREQUEST;
            }
            // No record-started event is raised, unlike the real engine, which sends one through
            // the callback once recording has begun.
            m_Recording = true;
            return HResult.S_OK;
        }

        public HResult StopRecord(bool bFinalize, bool bFlushUnprocessedSamples)
        {
            if (m_Recording == false)
            {
                return HResult.MF_E_INVALIDREQUEST;
            }
            m_Recording = false;
            return Raise(MF_CAPTURE_ENGINE.RECORD_STOPPED);
        }

        public HResult TakePhoto()
        {
            var sink = m_Sinks[(int)MF_CAPTURE_ENGINE_SINK_TYPE.Photo];
            if (m_Source == null || sink.Streams.Count == 0 || sink.FileName == null)
            {
                return HResult.MF_E_INVALIDREQUEST;
            }
            return Raise(MF_CAPTURE_ENGINE.PHOTO_TAKEN);
        }
    }

    public class MFCaptureEngineClassFactory : ComStandIn, IMFCaptureEngineClassFactory
    {
        static MFCaptureEngineClassFactory() { ComStandIns.Register(); }

        public HResult CreateInstance(Guid clsid, Guid riid, out object ppvObject)
        {
            ppvObject = clsid == CLSID.CLSID_MFCaptureEngine ? new CaptureEngine() : null;
            return ppvObject != null ? HResult.S_OK : HResult.E_INVALIDARG;
        }
    }

    #endregion
}

namespace MediaFoundation.Misc
{
    /// <summary>
    /// Holds one attribute value.
    /// </summary>
    public class PropVariant
    {
        public PropVariant()
        {
        }

        internal PropVariant(object value)
        {
            Value = value;
        }

        internal object Value { get; set; }
    }

    public static class COMBase
    {
        public static bool Succeeded(HResult hr)
        {
            return hr >= 0;
        }

        public static bool Failed(HResult hr)
        {
            return hr < 0;
        }

        /// <summary>
        /// Releases a COM object; anything else that is disposable is disposed.
        /// </summary>
        public static void SafeRelease(object o)
        {
            if (o == null)
            {
                return;
            }
            if (Marshal.IsComObject(o))
            {
                Marshal.ReleaseComObject(o);
            }
            else
            {
                (o as IDisposable)?.Dispose();
            }
        }
    }
}

namespace MediaFoundation.ReadWrite
{
    [Flags]
    public enum MF_SOURCE_READER_FLAG
    {
        None = 0,
        Error = 0x1,
        EndOfStream = 0x2,
    }

    public interface IMFSourceReader
    {
        HResult SetStreamSelection(int dwStreamIndex, bool fSelected);
        HResult GetCurrentMediaType(int dwStreamIndex, out IMFMediaType ppMediaType);
        HResult SetCurrentMediaType(int dwStreamIndex, object pdwReserved, IMFMediaType pMediaType);
        HResult ReadSample(int dwStreamIndex, int dwControlFlags, out int pdwActualStreamIndex, out MF_SOURCE_READER_FLAG pdwStreamFlags, out long pllTimestamp, out IMFSample ppSample);
    }
}

namespace MediaFoundation.Transform
{
    [Flags]
    public enum MFT_EnumFlag
    {
        SyncMFT = 0x1,
        AsyncMFT = 0x2,
        Hardware = 0x4,
        FieldOfUse = 0x8,
        LocalMFT = 0x10,
        TranscodeOnly = 0x20,
        SortAndFilter = 0x40,
        All = 0x3F,
    }

    public enum MF_VIDEO_PROCESSOR_MIRROR
    {
        MIRROR_NONE = 0,
        MIRROR_HORIZONTAL = 1,
        MIRROR_VERTICAL = 2,
    }

    public interface IMFVideoProcessorControl
    {
        HResult SetMirror(MF_VIDEO_PROCESSOR_MIRROR eMirror);
    }

    public interface IMFTransform
    {
        HResult SetInputType(int dwInputStreamID, IMFMediaType pType, int dwFlags);
        HResult SetOutputType(int dwOutputStreamID, IMFMediaType pType, int dwFlags);
    }

    /// <summary>
    /// The output type must keep the input's subtype.
    /// </summary>
    public class VideoProcessorMFT : ComStandIn, IMFVideoProcessorControl, IMFTransform
    {
        static VideoProcessorMFT() { ComStandIns.Register(); }

        private Guid m_InputSubtype = Guid.Empty;

        public HResult SetMirror(MF_VIDEO_PROCESSOR_MIRROR eMirror)
        {
            // The mirror setting is ignored, unlike the real video processor, which flips the
            // frames.
            return HResult.S_OK;
        }

        public HResult SetInputType(int dwInputStreamID, IMFMediaType pType, int dwFlags)
        {
            return pType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out m_InputSubtype);
        }

        public HResult SetOutputType(int dwOutputStreamID, IMFMediaType pType, int dwFlags)
        {
            Guid subtype;
            HResult hr = pType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out subtype);
            // The real video processor can also convert between subtypes, such as NV12 to RGB32,
            // while this stub refuses any output subtype other than the input's.
            return hr != HResult.S_OK || subtype == m_InputSubtype ? hr : HResult.MF_E_INVALIDMEDIATYPE;
        }
    }
}

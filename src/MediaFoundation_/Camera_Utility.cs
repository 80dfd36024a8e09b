/*
 * Supporting code for a camera program: Media Foundation capture-device enumeration, bindable view
 * models, XML-persisted settings, a serial NMEA GPS reader, and COM and Win32 interop
 * declarations. Each view-model setter stores its value and raises PropertyChanged with the
 * property's name. CSetting.Open loads settings from the user profile folder, or creates and
 * writes defaults there. MFDevice.GetDevicesOfCat wraps enumerated activators that the caller must
 * dispose. CSerialGPS reports every state change and parsed position through OnChange, starting
 * with Open and ending with Close. The interop interfaces list their methods in native vtable
 * order, so their member order must not change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Serialization;
using System.Windows.Media.Imaging;
using System.Security;
using System.Windows.Forms;
using MediaFoundation;

namespace MeldeRel.MediaFoundation_
{
    /// <summary>
    /// Owns one IMFActivate from device enumeration and releases it in Dispose or the finalizer.
    /// The friendly and symbolic names are read lazily from the activator on first access and then
    /// cached.
    /// </summary>
    internal class MFDevice : IDisposable
    {
        /// <summary>
        /// Set by the constructor and cleared by Dispose. Both name getters query this activator,
        /// so they need it to be non-null.
        /// </summary>
        private IMFActivate m_Activator;
        /// <summary>
        /// Null means "not read yet": a getter that finds null queries the activator. Dispose
        /// resets both name fields to null.
        /// </summary>
        private String m_FriendlyName;
        private String m_SymbolicName;

        public MFDevice(IMFActivate Mon)
        {
            m_Activator = Mon;
            m_FriendlyName = null;
            m_SymbolicName = null;
        }

        /// <summary>
        /// Routes to Dispose so the COM reference is released even when a caller never disposes.
        /// GC.SuppressFinalize in Dispose then prevents a second run.
        /// </summary>
        ~MFDevice()
        {
            Dispose();
        }
        /// <summary>
        /// Returns the owned activator itself without adding a reference, so callers must not use
        /// it after Dispose has released it.
        /// </summary>
        public IMFActivate Activator
        {
            get
            {
                return m_Activator;
            }
        }

        public String Name
        {
            get
            {
                if (m_FriendlyName == null)
                {
                    int pcchWideChars = 0;
                    // GetAllocatedString writes straight into the cache field, and the character
                    // count is discarded. The HResult is not checked; if the field is still null
                    // afterwards, the next access queries again.
                    m_Activator.GetAllocatedString(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME, out m_FriendlyName, out pcchWideChars);
                }
                return m_FriendlyName;
            }
        }

        public String SymbolicName
        {
            get
            {
                if (m_SymbolicName == null)
                {
                    int pcchWideChars = 0;
                    // Same lazy pattern, using the symbolic-link attribute that video capture
                    // sources carry. It identifies the device rather than giving a display label.
                    m_Activator.GetAllocatedString(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, out m_SymbolicName, out pcchWideChars);
                }
                return m_SymbolicName;
            }
        }

        /// <summary>
        /// Enumerates sources whose source-type attribute equals FilterCategory and wraps each
        /// activator in a new MFDevice. Returns null if creating the attributes, setting the GUID
        /// or enumerating fails. Returns an empty array when the call succeeds with a count of
        /// zero. Callers must handle both cases and dispose each device they keep.
        /// </summary>
        public static MFDevice[] GetDevicesOfCat(Guid FilterCategory)
        {
            MFDevice[] Devices = null;

            IMFActivate[] Mons;
            HResult hr = HResult.S_OK;
            IMFAttributes pAttributes = null;

            // One attribute slot is enough because only the source type is set. Each hr >= 0 test
            // treats any non-negative HResult as success, the COM convention, so a failure skips
            // all later steps.
            hr = MFExtern.MFCreateAttributes(out pAttributes, 1);
            if (hr >= 0)
                hr = pAttributes.SetGUID(MFAttributesClsid.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, FilterCategory);

            if (hr >= 0)
            {
                int Count;
                // Mons and Count come back together. Each element is a separate activator, and its
                // ownership passes to the MFDevice built from it.
                hr = MFExtern.MFEnumDeviceSources(pAttributes, out Mons, out Count);
                if (hr >= 0)
                {
                    Devices = new MFDevice[Count];
                    for (int h = 0; h < Count; h++)
                        Devices[h] = new MFDevice(Mons[h]);
                }
            }
            // The attribute store is needed only for the enumeration call, so it is released
            // whether or not enumeration succeeded.
            if (pAttributes != null)
                Marshal.ReleaseComObject(pAttributes);

            return Devices;
        }

        /// <summary>
        /// Returns the friendly name, so lists bound directly to MFDevice objects show device
        /// names. Calling it triggers the lazy lookup.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// The null check makes repeated calls release the activator only once. Clearing the names
        /// and suppressing finalization follow on every call.
        /// </summary>
        public void Dispose()
        {
            if (m_Activator != null)
            {
                Marshal.ReleaseComObject(m_Activator);
                m_Activator = null;
            }
            m_FriendlyName = null;
            m_SymbolicName = null;
            GC.SuppressFinalize(this);
        }
    }
}

namespace MeldeRel
{
    namespace Define
    {
        /// <summary>
        /// Tungsten through Cloudy take 0 to 3 by declaration order, while Auto is fixed at 99.
        /// Code that maps stored integers to these values therefore cannot assume one continuous
        /// range.
        /// </summary>
        public enum WhiteBalances
        {
            Tungsten = 0,
            Fluorescent,//螢光
            DayLight,   //日光
            Cloudy,     //陰天
            Auto = 99
        }
        /// <summary>
        /// Photo is 0 and Record is 1. CMainUI.SwitchMode holds this value for binding.
        /// </summary>
        public enum SwitchModes
        {
            Photo = 0,
            Record
        }
        /// <summary>
        /// What a camera is opened with. Width and Height are the photo or record size, the
        /// preview sizes feed the barcode preview. With IsEnableBarcode the frames go to
        /// PreviewGrabberCB; otherwise the camera draws into the window handle Preview, and
        /// PreviewMF, when set, receives the Media Foundation preview samples.
        /// </summary>
        public class SwitchData
        {
            public string CameraName { get; set; }
            public SwitchModes SwitchMode { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int Width_Preview { get; set; }
            public int Height_Preview { get; set; }
            /// <summary>
            /// Uses the Windows Forms ScreenOrientation enum, whose members name turns of 0, 90,
            /// 180 and 270 degrees.
            /// </summary>
            public System.Windows.Forms.ScreenOrientation RotateAngle { get; set; }
            public bool IsMirror { get; set; }
            public bool IsEnableBarcode { get; set; }
            public bool IsPreviewSyncPhoto { get; set; }
            public IntPtr Preview { get; set; }
            public DirectShowLib.ISampleGrabberCB PreviewGrabberCB { get; set; }
            public object PreviewMF { get; set; }
        }
    }

    namespace UIData
    {
        public enum CameraTypes
        {
            Front = 0,
            Rear
        }
        public enum DeviceModes
        {
            PM521 = 0,
            PX501,
            PM311,
            PM522,
            Luna3
        }
        /// <summary>
        /// View model for barcode data. The four field-backed properties raise PropertyChanged with
        /// their own names on every set, even when the value is unchanged. OpenTime and Scheme are
        /// plain auto-properties and notify no bound view.
        /// </summary>
        public class CBarcodeUI : INotifyPropertyChanged
        {
            private BarcodeOps m_BarcodeOp;
            private string m_Data;
            private string m_DisplayData;
            private string m_Title;
            public event PropertyChangedEventHandler PropertyChanged;

            public DateTime OpenTime { get; set; }
            public string Scheme { get; set; }
            public BarcodeOps BarcodeOp
            {
                get
                {
                    return m_BarcodeOp;
                }
                set
                {
                    m_BarcodeOp = value;
                    Update("BarcodeOp");
                }
            }
            public string Data
            {
                get
                {
                    return m_Data;
                }
                set
                {
                    m_Data = value;
                    Update("Data");
                }
            }
            public string DisplayData
            {
                get
                {
                    return m_DisplayData;
                }
                set
                {
                    m_DisplayData = value;
                    Update("DisplayData");
                }
            }
            public string Title
            {
                get
                {
                    return m_Title;
                }
                set
                {
                    m_Title = value;
                    Update("Title");
                }
            }
            /// <summary>
            /// The null check skips raising when nothing has subscribed. The name string must match
            /// the property name exactly for WPF bindings to refresh.
            /// </summary>
            private void Update(string name)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
        }
        /// <summary>
        /// None is 0, so a newly created CBarcodeUI starts with BarcodeOp set to None.
        /// </summary>
        public enum BarcodeOps
        {
            None = 0,
            Browser,
            Mail,
            Copy
        }
        /// <summary>
        /// Main view model: each field-backed setter stores its value and raises PropertyChanged
        /// with its own name. BarcodeUI starts as a new instance, so bindings into its members have
        /// a target before any assignment.
        /// </summary>
        public class CMainUI : INotifyPropertyChanged
        {
            private int m_RecordState;
            private int m_GPSState;
            private bool m_IsBusy;
            private DeviceModes m_DeviceMode;
            private Define.SwitchModes m_SwitchMode;
            private CameraTypes m_CameraType;
            public event PropertyChangedEventHandler PropertyChanged;
            private CBarcodeUI m_BarcodeUI = new CBarcodeUI();
            private MeldeRel.Setting.CSetting m_Setting;
            private System.Windows.Media.Imaging.BitmapSource m_TakeSnapshot;
            private System.Windows.Forms.ScreenOrientation m_Rotate;
            private int m_RecordTorch;
            private int m_PhotoFlash;
            private bool m_IsRecording;
            public MeldeRel.UIData.DeviceModes DeviceMode
            {
                get
                {
                    return m_DeviceMode;
                }
                set
                {
                    m_DeviceMode = value;
                    Update("DeviceMode");
                }
            }
            public MeldeRel.Setting.CSetting Setting
            {
                get
                {
                    return m_Setting;
                }
                set
                {
                    m_Setting = value;
                    Update("Setting");
                }
            }
            /// <summary>
            /// This setter raises nothing, so replacing the collection leaves existing bindings on
            /// the old one. Changing its items is reported by the ObservableCollection itself.
            /// </summary>
            public ObservableCollection<MeldeRel.Setting.CSetting_Size> RearSizes_Photo { get; set; } = new ObservableCollection<MeldeRel.Setting.CSetting_Size>();
            public CBarcodeUI BarcodeUI
            {
                get
                {
                    return m_BarcodeUI;
                }
                set
                {
                    m_BarcodeUI = value;
                    Update("BarcodeUI");
                }
            }
            public ScreenOrientation Rotate
            {
                get
                {
                    return m_Rotate;
                }
                set
                {
                    m_Rotate = value;
                    Update("Rotate");
                }
            }
            public Define.SwitchModes SwitchMode
            {
                get
                {
                    return m_SwitchMode;
                }
                set
                {
                    m_SwitchMode = value;
                    Update("SwitchMode");
                }
            }
            public CameraTypes CameraType
            {
                get
                {
                    return m_CameraType;
                }
                set
                {
                    m_CameraType = value;
                    Update("CameraType");
                }
            }

            public BitmapSource TakeSnapshot
            {
                get
                {
                    return m_TakeSnapshot;
                }
                set
                {
                    m_TakeSnapshot = value;
                    Update("TakeSnapshot");
                }
            }

            public bool IsBusy
            {
                get
                {
                    return m_IsBusy;
                }
                set
                {
                    m_IsBusy = value;
                    Update("IsBusy");
                }
            }
            public bool IsRecording
            {
                get
                {
                    return m_IsRecording;
                }
                set
                {
                    m_IsRecording = value;
                    Update("IsRecording");
                }
            }
            /// <summary>
            /// 紀錄時LED燈
            /// </summary>
            public int LEDTorch
            {
                get
                {
                    return m_RecordTorch;
                }
                set
                {
                    m_RecordTorch = value;
                    Update("LEDTorch");
                }
            }
            /// <summary>
            /// 拍照時閃光燈
            /// </summary>
            public int PhotoFlash
            {
                get
                {
                    return m_PhotoFlash;
                }
                set
                {
                    m_PhotoFlash = value;
                    Update("PhotoFlash");
                }
            }
            public int GPSState
            {
                get
                {
                    return m_GPSState;
                }
                set
                {
                    m_GPSState = value;
                    Update("GPSState");
                }
            }
            public int RecordState
            {
                get
                {
                    return m_RecordState;
                }
                set
                {
                    m_RecordState = value;
                    Update("RecordState");
                }
            }

            /// <summary>
            /// Same pattern as in CBarcodeUI: no subscriber means no event, and the name passed in
            /// must equal the property name.
            /// </summary>
            private void Update(string name)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
        }
    }

    namespace Setting
    {
        /// <summary>
        /// One resolution entry. The XmlAttribute markings make each Data element carry Describe,
        /// Width and Height as attributes rather than as child elements.
        /// </summary>
        public class CSetting_Size
        {
            [XmlAttribute("Describe")]
            public string Describe { get; set; }
            [XmlAttribute("Width")]
            public int Width { get; set; }
            [XmlAttribute("Height")]
            public int Height { get; set; }
        }

        /// <summary>
        /// Settings persisted with XmlSerializer: every public read/write property is written, the
        /// size lists as named arrays of Data elements and the other values as child elements. The
        /// PropertyChanged event is not serialized. Only SavePath, IsStampGPS and IsEnableGPS raise
        /// change notifications.
        /// </summary>
        public class CSetting : INotifyPropertyChanged
        {
            private string m_SavePath = "";

            /// <summary>
            /// The initializers keep every size list non-null, both for new objects and for files
            /// that lack the matching array element.
            /// </summary>
            [XmlArray("FrontSizes_Photo")]
            [XmlArrayItem("Data")]
            public List<CSetting_Size> FrontSizes_Photo { get; set; } = new List<CSetting_Size>();
            [XmlArray("FrontSizes_Record")]
            [XmlArrayItem("Data")]
            public List<CSetting_Size> FrontSizes_Record { get; set; } = new List<CSetting_Size>();
            [XmlArray("RearSizes_Record")]
            [XmlArrayItem("Data")]
            public List<CSetting_Size> RearSizes_Record { get; set; } = new List<CSetting_Size>();
            [XmlArray("RearSizes_Photo")]
            [XmlArrayItem("Data")]
            public List<CSetting_Size> RearSizes_Photo { get; set; } = new List<CSetting_Size>();
            [XmlArray("RearSizes_Photo_5M")]
            [XmlArrayItem("Data")]
            public List<CSetting_Size> RearSizes_Photo_5M { get; set; } = new List<CSetting_Size>();

            public string Last_CameraName { get; set; } = "";
            /// <summary>
            /// Plain integers defaulting to 0. Nothing in this class keeps them within the length
            /// of the matching size list.
            /// </summary>
            public int FrontSizes_Photo_Index { get; set; }
            public int FrontSizes_Record_Index { get; set; }
            public int RearSizes_Record_Index { get; set; }
            public int RearSizes_Photo_Index { get; set; }
            /// <summary>
            /// The 640 by 480 defaults apply to new objects and to files that lack these elements.
            /// </summary>
            public int BarcodePreview_Width { get; set; } = 640;
            public int BarcodePreview_Height { get; set; } = 480;
            /// <summary>
            /// XmlSerializer writes enum values by name, so the file stores "Auto" rather than 99.
            /// </summary>
            public MeldeRel.Define.WhiteBalances WhiteBalance { get; set; } = MeldeRel.Define.WhiteBalances.Auto;
            public event PropertyChangedEventHandler PropertyChanged;
            public string SavePath
            {
                get
                {
                    return m_SavePath;
                }
                set
                {
                    m_SavePath = value;
                    Update("SavePath");
                }
            }
            private bool m_IsStampGPS;
            public bool IsStampGPS
            {
                get
                {
                    return m_IsStampGPS;
                }
                set
                {
                    m_IsStampGPS = value;
                    Update("IsStampGPS");
                }
            }
            private bool m_IsEnableGPS;
            public bool IsEnableGPS
            {
                get
                {
                    return m_IsEnableGPS;
                }
                set
                {
                    m_IsEnableGPS = value;
                    Update("IsEnableGPS");
                }
            }
            /// <summary>
            /// Plain integer, written and read like the other settings, with no change
            /// notification.
            /// </summary>
            public int Last_LEDState { get; set; }
            private void Update(string name)
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(name));
                }
            }
            /// <summary>
            /// The path is the user profile folder, a backslash and the file name. FileMode.Create
            /// truncates an existing file before writing. Errors are traced and reported as false
            /// instead of thrown. A failure after the stream opens can therefore leave a truncated
            /// file.
            /// </summary>
            public bool Save(string name = "setting.txt")
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "\\" + name;
                bool retval = true;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(CSetting));
                    using (FileStream fs = new FileStream(path, FileMode.Create))
                    {
                        serializer.Serialize(fs, this);
                    }
                }
                catch (Exception ex)
                {
                    retval = false;
                    Trace.WriteLine(ex.Message);
                    Trace.WriteLine(ex.StackTrace);
                }
                return retval;
            }

            /// <summary>
            /// Reads from the same profile-folder path that Save uses. A missing file, or one that
            /// fails to deserialize, leaves value null. Read errors are traced and swallowed rather
            /// than thrown.
            /// </summary>
            public static CSetting Open(string name = "setting.txt")
            {
                string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "\\" + name;
                XmlSerializer serializer = new XmlSerializer(typeof(CSetting));
                CSetting value = null;
                try
                {
                    if (File.Exists(path))
                    {
                        using (FileStream fs = new FileStream(path, FileMode.Open))
                        {
                            value = (CSetting)serializer.Deserialize(fs);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    Trace.WriteLine(ex.StackTrace);
                }
                // In the null case a default object is built and written back, so the next Open
                // finds a file. For example, RearSizes_Photo gets six entries from 3264x2448 down
                // to 1280x720. Each index property starts at 0, which refers to the first and
                // largest entry of its list.
                if (value == null)
                {
                    value = new CSetting();
                    value.IsEnableGPS = true;
                    value.IsStampGPS = true;
                    value.FrontSizes_Photo.Add(new CSetting_Size() { Describe = "1920x1080 2MP(16:9)", Width = 1920, Height = 1080 });
                    value.FrontSizes_Photo.Add(new CSetting_Size() { Describe = "1280x720  1MP(16:9)", Width = 1280, Height = 720 });
                    value.FrontSizes_Photo.Add(new CSetting_Size() { Describe = "640x480   0.3MP(4:3)", Width = 640, Height = 480 });
                    value.FrontSizes_Record.Add(new CSetting_Size() { Describe = "1280x720", Width = 1280, Height = 720 });
                    value.FrontSizes_Record.Add(new CSetting_Size() { Describe = "640x480", Width = 640, Height = 480 });
                    value.RearSizes_Photo.Add(new CSetting_Size() { Describe = "3264x2448 8MP(4:3)", Width = 3264, Height = 2448 });
                    value.RearSizes_Photo.Add(new CSetting_Size() { Describe = "2592x1944 5MP(4:3)", Width = 2592, Height = 1944 });
                    value.RearSizes_Photo.Add(new CSetting_Size() { Describe = "2048x1536 3MP(4:3)", Width = 2048, Height = 1536 });
                    value.RearSizes_Photo.Add(new CSetting_Size() { Describe = "1920x1080 2MP(16:9)", Width = 1920, Height = 1080 });
                    value.RearSizes_Photo.Add(new CSetting_Size() { Describe = "1600x1200 2MP(4:3)", Width = 1600, Height = 1200 });
                    value.RearSizes_Photo.Add(new CSetting_Size() { Describe = "1280x720  1MP(16:9)", Width = 1280, Height = 720 });

                    value.RearSizes_Photo_5M.Add(new CSetting_Size() { Describe = "2592x1944 5MP(4:3)", Width = 2592, Height = 1944 });
                    value.RearSizes_Photo_5M.Add(new CSetting_Size() { Describe = "2048x1536 3MP(4:3)", Width = 2048, Height = 1536 });
                    value.RearSizes_Photo_5M.Add(new CSetting_Size() { Describe = "1920x1080 2MP(16:9)", Width = 1920, Height = 1080 });
                    value.RearSizes_Photo_5M.Add(new CSetting_Size() { Describe = "1600x1200 2MP(4:3)", Width = 1600, Height = 1200 });
                    value.RearSizes_Photo_5M.Add(new CSetting_Size() { Describe = "1280x720  1MP(16:9)", Width = 1280, Height = 720 });

                    value.RearSizes_Record.Add(new CSetting_Size() { Describe = "1280x720", Width = 1280, Height = 720 });
                    value.RearSizes_Record.Add(new CSetting_Size() { Describe = "640x480", Width = 640, Height = 480 });

                    // SavePath ends with a backslash, so a file name can be appended directly.
                    value.SavePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "\\DCIM\\";
                    // This write sits outside the try, so an IO error here escapes to the caller,
                    // unlike the read errors above. A file that failed to parse is overwritten
                    // with the defaults.
                    using (FileStream fs = new FileStream(path, FileMode.Create))
                    {
                        serializer.Serialize(fs, value);
                    }
                }
                return value;
            }
        }
    }
    namespace GPS
    {
        /// <summary>
        /// Reads NMEA text from a serial port and turns GGA positions into degree, minute and
        /// second integers. Data is one shared GPSData instance, changed in place and passed to
        /// every OnChange call. Handlers that keep the reference therefore see later updates. Open
        /// must succeed before any data arrives, and Close stops the port.
        /// </summary>
        public class CSerialGPS
        {
            /// <summary>
            /// Open sets Init on success and Fail on failure. A GGA sentence with quality indicator
            /// 1 sets Normal, and Close sets Stop.
            /// </summary>
            public enum States
            {
                Stop = 0,
                Normal,
                Init,
                Fail
            }
            /// <summary>
            /// The parser fills X1, X2 and X3 with latitude degrees, whole minutes and seconds, and
            /// Y1, Y2 and Y3 with the same for longitude. DN and DE receive the hemisphere fields
            /// that follow each coordinate.
            /// </summary>
            public class GPSData
            {
                public States State { get; set; }
                public int X1 { get; set; }
                public int X2 { get; set; }
                public int X3 { get; set; }
                public int Y1 { get; set; }
                public int Y2 { get; set; }
                public int Y3 { get; set; }
                public string DE { get; set; }
                public string DN { get; set; }
            }
            public GPSData Data { get; protected set; } = new GPSData();
            public delegate void ChangeDelegate(GPSData data);
            public event ChangeDelegate OnChange;
            private SerialPort m_COM;
            /// <summary>
            /// Holds the part of a sentence whose CRLF has not arrived yet, carried across
            /// DataReceived events.
            /// </summary>
            private StringBuilder m_Recv = new StringBuilder();

            /// <summary>
            /// Opens the port at 9600 baud, 8 data bits, no parity and one stop bit. The handler is
            /// attached before Open, so data arriving right after opening is not missed. Any
            /// exception, such as a port that does not exist or is in use, returns false and
            /// reports Fail; success reports Init. OnChange runs synchronously on the calling
            /// thread here.
            /// </summary>
            public bool Open(string comport = "COM3")
            {
                bool retval = true;
                try
                {
                    m_COM = new SerialPort(comport, 9600, Parity.None, 8, StopBits.One);
                    m_COM.ReadBufferSize = 8192;
                    m_COM.DataReceived += new SerialDataReceivedEventHandler(M_COM_DataReceived);
                    m_COM.Open();
                }
                catch (Exception)
                {
                    retval = false;
                }
                if (!retval)
                {
                    Data.State = States.Fail;
                    if (OnChange != null)
                    {
                        OnChange(Data);
                    }
                }
                else
                {
                    Data.State = States.Init;
                    if (OnChange != null)
                    {
                        OnChange(Data);
                    }
                }
                return retval;
            }
            /// <summary>
            /// SerialPort raises DataReceived on a secondary thread. OnChange handlers called from
            /// here therefore run off the UI thread and must marshal any UI work.
            /// </summary>
            private void M_COM_DataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                SerialPort com = (SerialPort)sender;
                string value = com.ReadExisting();
                // Each CRLF in a chunk ends a sentence. Whatever follows the last one becomes the
                // start of the next buffered sentence.
                int index;
                // Example: m_Recv holds "$GPG" and the chunk is "GA,...\r\n$GN". The first pass
                // appends "GA,..." to complete and parse the sentence, then drops it together with
                // its CRLF. The final Append then buffers "$GN".
                while ((index = value.IndexOf("\r\n")) >= 0)
                {
                    string sentenceEnd = value.Substring(0, index);
                    m_Recv.Append(sentenceEnd);
                    var data = m_Recv.ToString();
                    // Accepts both the GPS-only and the multi-system GGA talker prefixes, found
                    // anywhere in the line.
                    if (data.Contains("$GNGGA") || data.Contains("$GPGGA"))
                    {
                        // Both separators are commas, so this is a plain comma split that keeps
                        // empty fields, which keeps field positions fixed. The positions are: 2
                        // latitude, 3 N or S, 4 longitude, 5 E or W, 6 quality indicator.
                        var sl = data.Split(new string[] { ",", "," }, StringSplitOptions.None);
                        // More than 13 fields guarantees that every index used below exists. Only
                        // quality 1 is accepted; 0 and other values such as 2 leave Data and State
                        // untouched.
                        if (sl.Length > 13 && sl[6] == "1")//取GGA固定解算
                        {
                            try
                            {
                                Trace.WriteLine("sl[6]:" + sl[6] + " sl[2]:" + sl[2] + " sl[4]: " + sl[4]);
                                // State turns Normal before parsing. If a Substring call below
                                // throws on a short field, the catch logs it, State stays Normal
                                // and OnChange is not raised for that sentence.
                                Data.State = States.Normal;
                                int latDegrees = 0;
                                // Latitude is ddmm.mmmm. "2502.1234" gives 25 here and leaves
                                // "02.1234" after the Remove. X2 becomes 2 and X3 becomes
                                // (int)(0.1234 * 60) = 7, truncated rather than rounded. A part
                                // that fails TryParse keeps its value from an earlier sentence.
                                if (int.TryParse(sl[2].Substring(0, 2), out latDegrees))
                                {
                                    Data.X1 = latDegrees;
                                }
                                sl[2] = sl[2].Remove(0, 2);
                                double latMinutes;
                                if (double.TryParse(sl[2], out latMinutes))
                                {
                                    Data.X2 = (int)latMinutes;
                                    var dd = latMinutes - Data.X2;
                                    Data.X3 = (int)(dd * 60);
                                }
                                Data.DN = sl[3];
                                int lonDegrees = 0;
                                // Longitude has three degree digits, dddmm.mmmm. "12134.5678"
                                // gives Y1 121, Y2 34 and Y3 (int)(0.5678 * 60) = 34.
                                if (int.TryParse(sl[4].Substring(0, 3), out lonDegrees))
                                {
                                    Data.Y1 = lonDegrees;
                                }
                                sl[4] = sl[4].Remove(0, 3);
                                double lonMinutes;
                                if (double.TryParse(sl[4], out lonMinutes))
                                {
                                    Data.Y2 = (int)lonMinutes;
                                    var dd = lonMinutes - Data.Y2;
                                    Data.Y3 = (int)(dd * 60);
                                }
                                Data.DE = sl[5];
                                if (OnChange != null)
                                {
                                    OnChange(Data);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine(ex.Message);
                                Trace.WriteLine(ex.StackTrace);
                            }
                        }
                    }
                    // Removes the handled sentence and its two-character CRLF from the chunk, and
                    // empties the buffer so the next sentence starts fresh. This runs for every
                    // line, including those that were not parsed.
                    value = value.Remove(0, index + 2);
                    m_Recv.Clear();
                }
                // The remainder holds no CRLF and waits in the buffer for the next event.
                m_Recv.Append(value);
            }

            /// <summary>
            /// Works whether or not Open succeeded: the port is closed and disposed only if it
            /// exists, Stop is reported either way, and the result is always true.
            /// </summary>
            public bool Close()
            {
                bool retval = true;
                if (m_COM != null)
                {
                    m_COM.Close();
                    m_COM.Dispose();
                    m_COM = null;
                }
                Data.State = States.Stop;
                if (OnChange != null)
                {
                    OnChange(Data);
                }
                return retval;
            }
        }
    }
}

namespace MeldeRel.DShow_
{
    /// <summary>
    /// COM interface obtained from a filter by its GUID. Its two methods must keep this order to
    /// match the native vtable after IUnknown. Because of PreserveSig with a void return, no
    /// HRESULT reaches the caller, so a failing call raises no exception.
    /// </summary>
    [
        SuppressUnmanagedCodeSecurity,
        ComImport,
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("4EC83921-05D4-41E2-B31F-5C5E56B5E786")
    ]
    public interface IIPEffect
    {
        [PreserveSig]
        void get_IPEffect(out int effectNum);
        [PreserveSig]
        void put_IPEffect([In] MeldeRel.DShow_.RotateFilter_Operations effectNum);
    }
    /// <summary>
    /// Values run from 1000 to 1007 and are passed unchanged through put_IPEffect. get_IPEffect
    /// returns a plain int, which can be cast back to this enum.
    /// </summary>
    public enum RotateFilter_Operations
    {
        Rotate_0 = 1000,
        Rotate_90 = 1001,
        Rotate_180 = 1002,
        Rotate_270 = 1003,
        H_Flip = 1004,
        V_Flip = 1005,
        Rotate_90_HFlip = 1006,
        Rotate_270_HFlip = 1007,
    }
}

namespace DirectShowLib.Utils
{
    /// <summary>
    /// Methods are listed in native vtable order after IUnknown. Through PreserveSig each returns
    /// its HRESULT as an int, which callers check, as SaveGraphFile does with
    /// DsError.ThrowExceptionForHR.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000000b-0000-0000-C000-000000000046")]
    internal interface IStorage
    {
        [PreserveSig]
        int CreateStream([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] STGM grfMode, [In] int reserved1, [In] int reserved2, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
        [PreserveSig]
        int OpenStream([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] IntPtr reserved1, [In] STGM grfMode, [In] int reserved2, out System.Runtime.InteropServices.ComTypes.IStream ppstm);
        [PreserveSig]
        int CreateStorage([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] STGM grfMode, [In] int reserved1, [In] int reserved2, out IStorage ppstg);
        [PreserveSig]
        int OpenStorage([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] IStorage pstgPriority, [In] STGM grfMode, [In] int snbExclude, [In] int reserved, out IStorage ppstg);
        [PreserveSig]
        int CopyTo([In] int ciidExclude, [In] Guid[] rgiidExclude, [In] string[] snbExclude, [In] IStorage pstgDest);
        [PreserveSig]
        int MoveElementTo([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] IStorage pstgDest, [In][MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName, [In] STGM grfFlags);
        [PreserveSig]
        int Commit([In] STGC grfCommitFlags);
        [PreserveSig]
        int Revert();
        [PreserveSig]
        int EnumElements([In] int reserved1, [In] IntPtr reserved2, [In] int reserved3, [MarshalAs(UnmanagedType.Interface)] out object ppenum);
        [PreserveSig]
        int DestroyElement([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName);
        [PreserveSig]
        int RenameElement([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsOldName, [In][MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName);
        [PreserveSig]
        int SetElementTimes([In][MarshalAs(UnmanagedType.LPWStr)] string pwcsName, [In] System.Runtime.InteropServices.ComTypes.FILETIME pctime, [In] System.Runtime.InteropServices.ComTypes.FILETIME patime, [In] System.Runtime.InteropServices.ComTypes.FILETIME pmtime);
        [PreserveSig]
        int SetClass([In][MarshalAs(UnmanagedType.LPStruct)] Guid clsid);
        [PreserveSig]
        int SetStateBits([In] int grfStateBits, [In] int grfMask);
        [PreserveSig]
        int Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pStatStg, [In] int grfStatFlag);
    }
    /// <summary>
    /// Keep the methods in this order; GetClassID is the slot of IPersist.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000109-0000-0000-C000-000000000046")]
    internal interface IPersistStream
    {
        [PreserveSig]
        int GetClassID(out Guid pClassID);
        [PreserveSig]
        int IsDirty();
        [PreserveSig]
        int Load([In] System.Runtime.InteropServices.ComTypes.IStream pStm);
        [PreserveSig]
        int Save([In] System.Runtime.InteropServices.ComTypes.IStream pStm, [In][MarshalAs(UnmanagedType.Bool)] bool fClearDirty);
        [PreserveSig]
        int GetSizeMax(out long pcbSize);
    }
    /// <summary>
    /// The P/Invoke below creates the compound file into which SaveGraphFile writes the graph
    /// stream.
    /// </summary>
    internal static class FilterGraphTools
    {
        [DllImport("ole32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StgCreateDocfile(string pwcsName, STGM grfMode, int reserved, out IStorage ppstgOpen);

        /// <summary>
        /// Writes the graph into a structured storage file, as a stream named ActiveMovieGraph,
        /// that graph editors open. An existing file is replaced; a failure throws.
        /// </summary>
        public static void SaveGraphFile(IGraphBuilder graphBuilder, string fileName)
        {
            IStorage storage = null;
            System.Runtime.InteropServices.ComTypes.IStream stream = null;
            try
            {
                // Transacted mode holds all writes until the Commit below; without that Commit,
                // releasing the storage would save nothing. The flags combine to 0x1000 | 0x10000
                // | 0x2 | 0x10 = 0x11012, and Create replaces an existing file.
                DsError.ThrowExceptionForHR(StgCreateDocfile(fileName, STGM.Create | STGM.Transacted | STGM.ReadWrite | STGM.ShareExclusive, 0, out storage));
                // A stream inside a storage is opened with ShareExclusive. Write access is enough
                // because the graph only writes into it.
                DsError.ThrowExceptionForHR(storage.CreateStream("ActiveMovieGraph", STGM.Write | STGM.Create | STGM.ShareExclusive, 0, 0, out stream));
                // The cast makes the runtime query the graph for IPersistStream, and a graph
                // object without it throws InvalidCastException. Passing true clears the graph's
                // dirty flag after saving.
                DsError.ThrowExceptionForHR(((IPersistStream)graphBuilder).Save(stream, true));
                DsError.ThrowExceptionForHR(storage.Commit(STGC.Default));
            }
            finally
            {
                // Releases the stream before the storage, inside finally, so both are freed even
                // when a step throws. The null checks cover a failure before either one was
                // created.
                if (stream != null)
                {
                    Marshal.ReleaseComObject(stream);
                }
                if (storage != null)
                {
                    Marshal.ReleaseComObject(storage);
                }
            }
        }
    }
    /// <summary>
    /// Flags for IStorage.Commit. SaveGraphFile passes Default, which is 0.
    /// </summary>
    [Flags]
    internal enum STGC
    {
        Default = 0,
        Overwrite = 1,
        OnlyIfCurrent = 2,
        DangerouslyCommitMerelyToDiskCache = 4,
        Consolidate = 8
    }
    /// <summary>
    /// Read, FailIfThere and Direct are all 0, so they add no bits, and HasFlag with any of them is
    /// always true. ShareDenyRead, 0x30, shares its bits with ShareExclusive (0x10) and
    /// ShareDenyWrite (0x20).
    /// </summary>
    [Flags]
    internal enum STGM
    {
        Read = 0x0,
        Write = 0x1,
        ReadWrite = 0x2,
        ShareDenyNone = 0x40,
        ShareDenyRead = 0x30,
        ShareDenyWrite = 0x20,
        ShareExclusive = 0x10,
        Priority = 0x40000,
        Create = 0x1000,
        Convert = 0x20000,
        FailIfThere = 0x0,
        Direct = 0x0,
        Transacted = 0x10000,
        NoScratch = 0x100000,
        NoSnapShot = 0x200000,
        Simple = 0x8000000,
        DirectSWMR = 0x400000,
        DeleteOnRelease = 0x4000000
    }
}

namespace MediaFoundation
{
    /// <summary>
    /// Besides the manager, the call returns a reset token, which is the value ResetDevice expects
    /// when a device is attached.
    /// </summary>
    public static class CMFExt
    {
        [DllImport("mfplat.dll", ExactSpelling = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern HResult MFCreateDXGIDeviceManager(out int resetToken, out IMFDXGIDeviceManager ppDeviceManager);
    }

    /// <summary>
    /// Members follow the native vtable order. In use, OpenDeviceHandle comes first, then
    /// LockDevice and UnlockDevice around each use of the device, and CloseDeviceHandle last.
    /// </summary>
    [ComImport]
    [Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SuppressUnmanagedCodeSecurity]
    public interface IMFDXGIDeviceManager
    { 
        [PreserveSig]
        HResult CloseDeviceHandle(IntPtr hDevice);
        [PreserveSig]
        HResult GetVideoService(IntPtr hDevice, [In, MarshalAs(UnmanagedType.LPStruct)] Guid id, [MarshalAs(UnmanagedType.IUnknown)] out object ppService);
        [PreserveSig]
        HResult LockDevice(IntPtr hDevice, [In, MarshalAs(UnmanagedType.LPStruct)] Guid id, [MarshalAs(UnmanagedType.IUnknown)] out object ppUnkDevice, [MarshalAs(UnmanagedType.Bool)] bool fBlock);
        [PreserveSig]
        HResult OpenDeviceHandle(out IntPtr phDevice);
        [PreserveSig]
        HResult ResetDevice([In] IntPtr pUnkDevice, [In] int resetToken);
        [PreserveSig]
        HResult TestDevice(IntPtr hDevice);
        [PreserveSig]
        HResult UnlockDevice(IntPtr hDevice, [MarshalAs(UnmanagedType.Bool)] bool fSaveState);
    } 
}

internal static class Win32
{
    /// <summary>
    /// Two ints in declaration order. The default sequential layout of a struct matches the native
    /// POINT, which ClientToScreen fills in place through ref.
    /// </summary>
    public struct POINT
    {
        public int X;
        public int Y;
        public POINT(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Convert.ToInt32 rounds WPF double coordinates to the nearest integer, with ties going to
        /// the even value: 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public POINT(System.Windows.Point pt)
        {
            X = Convert.ToInt32(pt.X);
            Y = Convert.ToInt32(pt.Y);
        }
    }

    /// <summary>
    /// Rewrites lpPoint in place from client to screen coordinates of hWnd and returns false on
    /// failure.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);
    /// <summary>
    /// Sets a window's position and size in one call. With bRepaint true, the window is redrawn
    /// afterwards.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);
}

/*
 * Drives the Media Foundation capture engine to preview, photograph and record from a webcam
 * chosen by name. Switch stores the settings, rebuilds the engine around the device activator and
 * a D3D11 device manager, then starts the preview; TakePhoto and StartRecord set up the photo and
 * record sinks on that same engine. Engine calls finish asynchronously: OnEvent signals the shared
 * AutoResetEvent m_hEvent for initialization, preview start and stop, photo, record stop and error
 * events, and WaitForResult blocks the caller on it. Switch looks cameras up in m_WebCams, which
 * GetAllCamera or GetAllCameraInstance fills, and the later calls read the SwitchData it stores.
 * DestroyCaptureEngine releases everything and clears the state flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.ReadWrite;
using static MediaFoundation.Misc.COMBase;
using MediaFoundation.Transform;
using Rotation = System.Windows.Media.Imaging.Rotation;
using System.Windows.Media.Imaging;
using Device = SharpDX.Direct3D11.Device;
using MeldeRel.Define;
using System.Windows.Forms;
using DirectShowLib;
using static MeldeRel.MediaFoundation_.CWebCam_MF;

namespace MeldeRel.MediaFoundation_
{
	public partial class CWebCam_MF :IMFCaptureEngineOnEventCallback
	{
		private IntPtr m_hwndEvent; // Application window to receive events.
		public AutoResetEvent m_hEvent; // Event to wait of	an asynchronous operation to complete.
		private IMFCaptureEngine m_Engine = null;            // The capture manager
		private IMFCapturePreviewSink m_Preview = null;      // Sink object for video preview.

		/// <summary>
		/// DXGI device manager handed to the engine through MF_CAPTURE_ENGINE_D3D_MANAGER;
		/// DestroyCaptureEngine resets it with g_pDX11Device and g_ResetToken before disposing the
		/// device and releasing the manager.
		/// </summary>
		IMFDXGIDeviceManager g_pDXGIMan;
		int g_ResetToken;
		Device g_pDX11Device;

		/// <summary>
		/// Video capture devices from the last enumeration. Switch looks cameras up here by name,
		/// so this list must be filled before Switch runs. The entries are disposed when the list
		/// is refreshed.
		/// </summary>
		private MFDevice[] m_WebCams;
		/// <summary>
		/// Horizontal mirror transform added as an effect on the preview stream. It is released
		/// and, if mirroring is wanted, created again each time the preview stream is configured.
		/// </summary>
		private VideoProcessorMFT m_Videoprocess;
		/// <summary>
		/// Video proc amp view of the device source, obtained and released within SetWhiteBalance.
		/// </summary>
		private IAMVideoProcAmp m_AMVideoProcAmp;

		public delegate void ErrorInfoDelegate(string err);

		/// <summary>
		/// Raised from OnEvent on the engine's callback thread, carrying the status text of an
		/// ERROR event.
		/// </summary>
		public event ErrorInfoDelegate OnErrorInfo;


		#region Event Handling

		///-------------------------------------------------------------------
		///
		/// <summary>
		/// IMFAsyncCallback implementation.
		/// MF_CAPTURE_ENGINE calls MediaEvent interface implemented by
		/// application.
		/// </summary>
		/// <param name="pEvent">
		/// An application implemented MediaEvent interface.
		///  </param>
		///-------------------------------------------------------------------
		public HResult OnEvent(IMFMediaEvent pEvent)
		{
			Guid guidType;
			HResult HrStatus;
			// If the status cannot be read, the failure of that read is treated as the event
			// status.
			HResult hr = pEvent.GetStatus(out HrStatus);

			if (Failed(hr))
			{
				HrStatus = hr;
			}

			hr = pEvent.GetExtendedType(out guidType);

			if (Succeeded(hr))
			{
				// Each event that ends a pending operation sets m_hEvent, which releases one
				// WaitForResult. D3D_MANAGER and unrecognised events are only traced and do not
				// signal.
				if (guidType == MF_CAPTURE_ENGINE.PREVIEW_STOPPED)
				{
					Trace.WriteLine("OnEvent MF_CAPTURE_ENGINE_PREVIEW_STOPPED");
					m_hEvent.Set();
				}
				else if (guidType == MF_CAPTURE_ENGINE.RECORD_STOPPED)
				{
					Trace.WriteLine("OnEvent MF_CAPTURE_ENGINE_RECORD_STOPPED");
					m_hEvent.Set();
				}
				else if (guidType == MF_CAPTURE_ENGINE.PREVIEW_STARTED)
				{
					Trace.WriteLine(string.Format("OnEvent MF_CAPTURE_ENGINE_PREVIEW_STARTED hrStatus:{0}", HrStatus));
					m_hEvent.Set();
				}
				else if (guidType == MF_CAPTURE_ENGINE.PHOTO_TAKEN)
				{
					Trace.WriteLine("OnEvent MF_CAPTURE_ENGINE_PHOTO_TAKEN");
					m_hEvent.Set();
				}
				else if (guidType == MF_CAPTURE_ENGINE.INITIALIZED)
				{
					Trace.WriteLine(string.Format("OnEvent MF_CAPTURE_ENGINE_INITIALIZED hrStatus:{0}", HrStatus));
					m_hEvent.Set();
				}
				else if (guidType == MF_CAPTURE_ENGINE.D3D_MANAGER)
				{
					Trace.WriteLine("OnEvent D3D_MANAGER");
				}
				else if (guidType == MF_CAPTURE_ENGINE.ERROR)
				{
					Trace.WriteLine("OnEvent ERROR");
					// Storing the GUID makes Switch report failure even when StartPreview returned
					// success. Setting the event afterwards releases any caller blocked in
					// WaitForResult.
					m_Error_Guid = guidType;
					OnErrorInfo?.Invoke(HrStatus.ToString());
					m_hEvent.Set();
				}
				else
				{
					Trace.WriteLine(string.Format("OnEvent {0}", guidType));
				}
			}

			// In all cases, release the MediaEvent object, regardless of whether the
			// method succeeded or not.

			COMBase.SafeRelease(pEvent);


			// S_OK is returned whatever the event and its status, so errors reach the application
			// only through m_Error_Guid and OnErrorInfo.
			return HResult.S_OK;
		}

        #endregion

		#region private method

		/// <summary>
		/// Stream indexes that the capture source accepts in place of a real stream number. Each
		/// one selects the device's preferred stream for that purpose, or the media source itself.
		/// </summary>
		public enum MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs
		{
			FOR_VIDEO_PREVIEW = -6,
			FOR_VIDEO_RECORD = -7,
			FOR_PHOTO = -8,
			FOR_AUDIO = -9,
			MF_CAPTURE_ENGINE_MEDIASOURCE = -1,
		}

		/// <summary>
		/// initialize the whole Media Foundation capture engine, and the preview
		/// component is especial designed for preview only.
		/// </summary>
		/// <param name="pUnk"></param>
		/// <returns></returns>
		HResult InitializeCaptureManager(object pUnk)
		{
			// Clearing the error here means Switch reacts only to ERROR events raised after this
			// initialization.
			m_Error_Guid = Guid.Empty;
			HResult hr = HResult.S_OK;

			IMFAttributes pAttributes = null;
			IMFCaptureEngineClassFactory pFactory = null;

			// Destroy the capture engine, if it already exists.
			DestroyCaptureEngine();

			// ReOpen a signal flag as False
			m_hEvent = new System.Threading.AutoResetEvent(false);

			// The manager has to exist before the attribute store is filled, because it is
			// attached as MF_CAPTURE_ENGINE_D3D_MANAGER just below.
			hr = CreateD3DManager();

			if (Failed(hr))
			{
				Trace.WriteLine(string.Format("CreateD3DManager {0}", hr));
				goto done;
			}

			// Create the attribute store for the capture engine.
			hr = MF.CreateAttributes(1, out pAttributes);

			if (Failed(hr))
			{
				goto done;
			}

			hr = pAttributes.SetUnknown(MFAttributesClsid.MF_CAPTURE_ENGINE_D3D_MANAGER, g_pDXGIMan);
			if (Failed(hr))
			{
				Trace.WriteLine(string.Format("SetUnknown {0}", hr));
				goto done;
			}

			// Create the factory object for the capture engine.
			pFactory = (IMFCaptureEngineClassFactory)new MFCaptureEngineClassFactory();
			object refObject;
			pFactory.CreateInstance(CLSID.CLSID_MFCaptureEngine, typeof(IMFCaptureEngine).GUID, out refObject);
			m_Engine = refObject as IMFCaptureEngine;

			// Initialize the capture engine.
			hr = m_Engine.Initialize(this, pAttributes, null, pUnk);

			if (Failed(hr))
			{
				Trace.WriteLine(string.Format("Initialize {0}", hr));
				goto done;
			}

			// Wait for the initialization event.

			// The engine sends an event when it has finished initializing.
			WaitForResult();

		// Shared exit: the attribute store and the factory are released on every path, while the
		// engine and the D3D manager stay in their fields.
		done:
			if (pAttributes != null)
			{
				COMBase.SafeRelease(pAttributes);
				pAttributes = null;
			}

			if (pFactory != null)
			{
				COMBase.SafeRelease(pFactory);
				pFactory = null;
			}

			return hr;
		}


		/// <summary>
		/// Releases in dependency order: preview sink, then engine, then D3D manager and device,
		/// then the wait event. Each step is skipped when its field is already null, so a repeated
		/// call only resets the flags.
		/// </summary>
		public void DestroyCaptureEngine()
		{
			if (m_Preview != null)
			{
				// StopPreview waits on m_hEvent, so it has to run before the event is closed
				// further down.
				StopPreview();
				COMBase.SafeRelease(m_Preview);
				m_Preview = null;
			}

			if (m_Engine != null)
			{
				COMBase.SafeRelease(m_Engine);
				m_Engine = null;
			}

			if (g_pDXGIMan != null)
			{
				// ResetDevice with the stored token detaches the D3D11 device from the manager
				// before the device is disposed.
				g_pDXGIMan.ResetDevice(g_pDX11Device.NativePointer, g_ResetToken);
				g_pDX11Device.Dispose();

				g_pDX11Device = null;
				SafeRelease(g_pDXGIMan);
				g_pDXGIMan = null;
			}

			if (m_hEvent != null)
			{
				m_hEvent.Close();
				m_hEvent.Dispose();
				m_hEvent = null;
			}

			IsPreviewing = false;
			IsRecording = false;
			IsPhotoPending = false;
			ErrorID = 0;
		}

		/// <summary>
		/// Points the photo sink at pszFileName, triggers one capture and blocks until OnEvent
		/// signals. If the file then exists, it is re-encoded in place as a rotated JPEG. m_Engine
		/// is called directly, so the engine must already be initialized.
		/// </summary>
		public HResult TakePhoto(string pszFileName)
		{
			IMFCaptureSink pSink = null;
			IMFCapturePhotoSink pPhoto = null;
			IMFCaptureSource pSource = null;

			IMFMediaType pMediaType = null;
			IMFMediaType pMediaType2 = null;

			bool useJpg = true;


			Trace.WriteLine("TakePhoto " + pszFileName);

			HResult hr = m_Engine.GetSink(MF_CAPTURE_ENGINE_SINK_TYPE.Photo, out pSink);

			if (Failed(hr))
			{
				goto done;
			}

			pPhoto = pSink as IMFCapturePhotoSink;

			hr = m_Engine.GetSource(out pSource);

			if (Failed(hr))
			{
				goto done;
			}

			// With photo sync, the photo stream keeps its current device type. Otherwise an NV12
			// type of exactly SwitchData.Width x Height is made current, and MF_E_INVALIDMEDIATYPE
			// is returned when the device offers no such type.
			if (SwitchData.IsPreviewSyncPhoto)
			{
				pSource.GetCurrentDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_PHOTO, out pMediaType);
			}
			else
			{
				GetMediaType(pSource, SwitchData.Width, SwitchData.Height, (int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_PHOTO, out List<mediatypedata> medias);

				// The first match in enumeration order is used here, whereas the preview path
				// picks the match with the highest frame rate.
				var data = medias.Where(x => x.subtype == MFMediaType.NV12 && x.width == SwitchData.Width && x.height == SwitchData.Height).FirstOrDefault();
				if (data == null)
				{
					hr = HResult.MF_E_INVALIDMEDIATYPE;
					goto done;
				}
				hr = pSource.GetAvailableDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_PHOTO, data.index, out pMediaType);

				hr = pSource.SetCurrentDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_PHOTO, pMediaType);

				if (Failed(hr))
				{
					goto done;
				}

			}

			// The sink type takes only the frame size from the device type; its subtype decides
			// the image format written by the sink.
			hr = CreatePhotoMediaType(pMediaType, out pMediaType2);

			if (Failed(hr))
			{
				goto done;
			}

			//Get the input file size to print the correct file selected to end user
			int input_file_width;
			int input_file_height = 0;

			hr = MFExtern.MFGetAttributeSize(pMediaType2, MFAttributesClsid.MF_MT_FRAME_SIZE, out input_file_width, out input_file_height);
			Trace.WriteLine(string.Format("TakePhoto w:{0}  h:{1}", input_file_width, input_file_height));

			// Clearing the sink's earlier streams stops a repeated TakePhoto from adding a second
			// photo stream.
			hr = pPhoto.RemoveAllStreams();
			if (Failed(hr))
			{
				goto done;
			}

			if (useJpg)
			{
				hr = pPhoto.AddStream((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_PHOTO, pMediaType2, null, out int dwSinkStreamIndex);
			}
			if (Failed(hr))
			{
				goto done;
			}

			hr = pPhoto.SetOutputFileName(pszFileName);
			if (Failed(hr))
			{
				goto done;
			}

			hr = m_Engine.TakePhoto();

			if (Failed(hr))
			{
				goto done;
			}
			else
			{
				IsPhotoPending = true;
				// Both PHOTO_TAKEN and ERROR release this wait, so the file check below decides
				// whether a re-encode happens.
				WaitForResult();

				if (File.Exists(pszFileName))
				{
					BitmapImage bit = new BitmapImage();
					bit.BeginInit();
					// The bytes are loaded into memory first, which lets the FileStream below
					// overwrite the same path while the image is still needed.
					bit.StreamSource = new MemoryStream(File.ReadAllBytes(pszFileName));
					bit.EndInit();

					using (var fs = new FileStream(pszFileName, FileMode.Create))
					{
						JpegBitmapEncoder encoder = new JpegBitmapEncoder();
						// JPEG quality on the 1 to 100 scale.
						encoder.QualityLevel = 90;
						// RotateAngle is cast directly to the WPF Rotation enum, whose values 0 to
						// 3 mean 0, 90, 180 and 270 degrees. The same number gives 90 * value
						// degrees for the preview sink.
						encoder.Rotation = (Rotation)SwitchData.RotateAngle;
						encoder.Frames.Add(BitmapFrame.Create(bit));
						encoder.Save(fs);
					}
				}

			}

		done:
			COMBase.SafeRelease(pSink);
			COMBase.SafeRelease(pPhoto);
			COMBase.SafeRelease(pSource);
			COMBase.SafeRelease(pMediaType);
			COMBase.SafeRelease(pMediaType2);

			return hr;
		}

		/// <summary>
		/// Builds an Image media type with a fixed subtype GUID and the source's frame size. Other
		/// source attributes, such as frame rate, are not carried over.
		/// </summary>
		private HResult CreatePhotoMediaType(IMFMediaType pSrcMediaType, out IMFMediaType ppPhotoMediaType)
		{
			ppPhotoMediaType = null;
			HResult hr = MF.CreateMediaType(out ppPhotoMediaType);
			if (Failed(hr))
			{
				goto done;
			}

			hr = ppPhotoMediaType.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Image);

			if (Failed(hr))
			{
				goto done;
			}

			Guid photo_type = new Guid("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
			hr = ppPhotoMediaType.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, photo_type);

			if (Failed(hr))
			{
				goto done;
			}

			hr = CopyAttribute(pSrcMediaType, ppPhotoMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE);
			if (Failed(hr))
			{
				goto done;
			}

			done:

			return hr;
		}

        /// <summary>
        /// Disposes the previous device list before enumerating again, so MFDevice objects from an
        /// earlier call must not be used afterwards.
        /// </summary>
        public void GetAllCameraInstance()
        {
			if (m_WebCams != null) foreach (var cam in m_WebCams) cam.Dispose();
			m_WebCams = MFDevice.GetDevicesOfCat(CLSID.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID);
        }

        /// <summary>
        /// Names come back in enumeration order. Switch matches CameraName exactly against these
        /// names, so two cameras with the same name resolve to the first one.
        /// </summary>
        public List<string> GetAllCamera()
        {
            GetAllCameraInstance();
            List<string> cameraList = new List<string>();
            foreach (var device in m_WebCams)
            {
				cameraList.Add(device.Name);
			}
            return cameraList;
        }


        public SwitchData SwitchData { get; protected set; }
		/// <summary>
		/// Switch the camera.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public bool Switch(SwitchData data)
        {
			// The settings are stored first because StartPreview, TakePhoto and
			// ConfigureVideoEncoding all read them from this property.
			SwitchData = data;
			Trace.WriteLine(string.Format("MF Camera:{0} Mode:{1} Width:{2} Height:{3} IsMirror:{4} Rotate:{5}", data.CameraName, data.SwitchMode, data.Width, data.Height, data.IsMirror, data.RotateAngle));

			var device = m_WebCams.Where(x => x.Name == SwitchData.CameraName).FirstOrDefault();
			// Initializing destroys any earlier engine, which clears IsPreviewing, so StartPreview
			// rebuilds the preview with the new settings. If no name matches, the existing engine,
			// if any, is reused.
			if (device != null) InitializeCaptureManager(device.Activator);
            var hr = StartPreview();

			Trace.WriteLine(string.Format("error:{0}", m_Error_Guid));

			// Success means that the preview started and that no ERROR event has been recorded
			// since the last initialization.
			return Succeeded(hr) && m_Error_Guid == Guid.Empty;
		}


		/// <summary>
		/// Lists each media type the device offers on the given stream until MF_E_NO_MORE_TYPES,
		/// keeping size, subtype, frame rate and the enumeration index needed to fetch the type
		/// again. Example: a rate of 30000/1001 is stored as about 29.97 fps.
		/// </summary>
		private HResult GetMediaType(IMFCaptureSource pSource, int width, int height, int availableindex, out List<mediatypedata> medias)
        {
			int index = 0;
			medias = new List<mediatypedata>();
			while (true)
			{
				IMFMediaType pType = null;
				if (pSource.GetAvailableDeviceMediaType(availableindex, index, out pType) == HResult.MF_E_NO_MORE_TYPES)
				{
					break;
				}
				Guid subType;
				pType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out subType);
				int w, h;
				MFExtern.MFGetAttributeSize(pType, MFAttributesClsid.MF_MT_FRAME_SIZE, out w, out h);
				int fr1 = 0, fr2 = 0;

				MFExtern.MFGetAttributeRatio(pType, MFAttributesClsid.MF_MT_FRAME_RATE, out fr1, out fr2);
				// This is double division, so a zero denominator gives infinity or NaN rather than
				// an exception.
				double fps = (double)fr1 / fr2;


				medias.Add(new mediatypedata());
				medias.Last().width = w;
				medias.Last().height = h;
				medias.Last().index = index;
				medias.Last().subtype = subType;
				medias.Last().fps = fps;

				COMBase.SafeRelease(pType);

				index++;
			}

			// The list is the real result; when it has no matching entry, the callers return
			// MF_E_INVALIDMEDIATYPE.
			return HResult.S_OK;
		}

		/// <summary>
		/// Configures the preview stream only while no preview sink is held. It picks an NV12
		/// device type by mode, optionally inserts the mirror transform, swaps width and height for
		/// quarter turns and adds an RGB24 stream drawn into SwitchData.Preview. Rotation and the
		/// sample callback are applied on every call, then the engine starts and the method blocks
		/// until an event arrives.
		/// </summary>
		public HResult StartPreview()
		{
			if (m_Engine == null)
			{
				return HResult.MF_E_NOT_INITIALIZED;
			}

			// While preview is running, nothing is changed, so new settings only take effect once
			// the engine has been destroyed and recreated.
			if (IsPreviewing)
			{
				return HResult.S_OK;
			}

			IMFCaptureSink pSink = null;
			IMFMediaType pMediaType = null;
			IMFMediaType pMediaType2 = null;

			IMFCaptureSource pSource = null;

			// Configure the video preview sink.
			HResult hr = HResult.S_OK;

			// After StopPreview without DestroyCaptureEngine, the sink is still held, so the
			// earlier stream setup is reused and only rotation and callback are applied again.
			if (m_Preview == null)
			{
				hr = m_Engine.GetSink(MF_CAPTURE_ENGINE_SINK_TYPE.Preview, out pSink);

				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("GetSink  {0}", hr));
					goto done; 
				}

				m_Preview = pSink as IMFCapturePreviewSink;
				// m_Preview keeps this reference until DestroyCaptureEngine releases it.
				pSink = null;

				hr = m_Preview.SetRenderHandle(SwitchData.Preview);
				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("SetRenderHandle  {0}", hr));
					goto done; 
				}

				hr = m_Engine.GetSource(out pSource);
				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("GetSource  {0}", hr));
					goto done; 
				};

				GetMediaType(pSource, 0, 0, (int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW, out List<mediatypedata> medias);

                // Photo mode previews at the photo size when synced and at 640x480 otherwise,
                // while record mode previews at SwitchData.Width x Height. In both modes the NV12
                // match with the highest fps wins, so 30 fps beats 15 fps at the same size.
                switch (SwitchData.SwitchMode)
                {
					case SwitchModes.Photo:
						IEnumerable<mediatypedata> datastream = null;
						if (SwitchData.IsPreviewSyncPhoto)
						{
							datastream = medias.Where(x => x.subtype == MFMediaType.NV12 && x.width == SwitchData.Width && x.height == SwitchData.Height).OrderByDescending(x => x.fps);
						}
						else
						{
							// Without photo sync, preview in photo mode runs at 640x480 NV12.
							// Among the matching types, the highest frame rate is taken. Without
							// a matching type the preview fails with MF_E_INVALIDMEDIATYPE.
							datastream = medias.Where(x => x.subtype == MFMediaType.NV12 && x.width == 640 && x.height == 480).OrderByDescending(x => x.fps);
						}
						if (datastream.Any() == false)
						{
							hr = HResult.MF_E_INVALIDMEDIATYPE;
							goto done;
						}
						hr = pSource.GetAvailableDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW, datastream.First().index, out pMediaType);
						break;
					case SwitchModes.Record:
						var recordstream = medias.Where(x => x.subtype == MFMediaType.NV12 && x.width == SwitchData.Width && x.height == SwitchData.Height).OrderByDescending(x => x.fps);
						if (recordstream.Any() == false)
						{
							hr = HResult.MF_E_INVALIDMEDIATYPE;
							goto done;
						}
						hr = pSource.GetAvailableDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW, recordstream.First().index, out pMediaType);
						break;
				}

	            hr = pSource.SetCurrentDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW, pMediaType);

				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("SetCurrentDeviceMediaType  {0}", hr));
					goto done; 
				}

				// Clearing earlier effects stops the mirror transform from being added a second
				// time on the same stream.
				hr = pSource.RemoveAllEffects((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW);
				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("RemoveAllEffects  {0}", hr));
					goto done; 
				}

				if (m_Videoprocess != null)
				{
					Trace.WriteLine("m_Videoprocess 1");
                    Marshal.ReleaseComObject(m_Videoprocess);
					Trace.WriteLine("m_Videoprocess 2");
                    m_Videoprocess = null;
				}

				// The mirror MFT takes the device type as input. For 90 or 270 degrees the same
				// pMediaType object gets a swapped size before it becomes the output type, so
				// 1280x720 in gives 720x1280 out, and the sink type cloned below inherits the
				// swap.
				if (SwitchData.IsMirror)
				{
					m_Videoprocess = new VideoProcessorMFT();
					IMFVideoProcessorControl processorControl = m_Videoprocess as IMFVideoProcessorControl;
					hr = processorControl.SetMirror(MF_VIDEO_PROCESSOR_MIRROR.MIRROR_HORIZONTAL);
					if (Failed(hr))
					{
						Trace.WriteLine(string.Format("SetMirror  {0}", hr));
						goto done; 
					}

					IMFTransform transform = m_Videoprocess as IMFTransform;
					hr = transform.SetInputType(0, pMediaType, 0);
					if (Failed(hr))
					{
						Trace.WriteLine(string.Format("SetInputType  {0}", hr));
						goto done;
					}

					int input_w = 0;
					int input_h = 0;
					MFExtern.MFGetAttributeSize(pMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE, out input_w, out input_h);
					if (SwitchData.RotateAngle == ScreenOrientation.Angle90 || SwitchData.RotateAngle == ScreenOrientation.Angle270)
					{
						Trace.WriteLine(string.Format("preview mirror w:{0}  h:{1} m_RotateAngle:{2}", input_w, input_h, SwitchData.RotateAngle));
                        MFExtern.MFSetAttributeSize(pMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE, input_h, input_w);
					}

					hr = transform.SetOutputType(0, pMediaType, 0);
					if (Failed(hr))
					{
						Trace.WriteLine(string.Format("SetOutputType  {0}", hr));
						goto done; 
					}

					hr = pSource.AddEffect((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW, processorControl);
					if (Failed(hr))
					{
						Trace.WriteLine(string.Format("AddEffect {0}", hr));
						goto done;
					}
				}

				int input_width = 0;
				int input_height = 0;
				MFExtern.MFGetAttributeSize(pMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE, out input_width, out input_height);
				// The mirror branch above has swapped the size already.
				if (!SwitchData.IsMirror && (SwitchData.RotateAngle == ScreenOrientation.Angle90 || SwitchData.RotateAngle == ScreenOrientation.Angle270))
				{
					Trace.WriteLine(string.Format("preview w:{0}  h:{1} m_RotateAngle:{2}", input_width, input_height, SwitchData.RotateAngle));
					MFExtern.MFSetAttributeSize(pMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE, input_height, input_width);
				}

				//Clone media type
				hr = CloneVideoMediaType(pMediaType, MFMediaType.RGB24, out pMediaType2);
				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("CloneVideoMediaType  {0}", hr));
					goto done; 
				}

				// Marks every sample as independently decodable.
				hr = pMediaType2.SetUINT32(MFAttributesClsid.MF_MT_ALL_SAMPLES_INDEPENDENT, 1);

				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("SetUINT32  {0}", hr));
					goto done; 
				}

				hr = m_Preview.RemoveAllStreams();

				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("RemoveAllStreams  {0}", hr));
					goto done; 
				}

				hr = m_Preview.AddStream((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_PREVIEW, pMediaType2, null, out int dwSinkStreamIndex);

				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("AddStream  {0}", hr));
					goto done; 
				}

			}

			// Angle0 and unknown values leave the sink rotation untouched. Other values rotate by
			// 90 * enum value degrees, so Angle270 (3) gives 270.
			switch (SwitchData.RotateAngle)
			{
				case ScreenOrientation.Angle0:
					break;
				case ScreenOrientation.Angle90:
				case ScreenOrientation.Angle180:
				case ScreenOrientation.Angle270:
					hr = m_Preview.SetRotation(0, 90 * (int)SwitchData.RotateAngle);
					if (Failed(hr))
					{
						Trace.WriteLine(string.Format("SetRotation  {0}", hr));
						goto done;
					}
					break;
				default:
					break;
			}

			if(SwitchData.PreviewMF != null)
            {
				// PreviewMF must implement IMFCaptureEngineOnSampleCallback, otherwise this cast
				// throws InvalidCastException. Frames of sink stream 0 are then delivered to it.
				hr = m_Preview.SetSampleCallback(0, (IMFCaptureEngineOnSampleCallback)SwitchData.PreviewMF);
				if (Failed(hr))
				{
					Trace.WriteLine(string.Format("SetSampleCallback  {0}", hr));
					goto done;
				}
			}

			hr = m_Engine.StartPreview();

			if (Failed(hr))
			{
				Trace.WriteLine(string.Format("StartPreview  {0}", hr));
				goto done; 
			};
			IsPreviewing = true;

			done:

			pSink = SafeRelease(pSink);
			SafeRelease(pMediaType);
			SafeRelease(pMediaType2);
			SafeRelease(pSource);

			// Wait for the preview event, which the engine sends only once it has been asked to
			// start the preview.
			if (Succeeded(hr))
			{
				WaitForResult();
				// The second wait gives up after 200 ms and its result is ignored, so it adds at
				// most that delay.
				WaitForResult(TimeSpan.FromMilliseconds(200));
			}

			return hr;
		}

        /// <summary>
        /// Releases a non-null reference and returns default(T), so x = SafeRelease(x) releases and
        /// clears in one step.
        /// </summary>
        private T SafeRelease<T>(T data)
        {
			if (data != null)
			{
				COMBase.SafeRelease(data);
			}
			return default (T);
        }
        public HResult StartRecord(string pszDestinationFile)
		{
			if (m_Engine == null)
			{
				return HResult.MF_E_NOT_INITIALIZED;
			}

			if (IsRecording)
			{
				return HResult.MF_E_INVALIDREQUEST;
			}

			Guid encoding_vidfile_type = Guid.Empty;
			Guid encoding_audfile_type = Guid.Empty;

			FileInfo fi = new FileInfo(pszDestinationFile);

			// The extension is compared case-sensitively: .mp4 gets H.264 and AAC, .wmv gets WMV3
			// and WMA 9, .wma gets audio only. Any other value, including .MP4, returns
			// MF_E_INVALIDMEDIATYPE before the engine is touched.
			switch (fi.Extension)
			{
				case ".mp4":
					encoding_vidfile_type = MFMediaType.H264;
					encoding_audfile_type = MFMediaType.AAC;
					break;
				case ".wmv":
					encoding_vidfile_type = MFMediaType.WMV3;
					encoding_audfile_type = MFMediaType.WMAudioV9;
					break;
				case ".wma":
					encoding_vidfile_type = Guid.Empty;
					encoding_audfile_type = MFMediaType.WMAudioV9;
					break;
				default:
					return HResult.MF_E_INVALIDMEDIATYPE;
			}

			IMFCaptureSink pSink = null;
			IMFCaptureRecordSink pRecord = null;
			IMFCaptureSource pSource = null;

			HResult hr = m_Engine.GetSink(MF_CAPTURE_ENGINE_SINK_TYPE.Record, out pSink);

			if (Failed(hr))
			{
				goto done;
			}

			pRecord = pSink as IMFCaptureRecordSink;

			hr = m_Engine.GetSource(out pSource);

			if (Failed(hr))
			{
				goto done;
			}

			hr = pRecord.RemoveAllStreams();

			if (Failed(hr))
			{
				goto done;
			}

			hr = pRecord.SetOutputFileName(pszDestinationFile);

			if (Failed(hr))
			{
				goto done;
			}

			// Guid.Empty marks a stream that is not wanted, so .wma skips the video configuration.
			if (encoding_vidfile_type != Guid.Empty)
			{
				hr = ConfigureVideoEncoding(pSource, pRecord, encoding_vidfile_type);

				if (Failed(hr))
				{
					goto done;
				}
			}

			if (encoding_audfile_type != Guid.Empty)
			{
				hr = ConfigureAudioEncoding(pSource, pRecord, encoding_audfile_type);

				if (Failed(hr))
				{
					goto done;
				}
			}

			// No wait follows this call, since OnEvent does not signal when recording starts;
			// IsRecording depends only on this call's result.
			hr = m_Engine.StartRecord();


			if (Succeeded(hr))
			{
				IsRecording = true;
			}


		done:

			COMBase.SafeRelease(pSink);
			COMBase.SafeRelease(pSource);
			COMBase.SafeRelease(pRecord);

			return hr;
		}



		/// <summary>
		/// stop the record but the combination is still previewing.
		/// </summary>
		/// <returns></returns>
		public HResult StopRecord()
		{
			HResult hr = HResult.S_OK;

			if (IsRecording)
			{
				// StopRecord(true, false) finalizes the output file and discards unprocessed
				// samples. The wait then covers RECORD_STOPPED, which a refused stop never sends.
				hr = m_Engine.StopRecord(true, false);

				if (Succeeded(hr))
				{
					WaitForResult();
				}
				// The flag is cleared even when the engine refused the stop.
				IsRecording = false;
			}

			return hr;
		}

		/// <summary>
		/// Derives the encoded record type from the device's current record type: same size, rate,
		/// aspect and interlacing, the target subtype, and a computed bitrate. The type is added to
		/// the record sink, and the sink stream is then rotated.
		/// </summary>
		private HResult ConfigureVideoEncoding(IMFCaptureSource pSource, IMFCaptureRecordSink pRecord, Guid guidEncodingType)
		{
			IMFMediaType pMediaType = null;
			IMFMediaType pMediaType2 = null;

			Guid subtype = Guid.Empty;

			HResult hr = pSource.GetCurrentDeviceMediaType((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_RECORD, out pMediaType);

			if (Failed(hr))
			{
				goto done;
			}

			hr = CloneVideoMediaType(pMediaType, guidEncodingType, out pMediaType2);

			if (Failed(hr))
			{
				goto done;
			}

			//Prevent H264 ES H264 to H264
			hr = pMediaType.GetGUID(MFAttributesClsid.MF_MT_SUBTYPE, out subtype);

			if (Failed(hr))
			{
				goto done;
			}

			// When the device already delivers H.264, as an elementary stream or plain, the
			// subtype becomes plain H.264 and no bitrate is computed.
			if (subtype == MFMediaType.MFVideoFormat_H264_ES || subtype == MFMediaType.H264)
			{
				hr = pMediaType2.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, MFMediaType.H264);
			}
			else
			{
				hr = GetEncodingBitrate(pMediaType2, out int info);
				if (Failed(hr))
				{
					goto done;
				}
				hr = pMediaType2.SetUINT32(MFAttributesClsid.MF_MT_AVG_BITRATE, info);
			}

			if (Failed(hr))
			{
				goto done;
			}

			//Get the input file size to print the correct file selected to end user
			int input_file_width = 0;
			int input_file_height = 0;
			MFExtern.MFGetAttributeSize(pMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE, out input_file_width, out input_file_height);

			// Quarter turns swap the encoded size, so a 1920x1080 source is recorded as 1080x1920;
			// 0 and 180 degrees keep it.
			switch (SwitchData.RotateAngle)
			{
				case ScreenOrientation.Angle0:
					break;
				case ScreenOrientation.Angle90:
				case ScreenOrientation.Angle270:
					MFExtern.MFSetAttributeSize(pMediaType2, MFAttributesClsid.MF_MT_FRAME_SIZE, input_file_height, input_file_width);
					break;
				case ScreenOrientation.Angle180:
					break;
				default:
					break;
			}

			hr = pRecord.AddStream((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_VIDEO_RECORD, pMediaType2, null, out int pdwSinkStreamIndex);

			// Rotation of 90 * enum value degrees is applied to sink stream 0 for every angle, 0
			// included.
			pRecord.SetRotation(0, 90 * (int)SwitchData.RotateAngle);

			done:

			COMBase.SafeRelease(pMediaType);
			COMBase.SafeRelease(pMediaType2);
			return hr;
		}

		private HResult GetFrameSize(IMFMediaType pType, out int pWidth, out int pHeight)
		{
			// MFGetAttributeSize is a templated helper function to get the
			// frame size from an attribute.
			return MFExtern.MFGetAttributeSize(pType, MFAttributesClsid.MF_MT_FRAME_SIZE, out pWidth, out pHeight);
		}

		private HResult GetFrameRate(IMFMediaType pType, out int pNumerator, out int pDenominator)
		{
			// MFGetAttributeRatio is a templated helper function to get a
			// ratio (numerator / denominator) from an attribute.
			return MFExtern.MFGetAttributeRatio(pType, MFAttributesClsid.MF_MT_FRAME_RATE, out pNumerator, out pDenominator);
		}

		/// <summary>
		/// Bitrate in bits per second is width * height * frame rate / 3, computed in float.
		/// Example: 1280x720 at 30/1 gives 1280/3*720*30 = 9,216,000. If the size or the rate
		/// cannot be read, 0 is kept and that error is returned.
		/// </summary>
		private HResult GetEncodingBitrate(IMFMediaType pMediaType, out int uiEncodingBitrate)
		{
			uiEncodingBitrate = 0;
			int uiWidth, uiHeight;
			float f;
			int uiAvgBitrate;
			int uiFrameRateNum, uiFrameRateDenom;

			HResult hr = GetFrameSize(pMediaType, out uiWidth, out uiHeight);
			if (Succeeded(hr))
			{
				hr = GetFrameRate(pMediaType, out uiFrameRateNum, out uiFrameRateDenom);
				if (Succeeded(hr))
				{
					// This is a very simplistic calculation for the bit rate.
					f = uiWidth / 3f * uiHeight * uiFrameRateNum / uiFrameRateDenom;
					uiAvgBitrate = (int)f;
					uiEncodingBitrate = uiAvgBitrate;
				}
			}

			return hr;
		}


		/// <summary>
		/// Takes the first audio output type the transcoder lists for the requested encoding, with
		/// low latency requested, and adds it as the audio stream. MF_E_INVALIDSTREAMNUMBER from
		/// AddStream is turned into S_OK, so recording continues with video only.
		/// </summary>
		private HResult ConfigureAudioEncoding(IMFCaptureSource pSource, IMFCaptureRecordSink pRecord, Guid guidEncodingType)
		{
			IMFCollection pAvailableTypes = null;
			IMFMediaType pAudioType = null;

			//Get supported peripheral capture devices
			IMFAttributes pAudioOutputAttributes = null;
			HResult hr = MF.CreateAttributes(1, out pAudioOutputAttributes);

			if (Failed(hr))
			{
				goto done;
			}

			hr = pAudioOutputAttributes.SetUINT32(MFAttributesClsid.MF_LOW_LATENCY, 1);

			if (Failed(hr))
			{
				goto done;
			}

			hr = MF.TranscodeGetAudioOutputAvailableTypes(guidEncodingType, MFT_EnumFlag.All | MFT_EnumFlag.SortAndFilter, pAudioOutputAttributes, out pAvailableTypes);

			if (Failed(hr))
			{
				goto done;
			}

			// An empty list makes GetElement fail, which ends the audio setup with that error.
			hr = GetCollectionObject(pAvailableTypes, 0, out pAudioType);

			if (Failed(hr))
			{
				goto done;
			}

			hr = pRecord.AddStream((int)MF_CAPTURE_ENGINE_PREFERRED_SOURCE_STREAMs.FOR_AUDIO, pAudioType, null, out int __);

			if (hr == HResult.MF_E_INVALIDSTREAMNUMBER)
			{
				hr = HResult.S_OK; //Does not have audio stream
			}
			done:
			COMBase.SafeRelease(pAvailableTypes);
			COMBase.SafeRelease(pAudioType);
			COMBase.SafeRelease(pAudioOutputAttributes);

			return hr;
		}

		/// <summary>
		/// Casts the element at index to T. An element of another type throws InvalidCastException
		/// instead of returning a failing HRESULT.
		/// </summary>
		HResult GetCollectionObject<T>(IMFCollection pCollection, int index, out T ppObject)
		{
			ppObject = default;

			HResult hr = pCollection.GetElement(index, out var pUnk);
			if (Succeeded(hr))
			{
				ppObject = (T)pUnk;
			}

			return hr;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="pSrcMediaType">Source media type. What you want to clone from</param>
		/// <param name="guidSubType">The target Guid, such as H264</param>
		/// <param name="ppNewMediaType"></param>
		/// <returns></returns>
		HResult CloneVideoMediaType(IMFMediaType pSrcMediaType, Guid guidSubType, out IMFMediaType ppNewMediaType)
		{
			// A fresh video type receives only the four attributes copied below. If any of them is
			// missing from the source, that error is returned and ppNewMediaType stays null.
			IMFMediaType pMediaType = null;
			ppNewMediaType = null;

			HResult hr = MF.CreateMediaType(out pMediaType);

			if (Failed(hr))
			{
				goto done;
			}

			hr = pMediaType.SetGUID(MFAttributesClsid.MF_MT_MAJOR_TYPE, MFMediaType.Video);

			if (Failed(hr))
			{
				goto done;
			}

			hr = pMediaType.SetGUID(MFAttributesClsid.MF_MT_SUBTYPE, guidSubType);

			if (Failed(hr))
			{
				goto done;
			}

			// Copy the variable attributes that we care about.

			hr = CopyAttribute(pSrcMediaType, pMediaType, MFAttributesClsid.MF_MT_FRAME_SIZE);

			if (Failed(hr))
			{
				goto done;
			}

			hr = CopyAttribute(pSrcMediaType, pMediaType, MFAttributesClsid.MF_MT_FRAME_RATE);

			if (Failed(hr))
			{
				goto done;
			}

			hr = CopyAttribute(pSrcMediaType, pMediaType, MFAttributesClsid.MF_MT_PIXEL_ASPECT_RATIO);

			if (Failed(hr))
			{
				goto done;
			}

			hr = CopyAttribute(pSrcMediaType, pMediaType, MFAttributesClsid.MF_MT_INTERLACE_MODE);

			if (Failed(hr))
			{
				goto done;
			}

			ppNewMediaType = pMediaType;
		done:
			return hr;
		}


		public HResult StopPreview()
		{
			if (m_Engine == null)
			{
				return HResult.MF_E_NOT_INITIALIZED;
			}

			if (IsPreviewing == false)
			{
				return HResult.S_OK;
			}

			HResult hr = m_Engine.StopPreview();

			// Wait for the preview event.
			if (Succeeded(hr))
			{
				WaitForResult();
			}

			return hr;
		}


		/// <summary>
		/// block the thread and wait under the falg produces (object.set()).
		/// </summary>
		void WaitForResult()
		{
			// Waits with no timeout and returns only after OnEvent sets the event. A Set that
			// happened with no waiter leaves the event signalled, so the next wait returns at once
			// and consumes it.
			m_hEvent.WaitOne();
		}

		bool WaitForResult(TimeSpan ts)
		{
			// Returns false when the timeout passes without a signal.
			return m_hEvent.WaitOne(ts);
		}
		#endregion
		

		/// <summary>
		/// Reaches the video device source through the engine and sets white balance through
		/// IAMVideoProcAmp. Auto lets the device choose, and any other value sets a manual level.
		/// The three references obtained here are released before returning.
		/// </summary>
		public void SetWhiteBalance(WhiteBalances data)
		{
			IMFCaptureSource s;
			m_Engine.GetSource(out s);

			IMFMediaSource source;
			s.GetCaptureDeviceSource(MF_CAPTURE_ENGINE_DEVICE_TYPE.Video, out source);
			m_AMVideoProcAmp = source as IAMVideoProcAmp;
			if (data == WhiteBalances.Auto)
			{
				m_AMVideoProcAmp.Set(VideoProcAmpProperty.WhiteBalance, (int)data, VideoProcAmpFlags.Auto);
				Trace.WriteLine("SetWhiteBalance auto");
			}
			else
			{
				m_AMVideoProcAmp.GetRange(VideoProcAmpProperty.WhiteBalance, out var min, out var max, out var steppingDelta, out var def, out var capsFlag);
				Trace.WriteLine($"min:{min} max:{max} step:{steppingDelta} default1:{def} :flag{capsFlag}");
				// Manual white balance splits the device range into thirds and steps up by
				// (int)data thirds from min, then rounds down to a multiple of the stepping delta.
				// Example: min 2800, max 6500, step 100, (int)data 2: separate = 1233,
				// whiteValue = 5266, stored as 5200. Integer division throws if the device reports a
				// step of 0.
				var separate = (max - min) / 3;
				var whiteValue = min + separate * (int)data;
				whiteValue = whiteValue / steppingDelta;
				whiteValue = whiteValue * steppingDelta;
				Trace.WriteLine($"SetWhiteBalance {whiteValue} manual");
				m_AMVideoProcAmp.Set(VideoProcAmpProperty.WhiteBalance, whiteValue, VideoProcAmpFlags.Manual);
			}
			Marshal.ReleaseComObject(m_AMVideoProcAmp);
			Marshal.ReleaseComObject(source);
			Marshal.ReleaseComObject(s);
		}

		/// <summary>
		/// copy the attribute from a source attribute to target one, and can be custom.
		/// </summary>
		/// <param name="pSrc"></param>
		/// <param name="pDest"></param>
		/// <param name="key"></param>
		/// <returns></returns>
		private HResult CopyAttribute(IMFAttributes pSrc, IMFAttributes pDest, Guid key)
		{
			// Copies one attribute as a PropVariant. If the key is absent from pSrc, the GetItem
			// error is returned and pDest is left unchanged.
			PropVariant var = new PropVariant();

			HResult hr = pSrc.GetItem(key, var);

			if (Succeeded(hr))
			{
				hr = pDest.SetItem(key, var);
			}
			return hr;
		}



		public HResult UpdateVideo()
		{
			return HResult.S_OK;
		}

		/// <summary>
		/// Set only after the engine accepts StartPreview; DestroyCaptureEngine clears it.
		/// </summary>
		public bool IsPreviewing { get; protected set; }

		public bool IsRecording { get; protected set; }
		public bool IsPhotoPending { get; protected set; }
		/// <summary>
		/// Guid.Empty until OnEvent records an ERROR event; InitializeCaptureManager clears it
		/// again.
		/// </summary>
		public Guid m_Error_Guid = Guid.Empty;
		public int ErrorID { get; protected set; }

		/// <summary>
		/// One device media type as listed by GetMediaType. index is the enumeration position to
		/// pass back to GetAvailableDeviceMediaType.
		/// </summary>
		private class mediatypedata
        {
			public int width;
			public int height;
			public double fps;
			public Guid subtype;
			public int index;
		}
	}
}

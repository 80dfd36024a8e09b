using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using MediaFoundation;
using static MediaFoundation.Misc.COMBase;
using Device = SharpDX.Direct3D11.Device;

namespace MeldeRel.MediaFoundation_
{
	public partial class CWebCam_MF
	{
		/// <summary>
		/// Creates the Direct3D 11 device with video support and the DXGI device manager that the
		/// capture engine gets through MF_CAPTURE_ENGINE_D3D_MANAGER, and hands the device to the
		/// manager with the token from its creation. DestroyCaptureEngine undoes all of it.
		/// </summary>
		HResult CreateD3DManager()
		{
			try
			{
				g_pDX11Device = new Device(DriverType.Hardware, DeviceCreationFlags.VideoSupport | DeviceCreationFlags.BgraSupport);
			}
			catch (SharpDXException ex)
			{
				return (HResult)ex.HResult;
			}

			// The capture engine uses the device from its own threads.
			using (var multithread = g_pDX11Device.QueryInterface<DeviceMultithread>())
			{
				multithread.SetMultithreadProtected(true);
			}

			HResult hr = CMFExt.MFCreateDXGIDeviceManager(out g_ResetToken, out g_pDXGIMan);
			if (Succeeded(hr))
			{
				hr = g_pDXGIMan.ResetDevice(g_pDX11Device.NativePointer, g_ResetToken);
			}
			return hr;
		}
	}
}

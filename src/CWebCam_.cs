/*
 * Fronts two camera back ends, one built on Media Foundation and one on DirectShow, and routes
 * each request to one of them. Switch stores the SwitchData and closes both back ends. It then
 * opens DirectShow for photo mode with barcode reading and Media Foundation otherwise. TakePhoto
 * and SetWhiteBalance follow the same rule, so Switch must have run before them, while recording
 * always goes to Media Foundation. Each Async wrapper runs its call on the thread pool while
 * holding a one-slot semaphore, so the wrappers run one at a time.
 */
using MeldeRel.Define;
using DirectShowLib;
using MediaFoundation;
using MediaFoundation.Misc;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;

namespace MeldeRel
{
    using MeldeRel.DShow_;
    using MeldeRel.MediaFoundation_;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;

    public class CWebCam_
    {
        /// <summary>
        /// Has a count of one, so the Async wrappers run one at a time. The synchronous methods do
        /// not take it, so calling them directly does not wait for an operation in progress.
        /// </summary>
        private SemaphoreSlim m_Lock = new SemaphoreSlim(1, 1);

        CWebCam_MF m_WebCam_MF = new CWebCam_MF();
        CWebCam_DShow m_WebCam_DShow = new CWebCam_DShow();
        public delegate void ErrorInfoDelegate(string err);
        public event ErrorInfoDelegate OnErrorInfo;
        public CWebCam_()
        {
            // Only errors from the Media Foundation back end are forwarded to OnErrorInfo.
            m_WebCam_MF.OnErrorInfo += M_WebCam_MF_OnErrorInfo;
        }

        private void M_WebCam_MF_OnErrorInfo(string err)
        {
            Trace.WriteLine("M_WebCam_MF_OnErrorInfo 1");
            if (OnErrorInfo != null)
            {
                Trace.WriteLine("M_WebCam_MF_OnErrorInfo 2");
                OnErrorInfo.Invoke(err);
                Trace.WriteLine("M_WebCam_MF_OnErrorInfo 3");
            }
        }
        /// <summary>
        /// Settings from the last Switch call, null until then; it is set even if opening the
        /// chosen back end fails.
        /// </summary>
        public SwitchData SwitchData
        {
            get;
            protected set;
        }

        public Task<bool> SwitchAsync(SwitchData data, TimeSpan delay)
        {
            bool ret = false;
            return Task.Run(async () =>
            {
                await m_Lock.WaitAsync();
                try
                {
                    ret = Switch(data, delay);
                }
                finally
                {
                    m_Lock.Release();
                }
                return ret;

            });
        }
        /// <summary>
        /// Both back ends are closed before one is opened, so a switch opens at most one of them.
        /// Null data returns false and changes nothing.
        /// </summary>
        public bool Switch(SwitchData data, TimeSpan delay)
        {
            if (data == null)
                return false;

            var ret = true;
            SwitchData = data;

            m_WebCam_MF.DestroyCaptureEngine();
            m_WebCam_DShow.Close();

            switch (SwitchData.SwitchMode)
            {
                case SwitchModes.Photo:
                    if (SwitchData.IsEnableBarcode)
                    {
                        ret = m_WebCam_DShow.Switch(SwitchData);
                    }
                    else
                    {
                        ret = m_WebCam_MF.Switch(SwitchData);

                    }
                    break;
                case SwitchModes.Record:
                    {
                        ret = m_WebCam_MF.Switch(SwitchData);
                    }
                    break;
            }
            return ret;
        }


        /// <summary>
        /// Lists cameras from the Media Foundation back end only.
        /// </summary>
        public List<string> GetAllCamera()
        {
            List<string> devices = new List<string>();
            devices.AddRange(m_WebCam_MF.GetAllCamera());
            return devices;
        }

        /// <summary>
        /// The delay is awaited while the semaphore is still held, so any queued operation starts
        /// only after it ends; a zero or negative delay is skipped.
        /// </summary>
        public Task<bool> TakePhotoAsync(string filename, TimeSpan delay)
        {

            return Task.Run(async () =>
           {
               bool ret = false;
               await m_Lock.WaitAsync();
               try
               {
                   ret = TakePhoto(filename);
                   if (delay.Ticks > 0)
                   {
                       await Task.Delay(delay);
                   }
               }
               finally
               {
                   m_Lock.Release();
               }
               return ret;
           });
        }
        /// <summary>
        /// Throws if Switch has not yet set SwitchData. The result is true whatever the back end
        /// does.
        /// </summary>
        public bool TakePhoto(string filename)
        {
            var ret = true;

            if (SwitchData.SwitchMode == SwitchModes.Photo && SwitchData.IsEnableBarcode)
            {
                m_WebCam_DShow.Snapshot(filename);
            }
            else
            {
                m_WebCam_MF.TakePhoto(filename);
            }
            return ret;
        }
        public Task<bool> CloseAsync()
        {
            return Task.Run(async () =>
            {
                var ret = true;
                await m_Lock.WaitAsync();
                try
                {
                    Close();
                }
                finally
                {
                    m_Lock.Release();
                }
                return ret;
            });
        }

        public bool Close()
        {
            var ret = true;
            m_WebCam_DShow.Close();
            m_WebCam_MF.DestroyCaptureEngine();

            return ret;
        }
        /// <summary>
        /// Recording state comes from Media Foundation and photo state from DirectShow, in line
        /// with the routing in Switch.
        /// </summary>
        public bool IsRecording
        {
            get
            {
                return m_WebCam_MF.IsRecording;
            }
        }
        public bool IsPhotoing
        {
            get
            {
                return m_WebCam_DShow.IsPhotoing;
            }
        }

        /// <summary>
        /// The return inside try still runs the finally, which releases the semaphore before the
        /// task completes.
        /// </summary>
        public Task<bool> StartRecordAsync(string filename)
        {
            return Task.Run(async () =>
            {

                await m_Lock.WaitAsync();
                try
                {
                    return StartRecord(filename);
                }
                finally
                {
                    m_Lock.Release();
                }
            });
        }

        public bool StartRecord(string filename)
        {
            var ret = true;

            m_WebCam_MF.StartRecord(filename);
            return ret;
        }

        public Task<bool> StopRecordAsync()
        {
            return Task.Run(async () =>
            {
                bool ret = false;

                await m_Lock.WaitAsync();
                try
                {
                    ret = StopRecord();
                }
                finally
                {
                    m_Lock.Release();
                }
                return ret;
            });
        }
        public bool StopRecord()
        {
            var ret = true;

            m_WebCam_MF.StopRecord();
            return ret;
        }

        /// <summary>
        /// Not serialized by the semaphore, and always goes to Media Foundation.
        /// </summary>
        public void UpdateVideo()
        {
            m_WebCam_MF.UpdateVideo();
        }

        public Task<bool> SetWhiteBalanceAsync(WhiteBalances data)
        {

            return Task.Run(async () =>
            {
                await m_Lock.WaitAsync();
                try
                {
                    return SetWhiteBalance(data);
                }
                finally
                {
                    m_Lock.Release();
                }
            });
        }
        /// <summary>
        /// Uses the same routing test as TakePhoto, so it reaches whichever back end Switch opened.
        /// </summary>
        public bool SetWhiteBalance(WhiteBalances data)
        {
            if (SwitchData.SwitchMode == SwitchModes.Photo && SwitchData.IsEnableBarcode)
            {
                m_WebCam_DShow.SetWhiteBalance(data);
            }
            else
            {
                m_WebCam_MF.SetWhiteBalance(data);
            }

            return true;
        }
    }
}

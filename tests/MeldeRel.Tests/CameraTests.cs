using System;
using DirectShowLib;
using MeldeRel.Define;
using Xunit;

namespace MeldeRel.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// Takes the place of BarcodePreview, which needs WPF.
        /// </summary>
        private class FrameSink : ISampleGrabberCB
        {
            public int SampleCB(double SampleTime, IMediaSample pSample)
            {
                return 0;
            }

            public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
            {
                return 0;
            }
        }

        [Fact]
        public void ListsTheRearAndFrontCamera()
        {
            var webcam = new CWebCam_();

            var names = webcam.GetAllCamera();

            Assert.Contains(names, x => x.Contains("8M"));
            Assert.Contains(names, x => x.Contains("Front"));
            Assert.Equal(names, webcam.GetAllCamera());
        }

        [Fact]
        public void OpensTheRearCameraForBarcodesThroughDirectShow()
        {
            var webcam = new CWebCam_();
            var rear = webcam.GetAllCamera().Find(x => x.Contains("8M"));
            var data = new SwitchData { CameraName = rear, SwitchMode = SwitchModes.Photo, Width = 3264, Height = 2448, Width_Preview = 640, Height_Preview = 480, IsEnableBarcode = true, PreviewGrabberCB = new FrameSink() };

            Assert.False(webcam.Switch(null, TimeSpan.Zero));
            Assert.True(webcam.Switch(data, TimeSpan.Zero));
            Assert.Same(data, webcam.SwitchData);
            Assert.True(webcam.TakePhoto(System.IO.Path.GetTempFileName()));
            Assert.True(webcam.SetWhiteBalance(WhiteBalances.DayLight));
            Assert.True(webcam.Close());
        }
    }
}

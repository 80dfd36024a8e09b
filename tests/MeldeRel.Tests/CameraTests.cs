using System;
using System.IO;
using System.Threading.Tasks;
using DirectShowLib;
using MeldeRel.Define;
using MeldeRel.DShow_;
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

        /// <summary>
        /// The rear camera in photo mode, as OpenCamera and the photo and white-balance buttons
        /// drive it.
        /// </summary>
        [Fact]
        public async Task OpensTheRearCameraForBarcodesThroughDirectShow()
        {
            var webcam = new CWebCam_();
            var rear = webcam.GetAllCamera().Find(x => x.Contains("8M"));
            var data = new SwitchData { CameraName = rear, SwitchMode = SwitchModes.Photo, Width = 3264, Height = 2448, Width_Preview = 640, Height_Preview = 480, IsEnableBarcode = true, PreviewGrabberCB = new FrameSink() };

            Assert.False(webcam.Switch(null, TimeSpan.Zero));
            Assert.True(await webcam.SwitchAsync(data, TimeSpan.FromMilliseconds(33)));
            Assert.Same(data, webcam.SwitchData);
            Assert.True(await webcam.TakePhotoAsync(Path.Combine(Path.GetTempPath(), "photo.jpg"), TimeSpan.Zero));
            Assert.False(webcam.IsPhotoing);
            Assert.True(await webcam.SetWhiteBalanceAsync(WhiteBalances.DayLight));
            Assert.True(await webcam.CloseAsync());
        }

        /// <summary>
        /// A call that throws, here a photo before any camera was opened, must not keep the
        /// camera's lock from the calls after it.
        /// </summary>
        [Fact]
        public async Task ACallThatThrowsLeavesTheCameraFreeForTheNext()
        {
            var webcam = new CWebCam_();

            await Assert.ThrowsAsync<NullReferenceException>(() => webcam.TakePhotoAsync(Path.Combine(Path.GetTempPath(), "photo.jpg"), TimeSpan.Zero));
            var close = webcam.CloseAsync();

            Assert.Same(close, await Task.WhenAny(close, Task.Delay(5000)));
        }

        /// <summary>
        /// The graph file is only a record of the graph: a graph that runs counts as started even
        /// where that file cannot be written (here, without Windows' storage API).
        /// </summary>
        [Fact]
        public void TheDirectShowRecordGraphStartsWithoutItsGraphFile()
        {
            var dshow = new CWebCam_DShow();
            var data = new SwitchData { CameraName = dshow.GetAllCamera().Find(x => x.Contains("8M")), SwitchMode = SwitchModes.Record, Width = 1280, Height = 720 };

            Assert.True(dshow.Switch(data));
            dshow.Close();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;
using BeldaRex;
using Xunit;

namespace Tests
{
    // Zu3DProject.theProject and ZuAutoCapture.Instance are static.
    [Collection("Zu3DProject")]
    public class CameraTests
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [Fact]
        public void CaptureWithoutAnImageResumesTheLengthUpdates()
        {
            var project = TestProject.Create();

            Assert.Null(project.UserCaptureNewImage(1, null, null));
            Assert.True(project.UpdateAnimationLength());
        }

        // Compiling CheckForAutoCapture makes mono fail to load ZuImage (a WPF bitmap), and with it
        // every class that holds one: it runs in an application domain of its own.
        [Fact]
        public void AutoCaptureBeforeTheFirstCameraFrameKeepsItsGateOpen()
        {
            AppDomain domain = AppDomain.CreateDomain("AutoCapture", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(CheckForAutoCaptureWithoutALiveImage);
                Assert.True((bool)domain.GetData("gateOpen"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void CheckForAutoCaptureWithoutALiveImage()
        {
            ZuAutoCapture.Instance.CheckForAutoCapture();
            AppDomain.CurrentDomain.SetData("gateOpen", ZuAutoCapture.Instance.autoCaptureReadyForNextImage);
        }

        // The helper's constructor reads the string table from the program's own resources, which
        // the test host lacks: the helper is made without it and given its one duration. Ticks
        // come every half second.
        [Fact]
        public void OneSecondTimelapseCapturesAtTheFirstTickOfSecondOne()
        {
            var project = TestProject.Create();
            int captures = 0;
            project.InvokeOnMainThread = capture => captures++;
            var timelapse = (ZuTimelapseHelper)FormatterServices.GetUninitializedObject(typeof(ZuTimelapseHelper));
            timelapse.TimelapseDurations = new List<TimelapseInfo> { new TimelapseInfo("1", 1) };
            timelapse.HideTimeLeftLabel = hide => { };
            timelapse.UpdateTimeLeftLabelText = text => { };
            MethodInfo tick = typeof(ZuTimelapseHelper).GetMethod("tmTimelapseTimer_Tick", All);
            FieldInfo current = typeof(Zu3DProject).GetField("_theProject", All);
            current.SetValue(null, project);
            try
            {
                tick.Invoke(timelapse, new object[] { null, EventArgs.Empty });
                Assert.Equal(0, captures);
                tick.Invoke(timelapse, new object[] { null, EventArgs.Empty });
                Assert.Equal(1, captures);
            }
            finally
            {
                current.SetValue(null, null);
            }
        }
    }
}

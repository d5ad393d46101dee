/*
 * Drives a repeating image capture from a fixed list of intervals, ranging from 1 second to 7
 * days, and shows a countdown in between. A half-second timer counts ticks. When the elapsed whole
 * seconds reach the selected interval, it asks the project to capture one image on the main thread
 * and restarts the count. On every other tick it passes the remaining time to two delegates: one
 * sets label visibility and one sets label text. Both delegates are called from the timer's thread
 * and must be assigned before StartTimelapse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Timers;

namespace BeldaRex
 {
    public class ZuTimelapseHelper
    {
        //timelapse
        Timer tmTimelapseTimer = null;
	    /// <summary>
	    /// List order defines the indices used by SelectDuration and selectedDurationIndex, so
	    /// inserting an entry shifts every later index.
	    /// </summary>
	    public List<TimelapseInfo> TimelapseDurations = new List<TimelapseInfo>();	
	    /// <summary>
	    /// Index into TimelapseDurations; the constructor sets it to 3, the 4-second entry.
	    /// </summary>
	    int selectedDurationIndex;
	    /// <summary>
	    /// Counts 500 ms ticks since the last capture; Start and Stop leave it alone, so a restart
	    /// resumes the old count.
	    /// </summary>
	    int nTimelapseCount;
        /// <summary>
        /// Blink state, flipped on every tick once fewer than 10 seconds remain.
        /// </summary>
        bool bTimeLeftLabelVisible = true;

        /// <summary>
        /// Receives true when the countdown label should be hidden; called on every non-capture
        /// tick without a null check.
        /// </summary>
        public Action<bool> HideTimeLeftLabel;
        /// <summary>
        /// Receives the formatted remaining time; like HideTimeLeftLabel it must be set before the
        /// timer runs.
        /// </summary>
        public Action<string> UpdateTimeLeftLabelText;

        public ZuTimelapseHelper()
        {
            TimelapseDurations.Add(new TimelapseInfo("1 " + LocalizeTools.GetString("Seconds"), 1));
            TimelapseDurations.Add(new TimelapseInfo("2 " + LocalizeTools.GetString("Seconds"), 2));
            TimelapseDurations.Add(new TimelapseInfo("3 " + LocalizeTools.GetString("Seconds"), 3));
            TimelapseDurations.Add(new TimelapseInfo("4 " + LocalizeTools.GetString("Seconds"), 4));
            TimelapseDurations.Add(new TimelapseInfo("5 " + LocalizeTools.GetString("Seconds"), 5));
            TimelapseDurations.Add(new TimelapseInfo("10 " + LocalizeTools.GetString("Seconds"), 10));
            TimelapseDurations.Add(new TimelapseInfo("20 " + LocalizeTools.GetString("Seconds"), 20));
            TimelapseDurations.Add(new TimelapseInfo("30 " + LocalizeTools.GetString("Seconds"), 30));
            TimelapseDurations.Add(new TimelapseInfo("45 " + LocalizeTools.GetString("Seconds"), 45));
            TimelapseDurations.Add(new TimelapseInfo("60 " + LocalizeTools.GetString("Seconds"), 60));
            TimelapseDurations.Add(new TimelapseInfo("2 " + LocalizeTools.GetString("Minutes"), 120));
            TimelapseDurations.Add(new TimelapseInfo("3 " + LocalizeTools.GetString("Minutes"), 180));
            TimelapseDurations.Add(new TimelapseInfo("4 " + LocalizeTools.GetString("Minutes"), 240));
            TimelapseDurations.Add(new TimelapseInfo("5 " + LocalizeTools.GetString("Minutes"), 300));
            TimelapseDurations.Add(new TimelapseInfo("10 " + LocalizeTools.GetString("Minutes"), 600));
            TimelapseDurations.Add(new TimelapseInfo("15 " + LocalizeTools.GetString("Minutes"), 900));
            TimelapseDurations.Add(new TimelapseInfo("20 " + LocalizeTools.GetString("Minutes"), 1200));
            TimelapseDurations.Add(new TimelapseInfo("30 " + LocalizeTools.GetString("Minutes"), 1800));
            TimelapseDurations.Add(new TimelapseInfo("45 " + LocalizeTools.GetString("Minutes"), 2700));
            TimelapseDurations.Add(new TimelapseInfo("60 " + LocalizeTools.GetString("Minutes"), 3600));
            TimelapseDurations.Add(new TimelapseInfo("2 " + LocalizeTools.GetString("Hours"), 7200));
            TimelapseDurations.Add(new TimelapseInfo("3 " + LocalizeTools.GetString("Hours"), 10800));
            TimelapseDurations.Add(new TimelapseInfo("4 " + LocalizeTools.GetString("Hours"), 14400));
            TimelapseDurations.Add(new TimelapseInfo("5 " + LocalizeTools.GetString("Hours"), 18000));
            TimelapseDurations.Add(new TimelapseInfo("6 " + LocalizeTools.GetString("Hours"), 21600));
            TimelapseDurations.Add(new TimelapseInfo("12 " + LocalizeTools.GetString("Hours"), 43200));
            TimelapseDurations.Add(new TimelapseInfo("18 " + LocalizeTools.GetString("Hours"), 64800));
            TimelapseDurations.Add(new TimelapseInfo("24 " + LocalizeTools.GetString("Hours"), 86400));
            TimelapseDurations.Add(new TimelapseInfo("2 " + LocalizeTools.GetString("Days"), 172800));
            TimelapseDurations.Add(new TimelapseInfo("3 " + LocalizeTools.GetString("Days"), 259200));
            TimelapseDurations.Add(new TimelapseInfo("4 " + LocalizeTools.GetString("Days"), 345600));
            TimelapseDurations.Add(new TimelapseInfo("5 " + LocalizeTools.GetString("Days"), 432000));
            TimelapseDurations.Add(new TimelapseInfo("6 " + LocalizeTools.GetString("Days"), 518400));
            TimelapseDurations.Add(new TimelapseInfo("7 " + LocalizeTools.GetString("Days"), 604800));

            // Default interval is the entry at index 3, which is 4 seconds.
            selectedDurationIndex = 3;

            //initialize timelapse timer
	        tmTimelapseTimer = new Timer(500);
	        // With a 500 ms interval, each second produces two Elapsed events, which the tick
	        // halves back into seconds.
	        tmTimelapseTimer.Elapsed += tmTimelapseTimer_Tick;
        }

        
        public void StartTimelapse()
        {
            // Resumes counting from the current nTimelapseCount rather than from zero.
            tmTimelapseTimer.Start();
        }

        public void StopTimelapse()
        {
            tmTimelapseTimer.Stop();
        }

        public string SelectDuration(int indx)
        {
            // The tick count is not reset, so the new interval is measured against time already
            // elapsed: after 10 s, picking 5 s captures on the next tick.
            selectedDurationIndex = indx;
	        return TimelapseDurations[indx].Description;	
        }

        public string CurrentDurationDescription
        {
            get
            {
                return TimelapseDurations[selectedDurationIndex].Description;
            }
        }

        public int SelectedDurationIndex
        {
            get
            {
                return this.selectedDurationIndex;
            }
        }
        
        /// <summary>
        /// Capture happens once numSeconds reaches the interval. With 4 seconds this is tick 8 (4
        /// s after start), the first tick whose integer division gives 4.
        /// </summary>
        void tmTimelapseTimer_Tick(object sender, EventArgs e)
        {
	        nTimelapseCount ++;
	        // Integer division turns ticks into whole seconds: ticks 1 to 7 give 0, 0, 1, 1, 2, 2,
	        // 3.
	        int numSeconds = nTimelapseCount/2;
	        if (numSeconds >= TimelapseDurations[selectedDurationIndex].NumberOfSeconds)
	        {
                
                //take next image
                Zu3DProject.theProject.InvokeOnMainThread(new Action(() =>
                {
                    // Capture is marshalled to the main thread, while the counting stays on the
                    // timer thread.
                    Zu3DProject.theProject.UserCaptureNewImage(1);
                }));

                
		        // Resetting here starts the next interval from zero; the return leaves the label
		        // showing its last text.
		        nTimelapseCount = 0;
		        return;
	        }

	        // Seconds left, down to 1: the capture comes on the tick it would reach 0.
	        int nSecDisp = TimelapseDurations[selectedDurationIndex].NumberOfSeconds - numSeconds;
	

            // Two ticks per second means the label toggles every half second during the final nine
            // seconds.
            if (nSecDisp < 10)
            {
                //blink
                this.bTimeLeftLabelVisible = !this.bTimeLeftLabelVisible;
                this.HideTimeLeftLabel(!this.bTimeLeftLabelVisible);
            }
            else
            {
                // Keeps the label shown when 10 or more seconds remain, even if the blink left it
                // hidden.
                this.HideTimeLeftLabel(false);
            }

	        // days
	        int nDays = nSecDisp/86400;
	        // Splits the seconds into days, hours, minutes and seconds: 3725 gives 0, 1, 2, 5, and
	        // 90061 gives 1, 1, 1, 1.
	        nSecDisp %= 86400;
	        int nHours = nSecDisp/3600;
	        nSecDisp %= 3600;
	        int nMinutes = nSecDisp/60;
	        nSecDisp %= 60;

	        string msg = "";
            // The label is cleared first and receives the composed text at the end of the tick.
            this.UpdateTimeLeftLabelText("");

            // Days are unpadded, while lower units are zero-padded to two digits, so 90061 becomes
            // "1:01:01:01".
            if (nDays != 0)
            {
                msg = nDays.ToString("0") + ":";
            }

            if (nHours != 0 || nDays != 0)
            {
                msg = msg + nHours.ToString("00") + ":";
            }

            // Leading zero units are dropped: 45 s shows "45", and 3725 s shows "01:02:05".
            if (nMinutes != 0 || nHours != 0 || nDays != 0)
            {
                msg = msg + nMinutes.ToString("00") + ":";
            }

            msg += nSecDisp.ToString("00");

            if (msg == "00")
                msg = "NOW";

            this.UpdateTimeLeftLabelText(msg);
        }
    }
}

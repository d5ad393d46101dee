/*
 * Exports a copy of the current project as a video. The project's sounds are first mixed into a
 * temporary WAV by the sox wrapper, and when that mix completes a background task draws each
 * frame, encodes it as PNG and writes the bytes into the stream the video wrapper opens. A
 * progress entry in the background task reporter tracks the work, and its cancellation is
 * forwarded to the video wrapper. The wrapper's completed and cancelled handlers delete the
 * temporary WAV, close the progress entry and raise ExportComplete or ExportCancelled, so results
 * reach callers only through these events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Resources;

using BrataTia;

namespace BeldaRex
{
    /// <summary>
    /// Read-only payload for ExportComplete: the output path with its extension and the project
    /// copy that was rendered.
    /// </summary>
    public class ExportEventArgs : EventArgs
    {
        string exportFileName;
        public string ExportFileName { get { return exportFileName; } }

        Zu3DProject exportProject;

        public Zu3DProject ExportProject { get { return exportProject; } }
        public ExportEventArgs(string exFileName, Zu3DProject exProject)
        {
            exportFileName = exFileName;
            exportProject = exProject;
        }
    }

    public class ZuWinProjectExporter
    {

        public event EventHandler<ExportEventArgs> ExportComplete;
        public event EventHandler ExportCancelled;

        public void DoExport(string savePathWithoutExtension, BrataTia.Size exportSize, ZuVCWrapper.FileExportFormats format)
        {
  

            var vc = new ZuVCWrapper.ZuVCWrapper(null);
            var exportProj = Zu3DProject.theProject.CreateCopy(true);
            // The frames written, the film's last frame (LastAnimationFrameIndx) included; the
            // sound mixed for the film is as long as they are.
            long frameCount = exportProj.LastAnimationFrameIndx + 1;


            var ext = vc.ExtensionFromFormat(format);

            // ChangeExtension swaps whatever follows the last dot, so with an extension of mp4 a
            // path ending "My Film.v2" becomes "My Film.mp4", not "My Film.v2.mp4"; a missing
            // output folder is then created.
            string outputFullFilename = Path.ChangeExtension(savePathWithoutExtension, ext);
            var dir = Path.GetDirectoryName(outputFullFilename);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);



            
           
            string finalFileName = "";
            var fileNameWithoutExti = Path.GetFileNameWithoutExtension(outputFullFilename);
            // Builds the temporary audio name from ASCII letters, digits, '_' and '-', turning
            // spaces into '_' and dropping every other character, so "My Film (v2)" gives
            // "My_Film_v2".
            for (int ai = 0; ai < fileNameWithoutExti.Length; ai++)
            {
                if ((fileNameWithoutExti[ai] >= 'a' && fileNameWithoutExti[ai] <= 'z') ||
                    (fileNameWithoutExti[ai] >= 'A' && fileNameWithoutExti[ai] <= 'Z') ||
                    fileNameWithoutExti[ai] == '_' ||
                    (fileNameWithoutExti[ai] >= '0' && fileNameWithoutExti[ai] <= '9') ||
                    fileNameWithoutExti[ai] == '-')
                    finalFileName += fileNameWithoutExti[ai];


                if (fileNameWithoutExti[ai] == ' ')
                    finalFileName += "_";
            }

            string tmpAudioFullFilename = Path.Combine(Utilities.GetLocalTempPath(), Path.ChangeExtension(finalFileName,".wav"));


        // The reporting task is registered and started before the sound mix, so the user can
        // cancel from the first step; cancelling forwards to vc.Cancel.
        ZuBackgroundTaskReporter.ReportingTask thisTask = ZuBackgroundTaskReporter.TheTaskReporter.AddNewTask(LocalizeTools.GetString("_Exporting_Video"),
            string.Format(LocalizeTools.GetString("_Your_film_is_being_exported_to_{0}"), outputFullFilename));
        thisTask.TaskStarted.Invoke();
            thisTask.OnTaskCancelled += (sc, ec) =>
            {
                vc.Cancel();
            };

            // On cancellation the temporary WAV is deleted with delete failures ignored, the task
            // is closed and ExportCancelled is raised with null event data.
            vc.OnCancelled += (scc, ecc) =>
            {
                try
                {
                    if (File.Exists(tmpAudioFullFilename))
                        File.Delete(tmpAudioFullFilename);
                }
                catch 
                {
                    
                }
                thisTask.TaskComplete.Invoke();
                if (ExportCancelled != null)
                    ExportCancelled(this, null);
            };
            // If the user cancelled, the temporary WAV is left in place and ExportComplete is not
            // raised; the task is closed either way.
            vc.OnCompleted += (s1, e1) =>
            {
                if (!thisTask.IsCancelled)
                {
                    try
                    {
                        if (File.Exists(tmpAudioFullFilename))
                            File.Delete(tmpAudioFullFilename);
                    }
                    catch
                    {

                    }
                    if (ExportComplete != null)
                        ExportComplete(this, new ExportEventArgs(outputFullFilename,exportProj));
                }
                thisTask.TaskComplete.Invoke();
            };




            var sox = new ZuVCWrapper.ZuSoxWrapper();
            List<ZuVCWrapper.ZuSoxWrapper.ZuSOXMerge> soundsToMerge = exportProj.GetSoundTrackInfoForSOX();
            sox.OnErrorOccured += (sender, e) =>
            {
                ErrorLog.LogError(e.GetException(), " sox.OnErrorOccured");
            };


            // Frame rendering begins only here, after the mix has finished, because the video
            // writer below is handed tmpAudioFullFilename.
            sox.OnCompleted += (ss, ee) =>
            {



        InterfaceSettings.GridSetup origGrid = exportProj.TheInterfaceSettings.GridSettings;

        {
            exportProj.UpdateDerivedVideoClipSizes(exportSize);

        }


   




				Task.Factory.StartNew(() =>
				{

                    // Disposing the BinaryWriter at the end of the using block also closes the
                    // stream vc.WriteImageStream returned, whether the loop finished or broke out.
                    using (var bwriter = new BinaryWriter(vc.WriteImageStream(outputFullFilename, exportProj.FrameRate, new System.Windows.Size(exportSize.Width, exportSize.Height), tmpAudioFullFilename, format).BaseStream))
                    {


						// Progress per frame, for example 100 / 250 frames = 0.4%.
						double currentPercentageIncrement = 100.00 / frameCount;


                        // Frames 0 to LastAnimationFrameIndx are written, the last one included.
                        for (int i = 0; i < frameCount; i++)
                        {
                            // draw frame to an image here
                            try
                            {
                                var frameContext = BrataTiaContext.ForImage(exportSize.Width, exportSize.Height);




                                // The last argument is true for every format except FCPXML.
                                exportProj.DrawCompositeFrame(frameContext, new SizeF(exportSize.Width, exportSize.Height),
                                    i, origGrid, null, format != ZuVCWrapper.FileExportFormats.FCPXML);


                                ZuImage img =null;
                                try
                                {
                                           // If the image can't be read, this frame is skipped
                                           // with no bytes written and no progress reported.
                                           img = frameContext.UnderLyingImage;
                                }
                                catch (System.Exception exc)
                                {
                                    string msg = exc.Message;
                                    continue;
                                }



                                

                                // An invalid image is skipped the same way, without the
                                // cancellation check below.
                                if (img.isValid)
                                {
                                    using (var ms = new MemoryStream())
                                    {
                                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                                        encoder.Frames.Add(BitmapFrame.Create(img.Img));

                                        encoder.Save(ms);
                                        // BinaryWriter.Write(byte[]) writes the PNG bytes alone,
                                        // with no length prefix between frames.
                                        bwriter.Write(ms.ToArray());


                                    }




                                    exportProj.ShutDownUsedDerviedVideoClips(i);
                             




                                    // The context and image are disposed and a generation-1
                                    // collection is requested for every frame, so each frame's
                                    // drawing resources are let go before the next frame is drawn.
                                    frameContext.Dispose();
                                    img.Dispose();
                                    GC.Collect(1, GCCollectionMode.Optimized);

                                    // Progress uses i, not i + 1: with 250 frames the last frame
                                    // gives (int)(249 * 0.4) = 99, so 100 is never reported from
                                    // this loop.
                                    var perdone = (int)((i) * currentPercentageIncrement);

									thisTask.TaskProgressChanged.Invoke(perdone);
									// Cancellation is checked after each written frame, and
									// breaking ends the using block and closes the stream.
									if (thisTask.IsCancelled)
										break;

								}
                            }
                            catch (System.Exception exc)
                            {

                                // Any other failure while drawing or writing a frame is logged and
                                // ends the loop, leaving the stream with the frames written so
                                // far.
                                ErrorLog.LogError(exc, " export film error");
                                        // we died  (Memory?)
                                        break;
                            }
                        }

                    }



                });
};

            thisTask.TaskProgressChangedWithMessage.Invoke(0,LocalizeTools.GetString("_Creating_soundtrack"), LocalizeTools.GetString("_Creating_composite_soundtrack_for_your_film"));
            // The mix length in seconds is the frame count divided by the frame rate, so 250
            // frames at 25 fps gives 10.
            sox.CreateMergedSoundTrack(soundsToMerge, frameCount / exportProj.FrameRate, tmpAudioFullFilename);


        }
    }
}

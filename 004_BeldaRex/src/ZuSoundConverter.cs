/*
 * Converts one source sound into 16-bit, 44.1 kHz stereo WAV sub-files of at most SUB_LENGTH_BYTES
 * each, on demand, and builds a min/max waveform for each sub-file. StartAsyncConversion raises
 * the target length, and SetupToConvertSound, ConvertSound and FinishConvertingSound then loop,
 * each pass converting the first sub-file not yet created, until the converted bytes reach the
 * target. Every finished sub-file is passed to CreateWaveFormAsync, whose task reduces the samples
 * and hands the section to AddWaveFormSection, which appends sections strictly in sub-file order.
 * Progress events use 0–70 for conversion and from 70 upward for the waveform. Only [JsonProperty]
 * members are saved, so after loading, RecreateWaveFormsForExistingSubFiles must restore folder
 * paths and waveforms.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.FileFormats;
using NAudio.FileFormats.Wav;
using System.Timers;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace BeldaRex
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ZuSoundConverter
    {

        #region Folder for source and converted files

        public const string UNCONVERTED_FOLDER_NAME = "Sources";
        public const string CONVERTED_FOLDER_NAME = "Converted";

        #endregion

        #region Event Handlers

        public event ConvertSoundProgressChangedEventHandler ConvertSoundProgressChanged;
        public delegate void ConvertSoundProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);


        public event ConvertSoundCompleteChangedEventHandler ConvertSoundCompleted;
        public delegate void ConvertSoundCompleteChangedEventHandler(object sender, AsyncCompletedEventArgs e);

        public event CreateWaveformProgressChangedEventHandler CreateWaveFormProgressChnaged;
        public delegate void CreateWaveformProgressChangedEventHandler(object sender, ProgressChangedEventArgs e);

        public event CreateWaveformCompleteEventHandler CreateWaveFormComplete;
        public delegate void CreateWaveformCompleteEventHandler(object sender, AsyncCompletedEventArgs e);


        #endregion

        #region Private Variables

        /// <summary>
        /// Path the conversion reads from, exposed to JSON through urlPath; after the background
        /// copy succeeds it points at the project copy instead of the original source.
        /// </summary>
        private string _WindowsSourceFilePath;               // ie C:\Users\nnn\Desktop\fred.mp3

        /// <summary>
        /// Folder that receives the converted WAV sub-files; it is the only folder path that is
        /// saved, while the Sources folder is rebuilt by UpdateProjectSoundFolderPath.
        /// </summary>
        [JsonProperty]
        private string convertedFile_destinationDir;        // ie C:\ProgramData\ZuInc\ZuForgeProTestProject\V2.2\Sound\converted.dat
        private string unConvertedFile_destinationDir;      // ie C:\ProgramData\ZuInc\ZuForgeProTestProject\V2.2\Sound\Sources\Movie1.mp3
        [JsonProperty]
        private string unConvertedFilename;
        /// <summary>
        /// Output format for the resampler, built by SetupOutputSettings; it is not serialized, so
        /// every constructor must call that method.
        /// </summary>
        private WaveFormat waveFormat;
        /// <summary>
        /// Target converted length in seconds, read and written only through DesiredConvertedLength
        /// so the converting thread sees raises made by StartAsyncConversion.
        /// </summary>
        [JsonProperty]
        private double _desiredConvertedLength = 0;
        /// <summary>
        /// Target length converted to bytes, recomputed at each pass so it can be compared with
        /// CurrentlyConvertedUpToBytes.
        /// </summary>
        private long tmpDesiredConvertedBytes = 0;

        private bool _currentlyConvertingFile = false;
        private bool _hasConvertedFile = false;
        [JsonProperty]
        private string _correctFormatFilename = "";

        /// <summary>
        /// Smoothed per-bucket peaks for all sections appended so far, in sub-file order; positive
        /// values in posWaveForm and their negative partners at the same index in negWaveForm. They
        /// are not serialized and are rebuilt after loading.
        /// </summary>
        int[] posWaveForm = null;
        int[] negWaveForm = null;
        long maxAmp = 0;

        /// <summary>
        /// Index of the sub-file whose waveform section must be appended next; sections with a
        /// higher index wait in pendingWaveFormSections.
        /// </summary>
        int nextRequiredWaveFormSection = 0;

        #endregion


        #region sound file lengths

        /// <summary>
        /// Size of one converted sub-file in bytes. At 176,400 bytes per second it gives
        /// SubLengthSeconds of about 2043.36 seconds.
        /// </summary>
        private const int SUB_LENGTH_BYTES = 360448000;

        #endregion



        private string tmpUrlPath = "";
        /// <summary>
        /// Lets JSON save and restore the source path under this name while the rest of the class
        /// uses _WindowsSourceFilePath.
        /// </summary>
        [JsonProperty]
        private string urlPath { get { return _WindowsSourceFilePath; } set { _WindowsSourceFilePath = value; } }       // ie C:\Users\nnn\Desktop\fred.mp3


        /// <summary>
        /// One entry per sub-file in playback order, with its byte range and whether its WAV
        /// exists; every read or replace of this array goes through subFilesInformationLocker.
        /// </summary>
        [JsonProperty]
        private SubFileInformation[] subFilesInformation;

        [JsonProperty]
        private Double estimateDuration;

        [JsonProperty]
        private string soundName;

        /// <summary>
        /// Identity used by Equals and GetHashCode; it is saved with the sound, so a loaded
        /// instance compares equal to the one it was saved from.
        /// </summary>
        [JsonProperty]
        private Guid id = Guid.NewGuid();

        [JsonProperty]
        private long fullLengthBytes;

        #region thread locks

        /// <summary>
        /// Each shared value has its own lock so conversion, waveform and caller threads can read
        /// flags without blocking each other.
        /// </summary>
        private readonly object desiredConvertedLengthLocker = new object();
        private object convertingLocker = new object();
        private object hasConvertedLocker = new object();
        private object convertedFilenameLocker = new object();
        private readonly object subFilesInformationLocker = new object();

        private readonly object waveFormDataLocker = new object();
        private readonly object waveFormMaxAmpLocker = new object();

        #endregion




        #region streaming sound download progress

        /// <summary>
        /// Output format constants: one stereo frame is CHANNELS × BYTES_PER_SAMPLE = 4 bytes, so
        /// one second is 176,400 bytes.
        /// </summary>
        public const int CHANNELS = 2;
        public const int BYTES_PER_SAMPLE = 2;
        public const int SAMPLES_PER_SECOND = 44100;

        /// <summary>
        /// Number of output bytes reduced to one waveform entry; 600 bytes is 150 stereo frames, so
        /// one second gives 294 entries.
        /// </summary>
        public const int WAVEFORM_SUB_SAMPLERATE = 600;

        public Guid ID { get { return id; } }

        /// <summary>
        /// Two converters are equal when they share the same id, whatever their paths or progress.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is ZuSoundConverter))
                return false;

            return ((ZuSoundConverter)obj).ID == ID;
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        internal string SourceFilePath
        {
            get { return _WindowsSourceFilePath; }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Uses the source file name without extension as the sound name, then Setup copies the
        /// source into the project and reads its duration.
        /// </summary>
        public ZuSoundConverter(string sourceFilename, string fullPathToProjectSoundFolder)
        {
            this.soundName = Path.GetFileNameWithoutExtension(sourceFilename);
            this.urlPath = sourceFilename;

            Setup(fullPathToProjectSoundFolder, null);
        }

        /// <summary>
        /// A blank or whitespace user name falls back to the source file name without extension.
        /// </summary>
        public ZuSoundConverter(string sourceFilename, string fullPathToProjectSoundFolder, string userSpecifiedSoundName)
        {
            if (!string.IsNullOrWhiteSpace(userSpecifiedSoundName))
                this.soundName = userSpecifiedSoundName;
            else
                this.soundName = Path.GetFileNameWithoutExtension(sourceFilename);

            this.urlPath = sourceFilename;

            Setup(fullPathToProjectSoundFolder, soundName);
        }

        /// <summary>
        /// Deep copy: waveform arrays and sub-file entries are duplicated so the two instances
        /// never share mutable state. The source's posWaveForm and negWaveForm must not be null,
        /// since their Length is read directly.
        /// </summary>
        private ZuSoundConverter(ZuSoundConverter sndConvertorToCopy)
        {
            this.id = sndConvertorToCopy.id;
            this.urlPath = sndConvertorToCopy.urlPath;
            this.convertedFile_destinationDir = sndConvertorToCopy.convertedFile_destinationDir;
            this.estimateDuration = sndConvertorToCopy.estimateDuration;
            this.soundName = sndConvertorToCopy.soundName;
            DesiredConvertedLength = sndConvertorToCopy.DesiredConvertedLength;

            ConvertedFilename = sndConvertorToCopy.ConvertedFilename;
            posWaveForm = new int[sndConvertorToCopy.posWaveForm.Length];
            Buffer.BlockCopy(sndConvertorToCopy.posWaveForm, 0, posWaveForm, 0, sndConvertorToCopy.posWaveForm.Length*sizeof(int));
            negWaveForm = new int[sndConvertorToCopy.negWaveForm.Length];
            Buffer.BlockCopy(sndConvertorToCopy.negWaveForm, 0, negWaveForm, 0, sndConvertorToCopy.negWaveForm.Length * sizeof(int));
            WaveFormMaxAmp = sndConvertorToCopy.WaveFormMaxAmp;

            var newSubFilesInformation = sndConvertorToCopy.CreateSubFileInformationCopy();
            lock (subFilesInformationLocker)
            {
                subFilesInformation = newSubFilesInformation;
            }
            
            SetupOutputSettings();
        }



        /// <summary>
        /// Restores state after loading: points the folders at the given project folder, and, only
        /// while no waveform exists yet, starts a waveform task for each sub-file already
        /// converted.
        /// </summary>
        public void RecreateWaveFormsForExistingSubFiles(string fullPathToProjectSoundFolder)
        {
            UpdateProjectSoundFolderPath(fullPathToProjectSoundFolder);

            if (WaveFormArrayLength == 0)
            {
                //foreach subfile create wave form if converted
                var waveFormSubFiles = new List<SubFileInformation>();
                // Sub-file folders are not serialized, so each entry gets its folder reset here
                // before FileCreated and its path are used; copies are taken so the tasks run
                // outside the lock.
                lock (subFilesInformationLocker)
                {
                    if (subFilesInformation != null)
                    foreach (var subFile in subFilesInformation)
                    {
                        subFile.UpdateDestinationFolder(this.convertedFile_destinationDir);
                        if (subFile.FileCreated)
                            waveFormSubFiles.Add(subFile.Copy());
                    }
                }

                foreach (var subFile in waveFormSubFiles)
                {
                    CreateWaveFormAsync(subFile);
                }
            }
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
        }

        /// <summary>
        /// Parameterless constructor for JSON loading; it sets only the unsaved output format, and
        /// the folders are set later by RecreateWaveFormsForExistingSubFiles or
        /// UpdateProjectSoundFolderPath.
        /// </summary>
        [Preserve]
        public ZuSoundConverter()
        {
            SetupOutputSettings();
        }

        /// <summary>
        /// Derives both working folders from the project sound folder, e.g. X\Sound gives
        /// X\Sound\Converted and X\Sound\Sources.
        /// </summary>
        public void UpdateProjectSoundFolderPath(string fullPathToProjectSoundFolder)
        {
            convertedFile_destinationDir = Path.Combine(fullPathToProjectSoundFolder, CONVERTED_FOLDER_NAME);
            unConvertedFile_destinationDir = Path.Combine(fullPathToProjectSoundFolder, UNCONVERTED_FOLDER_NAME);
        }

        /// <summary>
        /// The order matters: unConvertedFilename and both folders must be set before the copy task
        /// builds its destination path, and the duration is read from the original source before
        /// urlPath can change.
        /// </summary>
        private void Setup(string fullPathToProjectSoundFolder, string userSpecifiedSoundName)
        {

            unConvertedFilename = Path.GetFileName(this.urlPath);

            UpdateProjectSoundFolderPath(fullPathToProjectSoundFolder);

            LoadUnConvertedDisplayInformation(userSpecifiedSoundName);
            SetupOutputSettings();

            AsyncCopyUnconvertedFileToProjectFolder();

        }

        /// <summary>
        /// 44,100 Hz, 16 bits and 2 channels; the same constants drive every byte and second
        /// conversion in the class.
        /// </summary>
        private void SetupOutputSettings()
        {
            int sampleRate = SAMPLES_PER_SECOND;
            int bitsPerSample = BYTES_PER_SAMPLE * 8;
            int channels = CHANNELS;
            waveFormat = new WaveFormat(sampleRate, bitsPerSample, channels);
        }


        /// <summary>
        /// Copies the source into the Sources folder under a time-stamped name, on a task, and
        /// switches urlPath to the copy only if it exists and is not empty.
        /// </summary>
        private void AsyncCopyUnconvertedFileToProjectFolder()
        {
            var unConvertedSrcFileNameAndPath = urlPath;
            // The tick count is inserted before the source extension, so sound name "Movie1" with
            // source "a.mp3" becomes Movie1.<ticks>.mp3 in the Sources folder.
            var unConvertedDestFilenameAndPath = Path.Combine(unConvertedFile_destinationDir, Path.ChangeExtension(soundName, "." + DateTime.Now.Ticks.ToString() + Path.GetExtension(unConvertedFilename)));

            // Nothing is copied when the source already is that exact destination (compared
            // without regard to case).
            if (string.Compare(unConvertedSrcFileNameAndPath, unConvertedDestFilenameAndPath, true) == 0)
                return;

            // If the name is taken, another tick count is inserted before the extension until a
            // free name is found.
            while (File.Exists(unConvertedDestFilenameAndPath))
            {
                unConvertedDestFilenameAndPath = Path.ChangeExtension(unConvertedDestFilenameAndPath, DateTime.Now.Ticks + Path.GetExtension(unConvertedDestFilenameAndPath));
            }




            string[] paths = new string[] { unConvertedSrcFileNameAndPath, unConvertedDestFilenameAndPath };
            Task task = new Task(CopyFile, paths);
            task.Start();


            // Runs after the copy task; a failed or empty copy leaves urlPath on the original
            // source.
            task.ContinueWith((t) =>
            {
                if (t.Status == TaskStatus.RanToCompletion)
                {
                    var info = new FileInfo(unConvertedDestFilenameAndPath);

                    if (info.Exists && info.Length > 0)
                        urlPath = unConvertedDestFilenameAndPath;      //update local unconvert file name  after copy
                }
            });
        }

        /// <summary>
        /// Task body for the copy; oPaths holds the source path first and the destination second.
        /// It creates the destination folder when missing and overwrites any existing file.
        /// </summary>
        private void CopyFile(object oPaths)
        {
            var paths = (oPaths as object[]).Cast<string>().ToArray();
            var fromPath = paths[0];
            var toPath = paths[1];

            if (File.Exists(toPath))
            {
                File.Delete(toPath);          //delete if it already exists!!!!
            }

            var folder = Path.GetDirectoryName(toPath);
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            File.Copy(fromPath, toPath, true);
        }

        public double DesiredConvertedLength
        {
            get 
            {
                double l = 0;
                lock (desiredConvertedLengthLocker)
                {
                    l = _desiredConvertedLength;
                }
                return l;
            }
            private set
            {
                lock (desiredConvertedLengthLocker)
                {
                    _desiredConvertedLength = value;
                }
            }
        }

        /// <summary>
        /// Starts a sound conversion thread that auto always run until the next specified time if it has not already completed it
        /// i.e. It will convert the current sound untill the specifed time, when it is called again with a new time it will continue
        /// to convert the sound untill the next specified time has been reached.
        /// When the conversion is complete, the corresponding t=event handler will be called
        /// </summary>
        /// <param name="desiredConvertedLength"></param>
        public void StartAsyncConversion(double desiredConvertedLength)
        {
            // A request is never shorter than one sub-file; SetupToConvertSound later caps it at
            // the sound's duration.
            if(desiredConvertedLength < SubLengthSeconds )
                desiredConvertedLength = SubLengthSeconds;

            DesiredConvertedLength = desiredConvertedLength;
            // While a conversion loop is running, only the target is raised; FinishConvertingSound
            // rereads DesiredConvertedLength and continues to the new length.
            if (!IsConverting)
            {
                SetupToConvertSound();
            }
        }

        /// <summary>
        /// Reports true from the moment SetupToConvertSound starts until a pass finds nothing more
        /// to convert, a sub-file fails, or the target is reached.
        /// </summary>
        public bool IsConverting
        {
            get 
            {
                bool b = true;
                lock (convertingLocker)
                {
                    b = _currentlyConvertingFile;
                }
                return b;
            }
            private set
            {
                lock (convertingLocker)
                {
                    _currentlyConvertingFile = value;
                }
            }
        }
        

        public bool HasConvertedFile
        {
            get 
            {
                bool b = false;
                lock (hasConvertedLocker)
                {
                    b = _hasConvertedFile;
                }
                return b;
            }
            private set
            {
                lock (hasConvertedLocker)
                {
                    _hasConvertedFile = value;
                }
            }
        }

        public string ConvertedFilename
        {
            get 
            {
                string s = null;
                lock (convertedFilenameLocker)
                {
                    s = _correctFormatFilename;
                }
                return s;
            }
            private set
            {
                lock (convertedFilenameLocker)
                {
                    _correctFormatFilename = value;
                }
            }
        }

        /// <summary>
        /// Bytes converted without a gap from the start: it walks sub-files in order and stops at
        /// the first one not created. With sub-files 0 and 1 created and 2 pending it gives
        /// sub-file 1's end, 720,896,000. The array must already exist.
        /// </summary>
        private long CurrentlyConvertedUpToBytes
        {
            get 
            {
                long i = 0;
                lock (subFilesInformationLocker)
                {
                    for (int j = 0; j < subFilesInformation.Length; j++)
                    {
                        if (subFilesInformation[j] == null)
                        {
                            i = 0;
                        }
                        if (!subFilesInformation[j].FileCreated)
                            break;
                        else
                            i = subFilesInformation[j].EndByteIndex;
                    }
                }
                return i;
            }
        }

        /// <summary>
        /// Returns the filename and pathname of the file that contains the requested byte
        /// </summary>
        /// <param name="byteIndex"></param>
        /// <returns></returns>
        public string FileNameFromBytes(int byteIndex, out int byteIndexInFile)
        {
            // Finds the sub-file whose range [StartByteIndex, EndByteIndex) holds byteIndex. E.g.
            // 400,000,000 falls in sub-file 1, so the offset inside is 400,000,000 − 360,448,000 =
            // 39,552,000. It returns null if that sub-file is not converted yet or no range
            // matches.
            string fname = null;
            byteIndexInFile = 0;
            lock (subFilesInformationLocker)
            {
                if (subFilesInformation != null)
                for (int i = 0; i < subFilesInformation.Length; i++)
                {
                    if (subFilesInformation[i] != null && (subFilesInformation[i].StartByteIndex <= byteIndex && subFilesInformation[i].EndByteIndex > byteIndex))
                    {
                        if (subFilesInformation[i].FileCreated)
                        {
                            fname = subFilesInformation[i].FullPathAndFilename;
                            byteIndexInFile = (int)(byteIndex - subFilesInformation[i].StartByteIndex);
                            break;
                        }
                        else
                        {
                            fname = null;
                            break;
                        }
                    }
                }
            }
            
            return fname;
        }

        /// <summary>
        /// Copy of the first sub-file not yet created, or null when all are created or a null entry
        /// is reached; callers work on the copy outside the lock.
        /// </summary>
        private SubFileInformation NextFileToCreateInfo
        {
            get
            {
                SubFileInformation info = null;

                lock (subFilesInformationLocker)
                {
                    for (int i = 0; i < subFilesInformation.Length; i++)
                    {
                        if (subFilesInformation[i] == null) // this will only happen if the sound is not loaded from the database.
                            return null;

                        if (!subFilesInformation[i].FileCreated)
                        {
                            info = subFilesInformation[i].Copy();
                            break;
                        }
                    }
                }
                return info;
            }
        }

        /// <summary>
        /// Waveform sections that finished before their predecessors, held until
        /// nextRequiredWaveFormSection reaches their index.
        /// </summary>
        private List<WaveFormData> pendingWaveFormSections = new List<WaveFormData>();
        private object pendingWaveFormsLocker = new object();

        /// <summary>
        /// Appends waveform sections in sub-file order even though waveform tasks finish in any
        /// order. E.g. sections arriving as 2, 0, 1: 2 is parked; 0 is appended and next becomes 1;
        /// 1 is appended, next becomes 2, and the parked 2 is then appended by the recursive call.
        /// </summary>
        private void AddWaveFormSection(WaveFormData wf)
        {
            try
            {
            //check if this a future wave form and save if is

            lock (pendingWaveFormsLocker)
            {
                // A section ahead of the next required index waits; any other index, including one
                // already passed, is appended.
                if (wf.index > nextRequiredWaveFormSection)
                {
                    pendingWaveFormSections.Add(wf);  
                    return;
                }
            }



            var pos = wf.posWaveform;
            var neg = wf.negWaveform;
            var newMax = wf.MaxAmp;
            /////add to current wave form data
            lock (waveFormMaxAmpLocker)
            {
                // The overall peak is the largest peak of any appended section and is used to
                // scale the whole waveform.
                maxAmp = Math.Max(maxAmp, newMax);
            }

            lock (waveFormDataLocker)
            {
                // The arrays are grown by copying into a new array, so readers holding
                // waveFormDataLocker always see pos and neg of equal length.
                if (posWaveForm != null)
                {
                    var tmp = new int[posWaveForm.Length + pos.Length];
                    Array.Copy(posWaveForm, 0, tmp, 0, posWaveForm.Length);
                    Array.Copy(pos, 0, tmp, posWaveForm.Length, pos.Length);
                    posWaveForm = null;
                    posWaveForm = tmp;
                    tmp = null;
                }
                else
                    posWaveForm = pos;

                if (negWaveForm != null)
                {
                    var tmp = new int[negWaveForm.Length + neg.Length];
                    Array.Copy(negWaveForm, 0, tmp, 0, negWaveForm.Length);
                    Array.Copy(neg, 0, tmp, negWaveForm.Length, neg.Length);
                    negWaveForm = null;
                    negWaveForm = tmp;
                    tmp = null;
                }
                else
                    negWaveForm = neg;

            }

            // Advancing the index here is what lets the pending section with this number be picked
            // up below.
            nextRequiredWaveFormSection = wf.index + 1;

            //send event
            if (CreateWaveFormComplete != null)
                CreateWaveFormComplete(this, new AsyncCompletedEventArgs(null, false, null));

            // Looks for the parked section that is now next; List.Remove with null when none
            // matches leaves the list unchanged.
            if (pendingWaveFormSections != null)
            {
                WaveFormData wfNext = null;
                lock (pendingWaveFormsLocker)
                {
                    foreach (var i in pendingWaveFormSections)
                    {
                        if (i.index == nextRequiredWaveFormSection)
                        {
                            wfNext = i;
                            break;
                        }
                    }
                    pendingWaveFormSections.Remove(wfNext);
                }
                if (wfNext != null)
                    AddWaveFormSection(wfNext);
            }

            }
            catch (Exception eek)
            {
                ErrorLog.LogError(eek,"Add waveform section");
            }
        }

        /// <summary>
        /// Number of waveform entries built so far; zero means no section has been appended yet.
        /// </summary>
        public int WaveFormArrayLength
        {
            get
            {
                int c = 0;
                lock (waveFormMaxAmpLocker)
                {
                    if (posWaveForm != null)
                        c = posWaveForm.Length;
                }
                return c;
            }
        }

        /// <summary>
        /// Duration covered by the appended waveform, via WaveFormLengthToSeconds.
        /// </summary>
        public double GetWaveFormLengthinSeconds()
        {
            int waveFormLength = 0;
            lock (waveFormDataLocker)
            {
                if (posWaveForm != null)
                    waveFormLength = posWaveForm.Length;
            }
            return WaveFormLengthToSeconds(waveFormLength);
        }

        /// <summary>
        /// How many bytes to jump between each get
        /// </summary>
        public void GetWaveFormDataAtIndex(int index, int stepSize , out int posVal , out int negVal)
        {
            // Returns the average of stepSize entries starting at index, e.g. index 10 and
            // stepSize 4 average entries 10–13. A stepSize of 0 returns the single entry, and an
            // index at or beyond the end returns 0 and 0.
            posVal = 0;
            negVal = 0;
            lock (waveFormDataLocker)
            {
                if (posWaveForm != null)
                {
                    if (index + stepSize >= posWaveForm.Length)
                    {
                        stepSize = posWaveForm.Length - index;
                        if (stepSize < 0)
                            stepSize = 0;
                    }
                    if(stepSize >= 0 && stepSize + index < posWaveForm.Length)
                    {
                        if(stepSize == 0)
                        {
                            posVal = posWaveForm[index];
                            negVal = negWaveForm[index];
                        }
                        else
                        {
                            int pTotal = 0;
                            int nTotal = 0;
                            for (int j = 0; j < stepSize; j++)
                            {
                                var tmpIndex = index + j;
                                pTotal += posWaveForm[tmpIndex];
                                nTotal += negWaveForm[tmpIndex];
                            }
                            posVal = pTotal / stepSize;
                            negVal = nTotal / stepSize;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saved with the sound, unlike the waveform arrays themselves.
        /// </summary>
        [JsonProperty]
        public long WaveFormMaxAmp
        {
            get 
            {
                long m = 0;
                lock (waveFormMaxAmpLocker)
                {
                    m = maxAmp;
                }
                return m;
            }
            set
            {
                lock (waveFormMaxAmpLocker)
                {
                    maxAmp = value;
                }
            }
        }

        /// <summary>
        /// Marks a sub-file created only if its file now exists with non-zero length. Otherwise it
        /// stays pending and NextFileToCreateInfo will choose it again. Returns whether it was marked.
        /// </summary>
        private bool SetFileCreated(long startByteIndex)
        {
            // Sub-files are matched by StartByteIndex, which is i × SUB_LENGTH_BYTES and so unique
            // to each entry.
            lock (subFilesInformationLocker)
            {
                for (int i = 0; i < subFilesInformation.Length; i++)
                {
                    if (subFilesInformation[i] != null && subFilesInformation[i].StartByteIndex == startByteIndex)
                    {
                        var info = new FileInfo(subFilesInformation[i].FullPathAndFilename);
                        if (info.Exists && info.Length > 0)
                        {
                            subFilesInformation[i].FileCreated = true;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// One pass of the conversion loop: marks conversion as running, reads the source duration,
        /// creates the sub-file list on first use, caps the target at the duration and converts
        /// only if the target lies beyond what is already converted.
        /// </summary>
        private void SetupToConvertSound()
        {
            IsConverting = true;

            double duration = 0;
            // The duration is read again on each pass from the current urlPath, which may by now
            // be the project copy.
            ZuVCWrapper.ZuVCWrapper ff = new ZuVCWrapper.ZuVCWrapper(null);
            ff.LoadInfo(urlPath);
            duration = ff.Duration;

            if (!Directory.Exists(convertedFile_destinationDir))
                Directory.CreateDirectory(convertedFile_destinationDir);


            ErrorLog.Output("IsConverting", IsConverting);


            // The sub-file list is built only once; later passes keep its created flags so
            // finished sub-files are not redone.
            if (subFilesInformation == null)
                SetupSubFileInformation(duration);

            

            // A target longer than the sound is cut to the full duration, so a request for more
            // than the sound ends once every sub-file exists.
            if (DesiredConvertedLength > duration)
            {
                DesiredConvertedLength = duration;
            }
            ErrorLog.Output("tmpDesiredConvertedBytes", tmpDesiredConvertedBytes);
            tmpDesiredConvertedBytes = SecondsToBytes(DesiredConvertedLength);

            ErrorLog.Output("tmpDesiredConvertedBytes", tmpDesiredConvertedBytes);
            ErrorLog.Output("CurrentlyConvertedUpToBytes", CurrentlyConvertedUpToBytes);
            // Example: target 3000 s is 529,200,000 bytes; with only sub-file 0 done (360,448,000
            // bytes) another pass starts, otherwise the loop ends here.
            if (tmpDesiredConvertedBytes > CurrentlyConvertedUpToBytes)
            {
                ConvertSound(urlPath);
            }
            else
            {
                IsConverting = false;
            }
        }

        /// <summary>
        /// SUB_LENGTH_BYTES in seconds: 360,448,000 / 4 = 90,112,000 frames, / 44,100 = about
        /// 2043.36 seconds.
        /// </summary>
        private double SubLengthSeconds
        {
            get
            {
                var samplesPerFile = SUB_LENGTH_BYTES / (double)(CHANNELS * BYTES_PER_SAMPLE);
                var seconds = samplesPerFile / (double)SAMPLES_PER_SECOND;
                return seconds;
            }
        }

        /// <summary>
        /// Truncates toward zero, e.g. 10.5 s gives 1,852,200 bytes.
        /// </summary>
        private long SecondsToBytes(double seconds)
        {
            // 4 bytes per frame × 44100 frames per second = 176,400 bytes per second.
            return (long)(seconds * CHANNELS * BYTES_PER_SAMPLE * SAMPLES_PER_SECOND);
        }

        /// <summary>
        /// Copies every entry under the lock, so the array must exist and have no null entries.
        /// </summary>
        private SubFileInformation[] CreateSubFileInformationCopy()
        {
            SubFileInformation[] sf = null;

            lock (subFilesInformationLocker)
            {
                sf = new SubFileInformation[subFilesInformation.Length];
            }

            lock (subFilesInformationLocker)
            {
                for (int i = 0; i < subFilesInformation.Length; i++)
                {
                    sf[i] = subFilesInformation[i].Copy();
                }
            }

            return sf;
        }

        private void SetupSubFileInformation(double totalDuration)
        {
            // Rounds up so the last partial piece gets its own sub-file, e.g. 5000 s / 2043.36 =
            // 2.45, giving 3 sub-files.
            int numberOfFiles = (int)Math.Ceiling((totalDuration / SubLengthSeconds));
            var fname = urlPath;
            createSubFileInformation(fname, numberOfFiles, totalDuration);
        }

        /// <summary>
        /// Builds the sub-file list: every entry but the last spans SUB_LENGTH_BYTES, and the last
        /// holds the remainder. For 5000 s the total is 882,000,000 bytes, so sub-file 2 starts at
        /// 720,896,000 and holds 161,104,000 bytes.
        /// </summary>
        private void createSubFileInformation(string unconvertedFilename, int numberOfFiles, double totalDuration)
        {
            var subFiles = new List<SubFileInformation>();

            for (int i = 0; i < numberOfFiles; i++)
            {
                string s = Path.GetFileNameWithoutExtension(unconvertedFilename);
                int l = Math.Min(5, s.Length - 1);
                // Name is up to five characters of the source name, then "_", the tick count and
                // the index, e.g. "Movie1" with index 0 gives Movie_<ticks>0.wav; a one-character
                // name keeps none of it.
                string fname = String.Format("{0}_{2}{1}.wav", s.Substring(0, l), i.ToString(), DateTime.Now.Ticks);

                fname = Path.Combine(convertedFile_destinationDir, fname);
                // Byte offsets are long: from the 7th sub-file on they pass int.MaxValue.
                long startByte = (long)i * SUB_LENGTH_BYTES;
                int duration = 0;
                if (i < numberOfFiles - 1)
                    duration = SUB_LENGTH_BYTES;
                else
                {
                    var totalBytes = SecondsToBytes(totalDuration);
                    if (totalBytes < startByte + SUB_LENGTH_BYTES)
                        duration = (int)(totalBytes - startByte);
                }

                var subFile = new SubFileInformation(convertedFile_destinationDir, fname, startByte, duration, i);
                subFiles.Add(subFile);

                // A file already at this path is removed so that FileCreated is the only record of
                // a finished sub-file.
                if (File.Exists(subFile.FullPathAndFilename))
                {
                    File.Delete(subFile.FullPathAndFilename);          //delete if it already exists!!!!
                }
            }

            // The array is replaced in one step under the lock, so readers see either no list or
            // the complete one.
            lock (subFilesInformationLocker)
            {
                subFilesInformation = subFiles.ToArray();
            }
        }

        private int BytesToSamples(int btyes)
        {
            return btyes / (CHANNELS * BYTES_PER_SAMPLE);
        }

        /// <summary>
        /// Converts the next pending sub-file from an open reader on a background task: resamples
        /// to waveFormat, writes the WAV, disposes the reader and then runs FinishConvertingSound.
        /// </summary>
        private void ConvertSound(MediaFoundationReader songAsset)
        {
            long totalBytes = songAsset.Length;

            // Nothing is left to convert when every sub-file is already created.
            SubFileInformation nextFileToMake = NextFileToCreateInfo;
            if (nextFileToMake == null)
                return;  // we have complete every piece of audio required.

            var tmpWaveFilename = nextFileToMake.FullPathAndFilename;
            if (!string.IsNullOrEmpty(tmpWaveFilename) && File.Exists(tmpWaveFilename))
            {
                File.Delete(tmpWaveFilename);
            }
            float lastPercentDone = 0;
            Action<long> reportProgressBytesRead = b =>
            {
                if (ConvertSoundProgressChanged != null)
                {
                    // Conversion takes 0–70 of the progress range; e.g. half the source read
                    // reports 35. An event is raised only when the value changes.
                    var percentDone = ((float)b / (float)totalBytes) * 70.0f;
                    if (lastPercentDone != percentDone)
                    {
                        lastPercentDone = percentDone;
                        ConvertSoundProgressChanged(this, new ProgressChangedEventArgs((int)percentDone, null));
                    }
                }
            };

            // The write loop reads four seconds of output at a time, 705,600 bytes at this format,
            // until the resampler returns 0.
            Task.Factory.StartNew(() =>
            {
#pragma warning disable 618
                using (var resampler = new MediaFoundationResampler(songAsset, waveFormat))
#pragma warning restore 618
                using (var writer = new WaveFileWriter(nextFileToMake.FullPathAndFilename, resampler.WaveFormat))
                {
                    // Progress is reported as the bytes of the source read so far.
                    var buffer = new byte[resampler.WaveFormat.AverageBytesPerSecond * 4];
                    int read;
                    while ((read = resampler.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        writer.Write(buffer, 0, read);
                        reportProgressBytesRead(songAsset.Position);
                    }
                }
                songAsset.Dispose();

                FinishConvertingSound();
            });
        }

        /// <summary>
        /// Converts the next pending sub-file by handing the source and the sub-file's output path
        /// to ZuVCWrapper; its completion event continues the loop in FinishConvertingSound.
        /// </summary>
        private void ConvertSound(string srcFile)
        {
            SubFileInformation nextFileToMake = NextFileToCreateInfo;
            if (nextFileToMake == null)
                return;  // we have complete every piece of audio required.


            // Any leftover file at the target path is removed before writing, so the later size
            // check only sees the new output.
            var tmpWaveFilename = nextFileToMake.FullPathAndFilename;
            if (!string.IsNullOrEmpty(tmpWaveFilename) && File.Exists(tmpWaveFilename))
            {
                File.Delete(tmpWaveFilename);
            }

            float lastPercentDone = 0;
            var ff = new ZuVCWrapper.ZuVCWrapper(null);

            // The wrapper's percentage is scaled into the 0–70 conversion range, e.g. 50 becomes
            // 35.
            ff.OnProgressChanged += (sender,e)=> {
                if (ConvertSoundProgressChanged != null)
                {
                    var percentDone = e.ProgressPercentage * 0.7f;
                    if (lastPercentDone != percentDone)
                    {
                        lastPercentDone = percentDone;
                        ConvertSoundProgressChanged(this, new ProgressChangedEventArgs((int)percentDone, null));
                    }
                }
            };


            ff.OnCompleted += (sender, e) => {

                FinishConvertingSound();

            };


            ff.ConvertAudioToWav(srcFile, nextFileToMake.FullPathAndFilename);
        }

        /// <summary>
        /// Ends one pass: starts the waveform for the sub-file just written, marks it created, and
        /// either reports completion or starts the next pass.
        /// </summary>
        private void FinishConvertingSound()
        {
            ErrorLog.Output("  finished converting file", " ");
            // The sub-file just written is still not marked created at this point, so the first
            // pending entry is the one that was converted.
            var info = NextFileToCreateInfo;

            // CreateWaveFormAsync itself skips a missing or empty file, so calling it before the
            // size check is harmless.
            CreateWaveFormAsync(info);
            // If the output is missing or empty, the file stays pending and conversion stops
            // until the next request.
            if (!SetFileCreated(info.StartByteIndex))
            {
                IsConverting = false;
                return;
            }

            // Recomputed because StartAsyncConversion may have raised DesiredConvertedLength while
            // this sub-file was converting.
            tmpDesiredConvertedBytes = SecondsToBytes(DesiredConvertedLength);

            // Completion raises progress 70, the end of the conversion range, and then
            // ConvertSoundCompleted; both run on the thread that finished the pass.
            if (CurrentlyConvertedUpToBytes >= tmpDesiredConvertedBytes)
            {
                IsConverting = false;
                HasConvertedFile = true;
                if (ConvertSoundProgressChanged != null)
                    ConvertSoundProgressChanged(this, new ProgressChangedEventArgs(70, null));

                if (ConvertSoundCompleted != null)
                    ConvertSoundCompleted(this, new AsyncCompletedEventArgs(null,false,null));
            }
            else
            {
                // Target not reached: the next pass picks the next pending sub-file.
                SetupToConvertSound();
            }
        }

        public bool IsCorrectFormat(out Double estDuration)
        {
            estDuration = 0;
            return false;
        }

        /// <summary>
        /// Duration read from the source when the converter was created, in seconds; it stays 0 if
        /// reading failed.
        /// </summary>
        public double FullLengthSeconds
        {
            get{ return estimateDuration;}
        }

        public string SoundName
        {
            get { return soundName; }
        }

        public long FullLengthBytes
        {
            get { return fullLengthBytes; }
        }


        /// <summary>
        /// Reads the source duration for display; a failure is logged and leaves estimateDuration
        /// unchanged, and the sound name is still set.
        /// </summary>
        private void LoadUnConvertedDisplayInformation(string userSpecifiedSoundName)
        {

            try
            {
                ZuVCWrapper.ZuVCWrapper ff = new ZuVCWrapper.ZuVCWrapper(null);
                ff.LoadInfo(urlPath);

                estimateDuration = ff.Duration;
            }
            catch (Exception eek)
            {
                ErrorLog.LogError(eek, "LoadUnConvertedDisplayInformation");
            }


            
            if (!string.IsNullOrWhiteSpace(userSpecifiedSoundName))
            {
                soundName = userSpecifiedSoundName;
            }
            else
                soundName = Path.GetFileNameWithoutExtension(urlPath);
        }

        /// <summary>
        /// Starts a task that builds the waveform section for one sub-file; the section reaches the
        /// shared arrays through AddWaveFormSection inside CreateWaveForm, not through the task
        /// result.
        /// </summary>
        private void CreateWaveFormAsync(SubFileInformation fileInfoCopy)
        {
            var f = new System.IO.FileInfo(fileInfoCopy.FullPathAndFilename);
            // Missing or empty output produces no section, so nextRequiredWaveFormSection does not
            // advance past it.
            if (!f.Exists || f.Length == 0)
                return;

            var task = new Task<WaveFormData>(() => CreateWaveForm(fileInfoCopy));
            task.Start();
            task.ContinueWith((t) => 
            {
            });

        }

        private string FindFileFromInformation(SubFileInformation info)
        {
            return info.FullPathAndFilename;
        }

        /// <summary>
        /// Waveform entries back to seconds: entries × 600 gives bytes, and two halvings give
        /// 4-byte stereo frames. E.g. 294 entries → 176,400 bytes → 44,100 frames → 1 second.
        /// </summary>
        public static double WaveFormLengthToSeconds(int waveFormLength)
        {
            var noOfFloatPairs = waveFormLength * (double)WAVEFORM_SUB_SAMPLERATE;
            //each pair has there corresponding partner so
            var totalFloats = noOfFloatPairs / 2;
            var twoBytesPerFloat = totalFloats / 2;
            return twoBytesPerFloat / (double)SAMPLES_PER_SECOND;
        }

        /// <summary>
        /// One sub-file's smoothed waveform; index is the sub-file's position so AddWaveFormSection
        /// can order sections.
        /// </summary>
        public class WaveFormData
        {
            public int[] posWaveform, negWaveform;
            public long MaxAmp;
            public int index;
        }

        /// <summary>
        /// Reduces one converted sub-file to waveform entries: takes peak highs and lows per
        /// 600-byte bucket, smooths them with a 10-entry moving average, finds the section peak and
        /// appends the result through AddWaveFormSection. A read failure or an empty file returns
        /// null.
        /// </summary>
        private WaveFormData CreateWaveForm(SubFileInformation fi)
        {
            byte[] data = new byte[0];
            long length = -1; ;
            try
            {
                    // WaveFileReader's Length and Read cover the sample data after the header; a
                    // sub-file is at most SUB_LENGTH_BYTES, so the int cast holds.
                    Stream stream = (Stream)new WaveFileReader(fi.FullPathAndFilename);
                    length = stream.Length;
                    data = new byte[length];
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.Read(data, 0, (int)length);
                    stream.Dispose();

            }
            catch
            {
                return null;
            }


            var SUB_SAMPLERATE = WAVEFORM_SUB_SAMPLERATE;
            // One entry per whole 600-byte bucket; a file shorter than one bucket yields no
            // entries and returns null below.
            var WAVEFORM_FILE_SIZE = (int)(length / SUB_SAMPLERATE);
            // Progress runs from 70 and climbs about 30 points over one sweep of the buckets, e.g.
            // 294 entries add about 0.102 per bucket.
            var noOfUpdates = 30.0;
            double updateIncrementalPercentage = 1;
            if (WAVEFORM_FILE_SIZE > 0)
                updateIncrementalPercentage = noOfUpdates / (double)WAVEFORM_FILE_SIZE;
            else
                return null;

            int oldPercComplete = -1;
            long waveFormMaxAmp = -1;


            var posVals = new int[WAVEFORM_FILE_SIZE];
            var negVals = new int[WAVEFORM_FILE_SIZE];
            for (var c = 0; c < WAVEFORM_FILE_SIZE; c++)
            {
                try
                {
                    var sumPositiveSamples = 0;
                    var maxPositiveSample = 0;
                    var minNegativeSample = 0;

                    // The bucket is cut short when it would run past the data.
                    long durationByteCount = SUB_SAMPLERATE;
                    if (c * SUB_SAMPLERATE + durationByteCount > length)
                        durationByteCount = length - c * SUB_SAMPLERATE;

                    if (durationByteCount <= 0)
                        break;

                    // Steps through the bucket in 2-byte steps, adding each 16-bit value to the
                    // one that follows it, so each sum lies between −65,536 and 65,534.
                    for (var s = 0; s < durationByteCount; s += 2)
                    {
                        try
                        {
                            var tmpSampleIndex = c * SUB_SAMPLERATE + s;
                            // Keeps the second 16-bit read starting inside the data.
                            if ((tmpSampleIndex + 2) < length)
                            {
                                var currSamp = BitConverter.ToInt16(data, tmpSampleIndex) + BitConverter.ToInt16(data, tmpSampleIndex + 2);

                                sumPositiveSamples += currSamp;
                                maxPositiveSample = Math.Max(maxPositiveSample, currSamp);
                                minNegativeSample = Math.Min(minNegativeSample, currSamp);
                            }
                        }
                        catch (Exception eek)
                        {
                            ErrorLog.LogError(eek, "creating waveform 1");
                        }


                    }

                    // maxPositiveSample and minNegativeSample start at 0, so a positive entry is
                    // never below 0 and a negative one never above 0.
                    posVals[c] = maxPositiveSample;
                    negVals[c] = minNegativeSample;


                    int percComplete = (int)(70 + (updateIncrementalPercentage * c));
                    if (oldPercComplete != percComplete)
                    {
                        if (CreateWaveFormProgressChnaged != null)
                            CreateWaveFormProgressChnaged(this, new ProgressChangedEventArgs(percComplete, null));
                        oldPercComplete = percComplete;
                    }


                }
                catch (Exception eek)
                {
                    ErrorLog.LogError(eek, "creating waveform");
                }
            }

            // Each smoothed entry is the average of the raw entries from i onward, ten at a time;
            // near the end the window shrinks, e.g. with 100 entries, i = 95 averages entries
            // 95–99.
            var scaledWFPos = new int[WAVEFORM_FILE_SIZE];
            var scaledWFNeg = new int[WAVEFORM_FILE_SIZE];

            var NO_OF_SAMPLES_USED_TO_AVERAGE = 10;
            for (var i = 0; i < WAVEFORM_FILE_SIZE; i++)
            {
                if (i + NO_OF_SAMPLES_USED_TO_AVERAGE >= WAVEFORM_FILE_SIZE)
                {
                    NO_OF_SAMPLES_USED_TO_AVERAGE = WAVEFORM_FILE_SIZE - i;
                }
                int totalPos = 0;
                int totalNeg = 0;
                for (var j = 0; j < NO_OF_SAMPLES_USED_TO_AVERAGE; j++)
                {
                    var index = i + j;
                    totalPos += posVals[index];
                    totalNeg += negVals[index];
                }

                scaledWFPos[i] = totalPos / NO_OF_SAMPLES_USED_TO_AVERAGE;
                scaledWFNeg[i] = totalNeg / NO_OF_SAMPLES_USED_TO_AVERAGE;

                // The section peak compares the positive value with the size of the negative one,
                // on the smoothed values.
                var maxAmplitude = Math.Max(Math.Abs(scaledWFNeg[i]), scaledWFPos[i]);
                if (maxAmplitude > waveFormMaxAmp)
                {
                    waveFormMaxAmp = maxAmplitude;
                }


                int percComplete = (70 + (int)(updateIncrementalPercentage * i));
                if (oldPercComplete != percComplete)
                {
                    if (CreateWaveFormProgressChnaged != null)
                        CreateWaveFormProgressChnaged(this, new ProgressChangedEventArgs(percComplete, null));
                    oldPercComplete = percComplete;
                }
            }
            // Drops the reference to the full sample buffer, which can reach SUB_LENGTH_BYTES, and
            // then forces a collection.
            data = null;
            GC.Collect();

            var d = new WaveFormData();
            d.posWaveform = scaledWFPos;
            d.negWaveform = scaledWFNeg;
            // FileIndex ties the section to its sub-file so AddWaveFormSection can keep sections
            // in order.
            d.index = fi.FileIndex;
            d.MaxAmp = waveFormMaxAmp;

            AddWaveFormSection(d);

            return d;
        }

        #endregion

        /// <summary>
        /// Byte range, file name and created flag of one converted sub-file; only the fields marked
        /// JsonProperty are saved, so the folder must be restored with UpdateDestinationFolder
        /// after loading.
        /// </summary>
        [JsonObject(MemberSerialization.OptIn)]
        #region Sub Classes

        private class SubFileInformation
        {
            public int FileIndex { get { return fileIndex; } }
            [JsonProperty]
            private int fileIndex = 0;

            /// <summary>
            /// Not saved, so a loaded entry has no folder until UpdateDestinationFolder is called.
            /// </summary>
            private string convertedFile_destinationDir;
            private string Filename { get { return filename; } set { filename = value; } }
            [JsonProperty]
            private string filename;

            /// <summary>
            /// Joins the current folder with just the file-name part of filename, so the project
            /// folder can move without changing saved names.
            /// </summary>
            public string FullPathAndFilename
            {
                get { return Path.Combine(convertedFile_destinationDir, Path.GetFileName(filename)); }
            }

            public long StartByteIndex
            {
                get { return startByteIndex; }
                private set { startByteIndex = value; }
            }
            [JsonProperty]
            private long startByteIndex;

            /// <summary>
            /// Number of bytes this sub-file covers; SUB_LENGTH_BYTES for all but the last.
            /// </summary>
            public int BtyeCount
            {
                get { return btyeCount; }
                private set { btyeCount = value; }
            }
            [JsonProperty]
            private int btyeCount;

            /// <summary>
            /// Set only by SetFileCreated once the file exists with non-zero length; the conversion
            /// loop treats false as still to be done.
            /// </summary>
            public bool FileCreated
            {
                get { return fileCreated; }
                internal set { fileCreated = value; }
            }
            [JsonProperty]
            private bool fileCreated = false;

            /// <summary>
            /// Used when loading from JSON; the fields are filled from the saved properties.
            /// </summary>
            public SubFileInformation()
            {

            }

            public SubFileInformation(string folderPath, string filename, long strtByte, int durationBytes, int fileIndex)
            {
                convertedFile_destinationDir = folderPath;
                this.Filename = filename;
                startByteIndex = strtByte;
                btyeCount = durationBytes;
                fileCreated = false;
                this.fileIndex = fileIndex;
            }

            /// <summary>
            /// Copies every field, including the unsaved folder, so copies taken under the lock can
            /// be used after it is released.
            /// </summary>
            private SubFileInformation(SubFileInformation src)
            {
                this.Filename = src.Filename;
                this.convertedFile_destinationDir = src.convertedFile_destinationDir;
                this.startByteIndex = src.startByteIndex;
                this.btyeCount = src.btyeCount;
                this.fileCreated = src.fileCreated;
                this.fileIndex = src.fileIndex;
            }

            public SubFileInformation Copy()
            {
                return new SubFileInformation(this);
            }

            /// <summary>
            /// Exclusive end: a byte belongs to this sub-file when StartByteIndex ≤ byte &lt;
            /// EndByteIndex.
            /// </summary>
            public long EndByteIndex
            {
                get { return startByteIndex + btyeCount; }
            }

            public void UpdateDestinationFolder(string folderPath)
            {
               this.convertedFile_destinationDir = folderPath;
            }
        }
    #endregion
    }



}

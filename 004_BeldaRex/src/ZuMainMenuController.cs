/*
 * Builds the application's main menu as a tree of ZuMenuItem objects and keeps its
 * project-dependent commands in step with the current Zu3DProject. The constructor subscribes to
 * two static project events: one assigns lambdas that forward menu commands to the project and
 * then rebuilds the tree with Setup, and the other nulls most of those lambdas. Outside code sets
 * the public Action fields. Items that wrap a field in a lambda read it when clicked, while items
 * handed the field directly keep the delegate it held when Setup last ran.
 */
using System;
using System.Collections.Generic;

namespace BeldaRex
{
    /// <summary>
    /// Holds the menu tree and the Action fields behind each command; MenuItems is the list callers
    /// read.
    /// </summary>
    public class ZuMainMenuController
    {
        /// <summary>
        /// Reads the static theProject on every access, so a lambda built earlier always reaches
        /// whichever project is current when it runs, and sees null when there is none.
        /// </summary>
        private Zu3DProject proj
        {
            get
            {
                return Zu3DProject.theProject;
            }
        }

        /// <summary>
        /// Yields null when Zu3DProject.Exists is false, which is why the setting lambdas test it
        /// before writing.
        /// </summary>
        private InterfaceSettings intf
        {
            get
            {
                if (Zu3DProject.Exists)
                {
                    return Zu3DProject.theProject.TheInterfaceSettings;
                }

                return null;
            }
        }

        /// <summary>
        /// Top-level menus; Setup clears and refills this same instance, so a reference taken from
        /// MenuItems sees each rebuild.
        /// </summary>
        private List<ZuMenuItem> menuItems = new List<ZuMenuItem>();

        /// <summary>
        /// Does not build the menu, so MenuItems stays empty until SetProjectDelegates is raised or
        /// Setup is called from outside.
        /// </summary>
        public ZuMainMenuController()
        {
            Zu3DProject.SetProjectDelegates += new EventHandler(PrideNixProject_SetProjectDelegates);
            Zu3DProject.ClearProjectDelegates += new EventHandler(PrideNixProject_ClearProjectDelegates);
        }

        /// <summary>
        /// Nulls project-bound actions without rebuilding the menu. Wrapped items check their field
        /// when clicked and so do nothing afterwards; items given a field directly keep the
        /// delegate captured by the last Setup.
        /// </summary>
        void PrideNixProject_ClearProjectDelegates(object sender, EventArgs e)
        {
            OnFileSave = null;
            OnEditRedo = null;
            OnEditUndo = null;
            OnEditCut = null;
            OnEditCopy = null;
            OnEditPaste = null;
            OnEditDeleteSingleFrame = null;
            OnEditDeleteTimelineObject = null;
            OnImportAddVideoTrack = null;
            OnTitlesAddBeginningTitles = null;
            OnTitlesAddEndCredits = null;
            OnTitlesInsertSubTitles = null;
            OnTitlesOverlayText = null;
            OnTitlesOverlaySpeechBubbles = null;
            OnSettingsLiveVideoAfterLastCapturedFrame = null;
            OnSettingsLiveVideoDontShowLiveVideo = null;
            OnSettingsLiveVideoOverEveryFrame = null;
            OnSettingsCaptureToCurrentLocation = null;
            OnSettingsCaptureToEndOfCaptureTrack = null;
            OnLoop = null;
        }

        /// <summary>
        /// Points the commands at the current project through proj, then rebuilds the menu so items
        /// that take a field by value capture these new delegates.
        /// </summary>
        void PrideNixProject_SetProjectDelegates(object sender, EventArgs e)
        {
            OnFileSave = () => proj.SaveProject();

            OnEditRedo = () => proj.Redo();
            OnEditUndo = () => proj.Undo();
            OnEditCut = () => proj.UserCutTimelineObjects();
            OnEditCopy = () => proj.UserCopyTimelineObjects();
            OnEditPaste = () => proj.UserPasteTimelineObjects();
            OnEditDeleteSingleFrame = () => proj.UserDeleteCurrentFrame();
            OnEditDeleteTimelineObject = () => proj.UserDeleteSelectedTimelineObject();
            OnImportAddVideoTrack = () => proj.UserAddVideoTrack();
            OnImportAudio = () => proj.UserOpenImportAudioeDialog(true);
            OnTitlesAddBeginningTitles = () => proj.UserInsertTitleDialog();
            OnTitlesAddEndCredits = () => proj.UserInsertCreditsDialog();
            OnTitlesInsertSubTitles = () => proj.UserInsertSubTitles();
            OnTitlesOverlayText = () => proj.UserOverlayTextDialog();
            OnTitlesOverlaySpeechBubbles = () => proj.UserOverlaySpeechBubbleDialog();
            // Flips the loop flag on each call, for example from false to true; the Loop item's
            // second lambda reads the same flag.
            OnLoop = () =>
            {
                if (intf != null)
                {

                    intf.LoopPlayback = !intf.LoopPlayback;

                }
            };
            // The capture-mode lambdas only write InterfaceSettings, and the matching items in
            // Setup compare CaptureInsertMode against the same values.
            OnSettingsCaptureToEndOfCaptureTrack = () =>
            {
                if (intf != null)
                {
                    intf.CaptureInsertMode = InterfaceSettings.CaptureImageInsertMode.AtEndOfTrack;
                }
            };


            OnSettingsCaptureToCurrentLocation = () =>
            {
                if (intf != null)
                {
                    intf.CaptureInsertMode = InterfaceSettings.CaptureImageInsertMode.PositionOfPlayCursor;
                }
            };

            // The three live-video lambdas each write one DisplayLiveVideoMode value, and the
            // items built from them test LiveVideoMode for that value.
            OnSettingsLiveVideoAfterLastCapturedFrame = () =>
            {
                if (intf != null)
                {
                    intf.LiveVideoMode = InterfaceSettings.DisplayLiveVideoMode.BeyondLastFrameOfAnimation;
                }
            };

            OnSettingsLiveVideoOverEveryFrame = () =>
            {
                if (intf != null)
                {
                    intf.LiveVideoMode = InterfaceSettings.DisplayLiveVideoMode.OverEveryFrame;
                }
            };

            OnSettingsLiveVideoDontShowLiveVideo = () =>
            {
                if (intf != null)
                {
                    intf.LiveVideoMode = InterfaceSettings.DisplayLiveVideoMode.DoNotShow;
                }
            };

            // The key's path, which also stops the sounds already playing when mute goes on.
            OnSettingsMute = () => {

                if (intf != null)
                {
                    
                    proj.CarryOutKeyDownAction(ShortCutKeyActions.ToggleMute);
                }
            };

            // Must run after the assignments above: the live-video and capture-to items take these
            // fields by value, so calling Setup first would capture the old or null delegates.
            Setup();
        }



        /// <summary>
        /// Public actions are assigned by outside code; any that Setup passes directly to
        /// AddSubItem must be set before Setup runs to reach the menu.
        /// </summary>
        public Action OnFileNew;
        public Action OnFileOpen;
        public Action OnFileClose;
        /// <summary>
        /// Private actions are set only in PrideNixProject_SetProjectDelegates and reset in
        /// PrideNixProject_ClearProjectDelegates; the menu reaches them only through wrapper
        /// lambdas.
        /// </summary>
        private Action OnFileSave;
        public Action OnFileSaveAs;
        public Action OnFileExport;
        public Action OnFileAdvancedExport;
        public Action OnFileExit;

        private Action OnEditUndo;
        private Action OnEditRedo;
        private Action OnEditCut;
        private Action OnEditCopy;
        private Action OnEditPaste;
        private Action OnEditDeleteSingleFrame;
        private Action OnEditDeleteTimelineObject;

        public Action OnImportVideo;
        public Action OnImportImages;
        public Action OnImportAudio;
        private Action OnImportAddVideoTrack;
        public Action OnImportVideoFromDevice;
        public Action OnImportRecordVideoFromWebcam;

        public Action OnSettingsGeneralSettings;
        public Action OnSettingsCaptureSettings;

        public Action OnSettingsCameraProperties;
        /// <summary>
        /// These public fields are also overwritten by PrideNixProject_SetProjectDelegates, so an
        /// outside value is replaced the next time that event fires.
        /// </summary>
        public Action OnSettingsLiveVideoAfterLastCapturedFrame;
        public Action OnSettingsLiveVideoOverEveryFrame;
        public Action OnSettingsLiveVideoDontShowLiveVideo;
        
        public Action OnSettingsCaptureToEndOfCaptureTrack;
        public Action OnSettingsCaptureToCurrentLocation;

        public Action OnSettingsGridSetup;
        public Action OnSettingsConfigureShortCutKeys;
        public Action OnSettingsMute;

        private Action OnTitlesAddBeginningTitles;
        private Action OnTitlesAddEndCredits;
        private Action OnTitlesInsertSubTitles;
        private Action OnTitlesOverlayText;
        private Action OnTitlesOverlaySpeechBubbles;
        private Action OnLoop;


        public Action OnHelpManual;
        public Action OnHelpTutorialVideo;
        public Action OnHelpUpgradeCode;
        public Action OnHelpCheckForUpdates;
        public Action OnHelpEmailErrorLog;
        public Action OnHelpAbout;


        /// <summary>
        /// Exposes the live list rather than a copy, so callers should read it again after Setup
        /// instead of caching its items.
        /// </summary>
        public List<ZuMenuItem> MenuItems
        {
            get
            {
                return menuItems;
            }
        }

        /// <summary>
        /// Clears first so repeated calls rebuild rather than append, then adds the File, Edit,
        /// Import, Settings, Titles and Help menus in that order.
        /// </summary>
        public void Setup()
        {
            menuItems.Clear();


            ZuMenuItem fileMenu = new ZuMenuItem("File", null);

            fileMenu.SubItems = new List<ZuMenuItem>();

            fileMenu.AddSubItem("New", ShortCutKeyActions.New, OnFileNew);
            fileMenu.AddSubItem("Open", ShortCutKeyActions.Open, OnFileOpen);
            // The lambda reads OnFileSave at click time, so a Save after the project is cleared
            // finds null and does nothing; the last lambda returns whether a project is loaded.
            fileMenu.AddSubItem("Save", ShortCutKeyActions.Save,
                 () =>
                 {
                     if (OnFileSave != null)
                     {
                         OnFileSave();
                     }
                 },
                  () => proj != null 
                 );

            // Close, Export and Save As take their fields directly, so only the delegate present
            // when Setup ran is used.
            fileMenu.AddSubItem("Close", OnFileClose, () => proj != null);
            fileMenu.AddSeparator();
            fileMenu.AddSubItem("_Export_/_Make_Movie", OnFileExport, () => proj != null);
            fileMenu.AddSeparator();
            fileMenu.AddSubItem("_Save_As", OnFileSaveAs, () => proj != null);

            fileMenu.AddSeparator();
            fileMenu.AddSubItem("Exit", OnFileExit);


            menuItems.Add(fileMenu);


            ZuMenuItem editMenu = new ZuMenuItem("Edit", null);

            // This overload also takes an icon before the project test; Redo below uses the same
            // form.
            editMenu.AddSubItem("Undo", ShortCutKeyActions.Undo,
                 () =>
                 {
                     if (OnEditUndo != null)
                     {
                         OnEditUndo();
                     }
                 },
                 LocalizeTools.UndoIcon,
                  () => proj != null 
                 );

            editMenu.AddSubItem("Redo", ShortCutKeyActions.Redo,
                () =>
                {
                    if (OnEditRedo != null)
                    {
                        OnEditRedo();
                    }
                },
                 LocalizeTools.RedoIcon,
                 () => proj != null 
                );

            editMenu.AddSeparator();

            // The cut, copy and paste items forward to private fields through null-checking
            // lambdas, so they follow the project events without a rebuild.
            editMenu.AddSubItem("_Cut_Frames", ShortCutKeyActions.CutFrames,
                () =>
                {
                    if (OnEditCut != null)
                    {
                        OnEditCut();
                    }
                }, () => proj != null);


            editMenu.AddSubItem("_Copy_Frames", ShortCutKeyActions.CopyFrames,
                () =>
                {
                    if (OnEditCopy != null)
                    {
                        OnEditCopy();
                    }
                }, () => proj != null);



            editMenu.AddSubItem("_Paste_Frames", ShortCutKeyActions.PasteFrames,
                () =>
                {
                    if (OnEditPaste != null)
                    {
                        OnEditPaste();
                    }
                },() => proj != null);


            editMenu.AddSeparator();

            // Both delete items depend on project state, so each is paired with the project-loaded
            // lambda.
            editMenu.AddSubItem("_Delete_Current_Frame", ShortCutKeyActions.DeleteSingleFrame,
                () =>
                {
                    if (OnEditDeleteSingleFrame != null)
                    {
                        OnEditDeleteSingleFrame();
                    }
                },
                () => proj != null
                 );



            editMenu.AddSubItem("_Delete_Timeline_Object", ShortCutKeyActions.DeleteSelectedObjects,
                () =>
                {
                    if (OnEditDeleteTimelineObject != null)
                    {
                        OnEditDeleteTimelineObject();
                    }
                },
                () => proj != null
                 );


            menuItems.Add(editMenu);


            ZuMenuItem importMenu = new ZuMenuItem("Import", null);

            importMenu.AddSubItem("_Import_Video", OnImportVideo, () => proj != null);
            importMenu.AddSubItem("_Import_Images", OnImportImages, () => proj != null);
            // Audio import is wrapped, unlike video and images above, so it calls whatever
            // OnImportAudio holds when clicked.
            importMenu.AddSubItem("_Import_Audio", () =>
            {
                if (OnImportAudio != null)
                {
                    OnImportAudio();
                }
            },
            () => proj != null);
            importMenu.AddSeparator();
            importMenu.AddSubItem("_Add_Video_Track", () =>
            {

                if (OnImportAddVideoTrack != null)
                {
                    OnImportAddVideoTrack();
                }
            }, () => proj != null);

            importMenu.AddSeparator();
            // This item and the webcam item have no project lambda, unlike the others in this
            // menu.
            importMenu.AddSubItem("_Import_from_remote_device", () =>
            {
                if (OnImportVideoFromDevice != null)
                {
                    OnImportVideoFromDevice();
                }

            });

            importMenu.AddSeparator();

            importMenu.AddSubItem("_Record_video_from_webcam", () =>
            {
                if (OnImportRecordVideoFromWebcam != null)
                {
                    OnImportRecordVideoFromWebcam();
                }

            }); 

        


            menuItems.Add(importMenu);

            ZuMenuItem settingsMenu = new ZuMenuItem("Settings", null);
            settingsMenu.AddSubItem("_General_Settings", OnSettingsGeneralSettings, () => proj != null);

            // A submenu is built with its own project test and nested through the AddSubItem
            // overload that takes a ZuMenuItem.
            ZuMenuItem captureToMenu = new ZuMenuItem("_Capture_To", () => proj != null);
            // The two items' second lambdas test for different CaptureInsertMode values, so at
            // most one of them returns true at a time.
            captureToMenu.AddSubItem("_End_of_Capture_Track", () =>
            {
                if (OnSettingsCaptureToEndOfCaptureTrack != null)
                {
                    OnSettingsCaptureToEndOfCaptureTrack();
                }
            }, () => proj != null, () => intf.CaptureInsertMode == InterfaceSettings.CaptureImageInsertMode.AtEndOfTrack);
            captureToMenu.AddSubItem("_Position_of_Play_Cursor", () =>
            {
                if (OnSettingsCaptureToCurrentLocation != null)
                {
                    OnSettingsCaptureToCurrentLocation();
                }
            },()=>proj!=null,()=>intf.CaptureInsertMode==InterfaceSettings.CaptureImageInsertMode.PositionOfPlayCursor);

            settingsMenu.AddSubItem(captureToMenu);
            settingsMenu.AddSubItem("_Camera_Settings", OnSettingsCaptureSettings, () => proj != null);


            settingsMenu.AddSubItem("_Camera_Properties", OnSettingsCameraProperties, () => proj != null);
            ZuMenuItem liveVideoMenu = new ZuMenuItem("_Show_Live_Video", () => proj != null);
            // The three live-video items take their fields directly, so they use the delegates
            // assigned before the last Setup; their second lambdas each compare LiveVideoMode to
            // one value.
            liveVideoMenu.AddSubItem("_After_last_captured_frame", OnSettingsLiveVideoAfterLastCapturedFrame, () => proj != null,()=>intf.LiveVideoMode==InterfaceSettings.DisplayLiveVideoMode.BeyondLastFrameOfAnimation);
            liveVideoMenu.AddSubItem("_Over_every_frame", OnSettingsLiveVideoOverEveryFrame, () => proj != null, () => intf.LiveVideoMode == InterfaceSettings.DisplayLiveVideoMode.OverEveryFrame);
            liveVideoMenu.AddSubItem("_Don't_show_live_video", OnSettingsLiveVideoDontShowLiveVideo, ()=>proj!=null,()=>intf.LiveVideoMode== InterfaceSettings.DisplayLiveVideoMode.DoNotShow);
            
            settingsMenu.AddSubItem(liveVideoMenu);
            settingsMenu.AddSubItem("_Grid_Setup", OnSettingsGridSetup, () => proj != null);
            // Short-cut key configuration has no project test.
            settingsMenu.AddSubItem("_Confgure_Short-cut_keys", OnSettingsConfigureShortCutKeys);


            settingsMenu.AddSeparator();
            // The second lambda tests proj before intf.bMute, so it returns false rather than
            // reading the flag when no project is loaded.
            settingsMenu.AddSubItem("_Mute_audio", ShortCutKeyActions.ToggleMute,
                () =>
                {
                    if (OnSettingsMute!= null)
                    {
                        OnSettingsMute();
                    }
                },
                () => proj != null,
                () => proj != null && intf.bMute 
                 );
            // Like Mute, this pairs a shortcut with a project test and a second lambda that reads
            // the current flag.
            settingsMenu.AddSubItem("_Loop_playback",ShortCutKeyActions.ToggleLoop,
                () =>
                {
                    if (OnLoop !=null)
                    {
                        OnLoop();
                    }
                },
                () => proj != null,
                () => proj != null && intf.LoopPlayback
                 );



            menuItems.Add(settingsMenu);


            // Each Titles item forwards to a private field set from the project, so all five do
            // nothing while those fields are null.
            ZuMenuItem titlesMenu = new ZuMenuItem("Titles", null);

            titlesMenu.AddSubItem("_Add_beginning_titles", () =>
            {
                if (OnTitlesAddBeginningTitles != null)
                {
                    OnTitlesAddBeginningTitles();
                }
            }, () => proj != null);
            titlesMenu.AddSubItem("_Add_end_credit", () =>
            {
                if (OnTitlesAddEndCredits != null)
                {
                    OnTitlesAddEndCredits();
                }
            }, () => proj != null);
            titlesMenu.AddSubItem("_Insert_subtitles", () =>
            {
                if (OnTitlesInsertSubTitles != null)
                {
                    OnTitlesInsertSubTitles();
                }
            }, () => proj != null);
            titlesMenu.AddSubItem("Overlay text", () =>
            {
                if (OnTitlesOverlayText != null)
                {
                    OnTitlesOverlayText();
                }
            }, () => proj != null);

            titlesMenu.AddSubItem("_Overlay_speechbubles", () =>
            {
                if (OnTitlesOverlaySpeechBubbles != null)
                {
                    OnTitlesOverlaySpeechBubbles();
                }
            },
            () => proj != null
            );

            menuItems.Add(titlesMenu);



            // Help items take the public fields directly and have no project test.
            ZuMenuItem helpMenu = new ZuMenuItem("Help", null);

            helpMenu.AddSubItem("_Help_Overlay", ShortCutKeyActions.Help,OnHelpManual);
            helpMenu.AddSubItem("_Tutorial_Video", OnHelpTutorialVideo);
            helpMenu.AddSubItem("_Enter_Upgrade_Code", OnHelpUpgradeCode);
            helpMenu.AddSubItem("_Check_for_updates", OnHelpCheckForUpdates);
            helpMenu.AddSubItem("Email Error Log to Support", OnHelpEmailErrorLog);
            helpMenu.AddSubItem("_About_PrideNix", OnHelpAbout);

            // Help is added last, so it is the final entry in MenuItems.
            menuItems.Add(helpMenu);

        }



    }
}

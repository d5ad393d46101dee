/*
 * Declares the enumerations the program shares for selection, resize, fill and drawing modes, film
 * refresh, import and paste placement, playback, shortcut keys, timeline tracks and user actions,
 * fades, trimming and undo, plus a serializable struct holding two sound file names. Most enums
 * start with a None or first member equal to zero, so a default-initialized field takes that
 * value; UndoActionType is the only one marked as flags.
 */
using System;

namespace BeldaRex
{
    /// <summary>
    /// Members carry no explicit values, so they are numbered 0 to 3 in declaration order and
    /// reordering them changes each number.
    /// </summary>
    public enum TimeLineObjectSelectionModes
    {
        Single,
        ConsectuiveGroup,
        IndivudalGroup,
        ContextSelect
    }
    

  
    /// <summary>
    /// Explicit values 0 and 1 keep the numbers fixed, and PrintableCharacter is also the default
    /// value.
    /// </summary>
    public enum ShortCutKeyCodeType
    {PrintableCharacter=0,CommandKey=1};

  


    public enum ResizeModes
    {
        None,
        N,
        S,
        E,
        W,
        NE,
        NW,
        SW,
        SE
    }

    public enum ColorFillMode
    {
        None=0,
        Solid=1,
        LinearGradient=2,
        RadialGradient=3,
        Image=4
        
    }

    public enum DrawingSelectionMode
    {
        None =0,        
        Rectangle=1,
                Lasso= 2,
        Magic=3        
    }

    public enum RefreshFilmViewMode
    {
        AllLayers =0,
        SelectionOnly =1, 
        Grid =2, 
        DrawingOnly =3 ,
        LiveViewOnly=4
    }






    public enum ImportPos
    {
        EndOfAnimation = 0,
        CurPosition = 1
    }

    public enum PasteLocation
    {
        Before = 0,
        After = 1,
        AfterEachFrame = 2,
        AtEnd = 3
    }

    public enum PlayAction
    {
        FromCursor = 0,
        FromStart = 1,
        LastXFrames = 2
    }


	internal enum TimelineTrackType
	{
		TopBar=0,
		Titles=1,
		Video=2,
		Audio=3
	}

    

    
    /// <summary>
    /// Every member has an explicit value running from 0 to 49 without gaps, so a new action
    /// appended as 50 leaves the existing numbers unchanged; the trailing comma after Help is legal
    /// C#.
    /// </summary>
    public enum ShortCutKeyActions
    {
        None=0,
        StepForward=1,
        StepBackwards=2,
        Play=3,
        Take1Frames=4,
        Take2Frames = 5,
        Take3Frames = 6,
        Take4Frames = 7,
        Take5Frames = 8,
        Take6Frames = 9,
        Take7Frames = 10,
        Take8Frames = 11,
        Take9Frames = 12,
        GotoFirstFrame = 13,
        GotoLastFrame = 14,
        DeleteSelectedObjects = 15,
        DeleteSingleFrame = 16,
        ToggleLoop =17,
        ToggleMute =18,
        IncreaseTrans =19,
        DecreaseTrans = 20,
        IncreaseFrameRate = 21, 
        DecreaseFrameRate = 22,
        PreviewPlayBack =23,
        PreviewLoop =24,
        TakeSingleFrame = 25,
        Save = 26,
        Undo = 27,
        CopyFrames = 28,
        CutFrames = 29,
        Redo = 30,
        PasteFrames = 31,
        PasteFramesSpecial = 32,
        SelectAll =33,
        FullScreen =34,
        UpVideoTrack =35,
        DownVideoTrack =36,
        DeleteSelectedArea = 37,
        CutSelectedArea = 38,
        CopySelectedArea = 39,
        PasteSelectedArea = 40,
        ClearSelection = 41,
        CopyDrawingLayerToNextFrame = 42,  // copy the current drawing layer to the current frame + 1
                
        NudgeSelectionUp = 43,
        NudgeSelectionDown =44,
        NudgeSelectionLeft = 45,
        NudgeSelectionRight =46,
        New = 47,
        Open = 48,
        Help = 49,


    }



    /// <summary>
    /// Numbering starts at 1, so default(ShortCutKeyModes) is 0, a value with no named member,
    /// until a field is assigned Standard or AreaSelected.
    /// </summary>
    public enum ShortCutKeyModes
    {
        Standard=1,
        AreaSelected=2
    }

    public enum TimeLineState
    {
        ZoomedIn=0,
        ZoomedOut=1
        
    }

    internal enum FadeDirection
    {
        None=0,
        FadeIn=1,
        FadeOut=2
    }

    internal enum TrimGrabMode
    {
        None,
        Start,
        End
    }




    /// <summary>
    /// Values are implicit, starting with None at 0, so inserting a member in the middle shifts the
    /// numbers of all that follow.
    /// </summary>
    internal enum TimelineUserAction
    {
        None, SoundDropping,PressDownOnSound, TrimmingSoundStart,
        TrimmingSoundEnd, TrimmingClipEnd, TrimmingClipStart,
        PressDownOnClip, DraggingClip,DraggingFrames, DraggingExistingSound,DraggingTitle,
        DraggingTimelineObject, PressDownOnFrame, MovingPlayCursor, TitleEndChanging,
        TitleStartChanging, PressDownOnTitle, VideoFadeInChanging, VideoFadeOutChanging, FadeDropping,
        SoundFadeInChanging, SoundFadeOutChanging, TitleFadeInChanging, TitleFadeOutChanging,
        SoundVolumeChanging, PressDownOnVideoHeaders, PressDownOnAudioHeaders, DraggingVideoTrack,
        DraggingAudioTrack, ResizingVideoTrack, ResizingSoundTrack, PressDownOnNothing, DrawingSelectionRect
    }

    internal enum TimeLineObjectsActions
    {
        None,Dragging,StopDragging,PasteFromCopy,PasteFromCut
    }


    /// <summary>
    /// Each value is a single bit, so categories combine with bitwise OR: EditFrames | Drawing is
    /// 0x011, and (value &amp; Drawing) != 0 tests for one; None is the empty set.
    /// </summary>
    [Flags]
    public enum UndoActionType
    {
        None = 0x0,
        EditFrames = 0x001,
        EditSounds = 0x002,
        EditTitles = 0x004,
        EditClips= 0x008,
        Drawing = 0x010,
        Selection = 0x020,
        DrawingMultiEdit = 0x040,
        VideoTracks = 0x080,
        CapturedImageMultiEdit = 0x100,
        CapturedImage = 0x200,
        DrawingLayerCopy = 0x400,
        FrameRate=0x800
    }

    public enum UndoRedoType
    {
        Undo,Redo
    }
    /// <summary>
    /// [Serializable] lets runtime serializers write this struct's two public string fields; as a
    /// struct it is copied on assignment.
    /// </summary>
    [Serializable]
    struct SndInfo
    {
        public string OrignalFileName;
        public string ActiveFilename;
    }


}

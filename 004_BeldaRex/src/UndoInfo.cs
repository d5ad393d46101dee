using System;

namespace BeldaRex
{
    /// <summary>
    /// One entry of the project's undo and redo lists: which parts of the project the edit saved
    /// (Action), its menu text, and the frame, video track and frame rate to return to.
    /// </summary>
    internal class UndoInfo
    {
        public UndoActionType Action;
        public string description;
        public int CurrentIndx;
        public Guid CurrentVideoTrackID;
        public double FrameRate;
    }
}

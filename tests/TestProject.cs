using System.Reflection;
using BeldaRex;

namespace Tests
{
    /// <summary>
    /// A project made in memory for the tests. On mono it can't be made the program's way
    /// (Zu3DProject.NewProject needs shlwapi.dll and a WPF colour): it is the public
    /// constructor's, given settings (no saving on change) and, through reflection, the sound
    /// manager and video track list that playback, capture and the track edits read.
    /// </summary>
    static class TestProject
    {
        public static Zu3DProject Create()
        {
            ZuVideoTrackList tracks;
            return Create(out tracks);
        }

        public static Zu3DProject Create(out ZuVideoTrackList tracks)
        {
            var p = new Zu3DProject { TheInterfaceSettings = new InterfaceSettings { AutoSaveProjectOnChange = false } };
            tracks = new ZuVideoTrackList(true, p);
            Set(p, "activeSounds", new ZuSoundManager(p));
            Set(p, "VideoTracks", tracks);
            return p;
        }

        static void Set(Zu3DProject p, string field, object value)
        {
            typeof(Zu3DProject).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(p, value);
        }
    }
}

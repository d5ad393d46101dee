using System.Windows.Input;
using BeldaRex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A key press as MainWindow.OnKeyDown passes it on: the shortcut list finds the key's action
    /// for the project's mode, and CarryOutKeyDownAction carries it out. The frame-rate keys are
    /// not reached here: SetFrameRate names its undo entry through LocalizeTools, whose string
    /// table is a resource of the program (the test host has none); nor are the area-selection
    /// keys, which need a selection (WPF paths).
    /// </summary>
    public class KeyActionTests
    {
        static string Press(Zu3DProject p, char character, Key key, bool shift, bool ctrl)
        {
            var keys = new ZuShortCutKeysList();
            keys.Init();
            return p.CarryOutKeyDownAction(keys.FindKey(character, (int)key, shift, ctrl, p.CurrentShortCutKeyMode));
        }

        [Fact]
        public void ShiftSpacePlaysThePreview()
        {
            var p = TestProject.Create();
            Assert.Null(Press(p, '\0', Key.Space, true, false));
            Assert.True(p.IsPlaying);
        }
    }
}

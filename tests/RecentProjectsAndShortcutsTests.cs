/*
 * Checks two pieces of app state: the recent-projects list that ZuLastOpenProjects saves as a JSON
 * string array, and the default shortcut table of ZuShortCutKeysList. The list tests point
 * XDG_CONFIG_HOME at a random temp folder in the constructor and restore the old value in Dispose,
 * then read the written file back with Json.NET. The shortcut tests build a fresh list through
 * Init and query it by key, two flags and mode.
 */
using System;
using System.IO;
using System.Windows.Input;
using BeldaRex;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    // The list lives under XDG_CONFIG_HOME (ApplicationData on mono), pointed at a temp folder,
    // and a broken list is logged to ErrorLog's file: so these run with the ErrorLog tests.
    [Collection("ErrorLog")]
    public class LastOpenProjectsTests : IDisposable
    {
        /// <summary>
        /// A random name gives each test instance its own config folder; Dispose deletes it
        /// recursively along with anything written under it.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Saved before the constructor overwrites it; if it was unset this is null, and setting
        /// null back in Dispose removes the variable again.
        /// </summary>
        readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public LastOpenProjectsTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Where the list is expected to land: a PrideNix subfolder of the redirected config
        /// folder.
        /// </summary>
        string ListFile { get { return Path.Combine(dir, "PrideNix", "LastOpenProjects.json"); } }

        [Fact]
        public void ReopenedProjectMovesToTheTopOnce()
        {
            ZuLastOpenProjects.AddProjectFile(@"C:\Films\a.z3dm");
            ZuLastOpenProjects.AddProjectFile(@"C:\Films\b.z3dm");
            // Differs from the first path only in letter case, so the entry should move to the
            // front once, keeping the newest spelling: two entries, not three.
            ZuLastOpenProjects.AddProjectFile(@"C:\FILMS\A.z3dm");

            Assert.Equal(new[] { @"C:\FILMS\A.z3dm", @"C:\Films\b.z3dm" },
                JsonConvert.DeserializeObject<string[]>(File.ReadAllText(ListFile)));
        }

        [Fact]
        public void BrokenListStartsAfresh()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ListFile));
            // Unparseable JSON; adding a project should discard it rather than throw.
            File.WriteAllText(ListFile, "{ not a list");

            ZuLastOpenProjects.AddProjectFile(@"C:\Films\c.z3dm");

            Assert.Equal(new[] { @"C:\Films\c.z3dm" }, JsonConvert.DeserializeObject<string[]>(File.ReadAllText(ListFile)));
        }
    }

    public class ShortCutKeysTests
    {
        /// <summary>
        /// A new list has no bindings until Init fills in the defaults.
        /// </summary>
        static ZuShortCutKeysList Defaults()
        {
            var keys = new ZuShortCutKeysList();
            keys.Init();
            return keys;
        }

        [Fact]
        public void KeyPressFindsItsActionForModifiersAndMode()
        {
            var keys = Defaults();
            // One key maps to different actions by flags and mode: setting the first flag gives a
            // layer copy, and AreaSelected mode gives a nudge instead of a step.
            Assert.Equal(ShortCutKeyActions.StepForward, keys.FindKey('\0', (int)Key.Right, false, false, ShortCutKeyModes.Standard).Action);
            Assert.Equal(ShortCutKeyActions.CopyDrawingLayerToNextFrame, keys.FindKey('\0', (int)Key.Right, true, false, ShortCutKeyModes.Standard).Action);
            Assert.Equal(ShortCutKeyActions.NudgeSelectionRight, keys.FindKey('\0', (int)Key.Right, false, false, ShortCutKeyModes.AreaSelected).Action);
            Assert.Equal(ShortCutKeyActions.PasteFrames, keys.FindKey('v', 0, false, true, ShortCutKeyModes.Standard).Action);
            // With both flags set there is no match, so the flags must equal a binding's flags
            // exactly, not merely include them.
            Assert.Null(keys.FindKey('v', 0, true, true, ShortCutKeyModes.Standard));
        }

        [Fact]
        public void ActionIsLabelledWithItsFirstBinding()
        {
            var keys = Defaults();
            // Labels are the modifier in capitals, a plus sign, then the key name.
            Assert.Equal("CTRL+Z", keys.KeyForAction(ShortCutKeyActions.Undo));
            Assert.Equal("SHIFT+Delete", keys.KeyForAction(ShortCutKeyActions.DeleteSelectedObjects));
            // A list that never ran Init has no bindings and answers null.
            Assert.Null(new ZuShortCutKeysList().KeyForAction(ShortCutKeyActions.Undo));
        }

        [Fact]
        public void SavedEmptyListLoadsAsTheDefaults()
        {
            // An empty saved array should still yield as many bindings as Init gives.
            var keys = JsonConvert.DeserializeObject<ZuShortCutKeysList>("[]");
            Assert.Equal(Defaults().Count, keys.Count);
        }
    }
}

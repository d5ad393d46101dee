/*
 * Holds the program's table of keyboard shortcuts: a list type that fills itself with a fixed
 * default set of bindings, and the entry type that stores one binding and tests a key press
 * against it. Each entry is either a printable character or a WPF Key code, plus Shift and
 * Ctrl/Command flags and the mode in which it applies. Lookup walks the list in order and takes
 * the first entry whose Match succeeds, so list order decides between entries with equal keys,
 * modifiers and mode. After deserialization an empty list is refilled with the defaults.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;
using System.Windows.Input;

namespace BeldaRex
{
    [ Serializable ]
    public class ZuShortCutKeysList : List<ZuShortCutKey>, ISerializable
    {
        public ZuShortCutKeysList()
        {

        }
        public ZuShortCutKeysList(IEnumerable<ZuShortCutKey> l) : base(l)
        {
            
        }
        /// <summary>
        /// Runs after the formatter has filled the list; when the restored list has no entries it
        /// gets the default bindings, so it is not left without shortcuts.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            if (Count == 0)
            {
                Init();
            }
        }
        public void Init()
        {
            SetupShortCutKeys();
        }
        /// <summary>
        /// Clear comes first so that calling this again replaces the table instead of appending a
        /// second copy of every binding. Entries built without a mode get Standard from the field
        /// initializer.
        /// </summary>
        public void SetupShortCutKeys()
        {
            Clear();

            Add(new ZuShortCutKey((int)Key.Right, ShortCutKeyActions.StepForward));
            Add(new ZuShortCutKey((int)Key.Left, ShortCutKeyActions.StepBackwards));
            Add(new ZuShortCutKey((int)Key.Space, ShortCutKeyActions.Play));
            Add(new ZuShortCutKey((int)Key.Enter, false, true, ShortCutKeyActions.TakeSingleFrame));
            Add(new ZuShortCutKey((int)Key.Home, ShortCutKeyActions.GotoFirstFrame));
            Add(new ZuShortCutKey((int)Key.End, ShortCutKeyActions.GotoLastFrame));
            Add(new ZuShortCutKey((int)Key.D1, ShortCutKeyActions.Take1Frames));
            Add(new ZuShortCutKey((int)Key.D2, ShortCutKeyActions.Take2Frames));
            Add(new ZuShortCutKey((int)Key.D3, ShortCutKeyActions.Take3Frames));
            Add(new ZuShortCutKey((int)Key.D4, ShortCutKeyActions.Take4Frames));
            Add(new ZuShortCutKey((int)Key.D5, ShortCutKeyActions.Take5Frames));
            Add(new ZuShortCutKey((int)Key.D6, ShortCutKeyActions.Take6Frames));
            Add(new ZuShortCutKey((int)Key.D7, ShortCutKeyActions.Take7Frames));
            Add(new ZuShortCutKey((int)Key.D8, ShortCutKeyActions.Take8Frames));
            Add(new ZuShortCutKey((int)Key.D9, ShortCutKeyActions.Take9Frames));
            Add(new ZuShortCutKey((int)Key.Delete, false, false, ShortCutKeyActions.DeleteSingleFrame,ShortCutKeyModes.Standard));
            Add(new ZuShortCutKey((int)Key.Delete, true, false, ShortCutKeyActions.DeleteSelectedObjects, ShortCutKeyModes.Standard));
            // Differs from the plain Right entry only by the Shift flag, which Match compares
            // exactly: Right alone steps forward, Shift+Right copies the drawing layer.
            Add(new ZuShortCutKey((int)Key.Right,true , false, ShortCutKeyActions.CopyDrawingLayerToNextFrame));
            Add(new ZuShortCutKey('l', false, true, ShortCutKeyActions.ToggleLoop));
            Add(new ZuShortCutKey('m', false, true, ShortCutKeyActions.ToggleMute));
            Add(new ZuShortCutKey((int)Key.Up, ShortCutKeyActions.UpVideoTrack));
            Add(new ZuShortCutKey((int)Key.Down, ShortCutKeyActions.DownVideoTrack));

            // These reuse the arrow keys of the Standard entries above; since Match requires equal
            // modes, in AreaSelected mode a plain Up finds NudgeSelectionUp and the UpVideoTrack
            // entry is passed over.
            Add(new ZuShortCutKey((int)Key.Up, false, false, ShortCutKeyActions.NudgeSelectionUp, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey((int)Key.Down, false, false, ShortCutKeyActions.NudgeSelectionDown, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey((int)Key.Left, false, false, ShortCutKeyActions.NudgeSelectionLeft, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey((int)Key.Right, false, false, ShortCutKeyActions.NudgeSelectionRight, ShortCutKeyModes.AreaSelected));

            // Character entries compare the exact char, so '+' matches only when the caller passes
            // '+' as the character.
            Add(new ZuShortCutKey('-', ShortCutKeyActions.DecreaseFrameRate));
            Add(new ZuShortCutKey('+', ShortCutKeyActions.IncreaseFrameRate));

            Add(new ZuShortCutKey((int)Key.Space, true, false, ShortCutKeyActions.PreviewPlayBack));
            // Match is case-sensitive: an unmodified 'L' selects PreviewLoop, while Ctrl with 'l'
            // selects ToggleLoop.
            Add(new ZuShortCutKey('L', false, false, ShortCutKeyActions.PreviewLoop));
            Add(new ZuShortCutKey('s', false, true, ShortCutKeyActions.Save));
            Add(new ZuShortCutKey('n', false, true, ShortCutKeyActions.New));
            Add(new ZuShortCutKey('o', false, true, ShortCutKeyActions.Open));
            Add(new ZuShortCutKey('z', false, true, ShortCutKeyActions.Undo));
            Add(new ZuShortCutKey('c', false, true, ShortCutKeyActions.CopyFrames, ShortCutKeyModes.Standard));
            Add(new ZuShortCutKey('x', false, true, ShortCutKeyActions.CutFrames, ShortCutKeyModes.Standard));
            Add(new ZuShortCutKey('y', false, true, ShortCutKeyActions.Redo));
            Add(new ZuShortCutKey('v', false, true, ShortCutKeyActions.PasteFrames, ShortCutKeyModes.Standard));
            Add(new ZuShortCutKey('v', false, true, ShortCutKeyActions.PasteFramesSpecial, ShortCutKeyModes.Standard));
            Add(new ZuShortCutKey('a', false, true, ShortCutKeyActions.SelectAll));
            Add(new ZuShortCutKey((int)Key.F11, ShortCutKeyActions.FullScreen));
            Add(new ZuShortCutKey((int)Key.F1, ShortCutKeyActions.Help));

            // Area-mode versions of Delete and the Ctrl+X, C and V keys; the Standard entries with
            // the same keys stay in the list and are found only when the caller's mode is
            // Standard.
            Add(new ZuShortCutKey((int)Key.Delete, false, false, ShortCutKeyActions.DeleteSelectedArea, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey('x', false, true, ShortCutKeyActions.CutSelectedArea, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey('c', false, true, ShortCutKeyActions.CopySelectedArea, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey('v', false, true, ShortCutKeyActions.PasteSelectedArea, ShortCutKeyModes.AreaSelected));
            Add(new ZuShortCutKey((int)Key.Escape, false, false, ShortCutKeyActions.ClearSelection, ShortCutKeyModes.AreaSelected));
        }

        /// <summary>
        /// Any serializer that calls GetObjectData gets NotSupportedException instead of data.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// One binding. The public fields carry the state and each property only reads one back;
    /// keyType decides whether keyCode or characterCode is the meaningful key, and the other stays
    /// at its default, 0 or '\0'.
    /// </summary>
    public class ZuShortCutKey
    {
        public ShortCutKeyCodeType keyType;
        public ShortCutKeyCodeType KeyType
        {
            get
            {
                return (keyType);
            }

        }
        public char characterCode;
        public char Character
        {
            get
            {
                return (characterCode);
            }
        }
        public bool controlorcommand;
        public bool CtrlOrCommand
        {
            get
            {
                return (controlorcommand);
            }
        }
        public bool shift;
        public bool Shift
        {
            get
            {
                return (shift);
            }
        }
        public int keyCode;
        public int KeyCode
        {
            get
            {
                return (keyCode);
            }
        }
        public ShortCutKeyModes ShortCutKeyMode
        {
            get
            {
                return (shortCutKeyMode);
            }
        }

        public ShortCutKeyActions action;
        public ShortCutKeyActions Action
        {
            get
            {
                return (action);
            }
        }
        /// <summary>
        /// Builds a resource key from "sk" and the enum member name, so Play becomes "skPlay", and
        /// passes it to LocalizeTools.GetString.
        /// </summary>
        public string ActionDescription
        {
            get
            {
                return LocalizeTools.GetString("sk" + action.ToString());
            }
        }
        public string ModeDescription
        {
            get
            {
                return LocalizeTools.GetString("sk" + shortCutKeyMode.ToString());
            }
        }
        /// <summary>
        /// Modifiers come first in the order CTRL then SHIFT: Ctrl with 's' gives "CTRL+S", and
        /// Shift with Key.Space gives "SHIFT+Space". Character keys are upper-cased, and command
        /// keys use the Key enum member name.
        /// </summary>
        public string KeyPressDescription
        {
            get
            {
                string s = "";
                
                
                if (CtrlOrCommand)
                {
                    s += "CTRL+";
                }
                if (Shift)
                {
                    s += "SHIFT+";
                }
                if (KeyType == ShortCutKeyCodeType.PrintableCharacter)
                {
                    s += Character.ToString().ToUpper();
                }
                else
                {
                    s += ((Key)KeyCode).ToString();
                }

                return (s);
            }
        }

        public ShortCutKeyModes shortCutKeyMode = ShortCutKeyModes.Standard;
        public ZuShortCutKey()
        {

        }
        /// <summary>
        /// Overloads taking a char mark the entry as PrintableCharacter, and those taking an int
        /// mark it as CommandKey; a char literal such as 'l' picks the char overload, so callers
        /// must cast Key values to int.
        /// </summary>
        public ZuShortCutKey(char character, ShortCutKeyActions action)
        {
            characterCode = character;
            this.action = action;
            
            keyType = ShortCutKeyCodeType.PrintableCharacter;
        }
        public ZuShortCutKey(int keyCode, ShortCutKeyActions action)
        {
            this.keyCode = keyCode;
            this.action = action;
            keyType = ShortCutKeyCodeType.CommandKey;
        }
        public ZuShortCutKey(char character, bool shift, bool ctrlComm, ShortCutKeyActions action)
        {
            characterCode = character;
            controlorcommand = ctrlComm;
            this.shift = shift;
            this.action = action;
            keyType = ShortCutKeyCodeType.PrintableCharacter;
        }
        public ZuShortCutKey(int keyCode, bool shift, bool ctrlComm, ShortCutKeyActions action)
        {
            this.keyCode = keyCode;
            controlorcommand = ctrlComm;
            this.shift = shift;
            this.action = action;
            keyType = ShortCutKeyCodeType.CommandKey;
        }
        public ZuShortCutKey(char character, bool shift, bool ctrlComm, ShortCutKeyActions action, ShortCutKeyModes mode)
        {
            characterCode = character;
            controlorcommand = ctrlComm;
            this.shift = shift;
            this.action = action;
            this.shortCutKeyMode = mode;
            keyType = ShortCutKeyCodeType.PrintableCharacter;
        }
        public ZuShortCutKey(int keyCode, bool shift, bool ctrlComm, ShortCutKeyActions action, ShortCutKeyModes mode)
        {
            this.keyCode = keyCode;
            controlorcommand = ctrlComm;
            this.shift = shift;
            this.action = action;
            this.shortCutKeyMode = mode;
            keyType = ShortCutKeyCodeType.CommandKey;
        }
        /// <summary>
        /// Returns the character's numeric value; for CommandKey entries characterCode is unset, so
        /// this is 0 rather than the key code.
        /// </summary>
        public int KeyValue
        {
            get
            {
                return (Character);
            }
        }
        /// <summary>
        /// Shift, Ctrl/Command and mode must all equal the entry's own before the key is compared
        /// at all: keyCode for CommandKey entries and character for PrintableCharacter ones, with
        /// the other argument ignored. For example, ('s', any code, false, true, Standard) matches
        /// the Save entry, while the same press with shift true fails it.
        /// </summary>
        public bool Match(char character,int keyCode, bool shift, bool commandOrCtrl, ShortCutKeyModes mode)
        {
            if (shift == this.shift && commandOrCtrl == controlorcommand && ShortCutKeyMode == mode)
            {
                if (KeyType == ShortCutKeyCodeType.CommandKey)
                {
                    if (this.keyCode == keyCode)
                    {
                        return (true);
                    }
                }
                else
                {
                    if (KeyType == ShortCutKeyCodeType.PrintableCharacter)
                    {
                        if (Character == character)
                        {
                            return (true);
                        }
                    }
                }
            }

            return(false);
        }
    }
}

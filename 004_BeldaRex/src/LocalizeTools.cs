/*
 * Loads translated UI text from a CSV embedded in the entry assembly, looks it up for callers, and
 * serves cached UI images. The static constructor sets the default resource root and fills
 * localisedStrings before any member of the class is used. GetString tries the caller's text as a
 * key first, then a key derived from that text, and otherwise returns the text unchanged. Every
 * image property goes through getImage. getImage caches by the requested file name and prefers a
 * culture-specific file over the plain one. CSVFileToDataTable is a standalone parser that does
 * not touch the shared dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.IO;
using LumenWorks.Framework.IO.Csv;
using BrataTia;

namespace BeldaRex {
	public class LocalizeTools {
		/// <summary>
		/// Root that getImage combines with "Images" and the file name. Changing it affects only
		/// images not yet cached, because cache entries are keyed by file name alone.
		/// </summary>
		public static string pathToResources = null;
		/// <summary>
		/// Cache keyed by the file name as passed to getImage. A failed load is stored as null, and
		/// later requests then get that null straight from the cache.
		/// </summary>
		static Dictionary<string, ZuImage> imagesList = new Dictionary<string, ZuImage>();

		static Dictionary<string, string> localisedStrings = new Dictionary<string, string>();
		/// <summary>
		/// SaveUsedStrings writes out the entries of this dictionary.
		/// </summary>
		static Dictionary<string, string> usedLocalisedStrings = new Dictionary<string,string>();
		const string usedStringsFile = @"C:\UsedStrings.CSV";
		/// <summary>
		/// Filled lazily by IsDefaultCulture; null means not yet computed.
		/// </summary>
		static bool? isDefaultCulture = null;

		public static string PathToResources {
			get {
				return LocalizeTools.pathToResources;
			}
			set {
				LocalizeTools.pathToResources = value;
			}
		}

		/// <summary>
		/// Runs once, before the first use of any static member. Because of this, the string table
		/// is already loaded when GetString is first called.
		/// </summary>
		static LocalizeTools() {
			pathToResources = "pack://application:,,,/Resources/";
			
			LoadStrings();
		}

		/// <summary>
		/// strings for localization, file 'strings.csv'
		/// </summary>
		static void LoadStrings() {
			// In a design-time session the method returns early. The table stays as the empty
			// dictionary from the field initializer, so GetString hands back the caller's text.
			if (Assembly.GetExecutingAssembly().Location.Contains("VisualStudio"))
			{
				//	this is a design time session 
				//	we don't need strings
                return;
			}

            localisedStrings = new Dictionary<string, string>();
            
            Uri resourceLocater = new Uri("Zu3D;component/Localise/strings.csv", UriKind.Relative);

            // The CSV is read from the entry assembly's manifest resources under this exact name.
            using (TextReader reader = new StreamReader(Assembly.GetEntryAssembly().GetManifestResourceStream("Zu3D.Resources.Localise.strings.csv")))
            {
                // The true argument tells CsvReader that the first record is a header row, so
                // GetFieldHeaders returns the column names.
                using (CsvReader dump = new CsvReader(reader, true))
                {
                    int fieldCount = dump.FieldCount;
                    string[] headers = dump.GetFieldHeaders();
                    string cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
                    // Column 1 is the fallback text column; column 0 holds the key.
                    int fieldForCulture = 1;
                    for (int i = 0; i < headers.Length; i++)
                    {
                        // The first header that appears anywhere in the culture name picks the
                        // column. For example, headers "key,en,fr" with culture "fr-FR" select
                        // index 2. A header "fr" therefore also matches "fr-CA".
                        if (cultureName.Contains(headers[i]))
                        {
                            fieldForCulture = i;
                            break;
                        }
                    }
                    while (dump.ReadNextRecord())
                    {
                        if (fieldCount > 0)
                        {
                            // all data is based in column 1
                            string key = dump[0];
                            string val = null;
                            // The culture column is used only when the record has that column and
                            // its cell holds non-whitespace text; otherwise the text falls back to
                            // column 1.
                            if (fieldCount > fieldForCulture && !string.IsNullOrWhiteSpace(dump[fieldForCulture]))
                                val = dump[fieldForCulture];
                            if(val==null && fieldCount>1)
                                val = dump[1];
                            
                            // Rows with no usable text are left out, and GetString then returns
                            // the caller's text. For a duplicate key the first usable row is
                            // kept.
                            if(!string.IsNullOrWhiteSpace(val) && !localisedStrings.ContainsKey(key))
                                localisedStrings.Add(key, val);
                        }
                    }
                }
            }
		}

		/// <summary>
		/// Each physical line is one record and the first line supplies the column names.
		/// DataColumnCollection.Add throws DuplicateNameException if two header fields are equal.
		/// </summary>
		public static System.Data.DataTable CSVFileToDataTable(string filename) {
			//Create a dummy DataTable
			string line = null;
            int rowCounter = 0;
            System.Data.DataTable oDataTable = new System.Data.DataTable();

            //Open the CSV file
            using (System.IO.StreamReader oStreamReader = System.IO.File.OpenText(filename))
            {
                while ((line = oStreamReader.ReadLine()) != null)
                {
                    //Comma is the separator, this is where the parsing will happen
                    bool isBetweenQuotes = false;
                    // Doubled quotes are first masked as "###", then commas inside quotes are
                    // masked as '^', so that Split breaks only on real separators. For example,
                    // a,"b,c","say ""hi""" becomes the fields a, b,c and say "hi".
                    char[] charsInLine = line.Replace("\"\"", "###").ToCharArray();
                    for (int i = 0; i < charsInLine.Length; i++)
                    {
                        // Each quote character toggles the in-quotes state. The doubled quotes
                        // were already masked at this point, so they do not toggle it.
                        if (charsInLine[i] == '\"')
                            isBetweenQuotes = !isBetweenQuotes;
                        if (isBetweenQuotes && charsInLine[i] == ',')
                            charsInLine[i] = '^';
                    }
                    string[] oValues = new string(charsInLine).Split(new Char[] { Convert.ToChar(",") });
                    if (oValues.Length > 0)
                    {
                        for (int i = 0; i < oValues.Length; i++)
                        {
                            // Masking is undone in the reverse order. The '^' marks become commas,
                            // the remaining quote characters are removed, and "###" becomes a
                            // literal quote.
                            string correctString = oValues[i].Replace('^', ',');
                            correctString = correctString.Replace("\"", "");
                            correctString = correctString.Replace("###", "\"");
                            oValues[i] = correctString;
                        }
                        //we are still reading the header; add columns to the system.data.datatable
                        if (rowCounter == 0)
                        {
                            foreach (string columnName in oValues)
                                oDataTable.Columns.Add(new System.Data.DataColumn(columnName));
                            rowCounter++;
                        }
                        else
                        {
                            // if we are reading the body
                            if (oValues.Length == oDataTable.Columns.Count)
                            {
                                System.Data.DataRow dr = oDataTable.NewRow();
                                dr.ItemArray = oValues;
                                oDataTable.Rows.Add(dr);
                            }
                        }
                    }
                }
            }
			return oDataTable;
		}
        /// <summary>
        /// if string exists in the string list then return String from the string list
        /// </summary>
        /// <param name="keyOrText"></param>
        /// <returns></returns>
		public static string GetString(string keyOrText) {
			// The initializer sets the field and LoadStrings assigns a new dictionary, so the
			// field does not become null after construction.
			if (localisedStrings == null) return keyOrText;
			string str = keyOrText, key = keyOrText; ;
			if (localisedStrings.ContainsKey(key)) {
				str = localisedStrings[key];
			} else {
				// This runs only when the text itself is not a key, and keyFromText builds the key
				// the CSV may use for it. If neither key exists, str still holds the original
				// text.
				key = keyFromText(keyOrText);
				if (localisedStrings.ContainsKey(key)) {
					str = localisedStrings[key];
				}
			}
			return str;
		}


		/// <summary>
		/// create a new string key based on keyOrText
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		static string keyFromText(string text) {
			// The key is the text with spaces removed, cut to 10 characters, followed by the sum
			// of the char codes of the original text, spaces included. For example, "Hello World"
			// gives "HelloWorld" plus 500 + 32 + 520 = 1052, so the key is "HelloWorld1052".
			string key = text.Replace(" ", "");
			if (key.Length > 10)
				key = key.Substring(0, 10);
			int x = 0;
			foreach (char c in text) {
				x += (int)c;
			}
			return key + x.ToString();
		}

		public static void SaveUsedStrings() {
			// CreateText truncates or creates the file, so each call replaces its earlier
			// contents.
			using (StreamWriter sw = System.IO.File.CreateText(usedStringsFile)) {
				foreach (var k in usedLocalisedStrings) {
					// Each line is the bare key, a comma, and the value in quotes with inner
					// quotes doubled. This is the escaping that CSVFileToDataTable unmasks.
					sw.WriteLine(k.Key + ',' + '"' + k.Value.Replace("\"", "\"\"") + '"');
				}
			}
		}


		#region IMAGES
		/// <summary>
		/// Every image getter calls getImage on each access. After the first load, the cache
		/// returns the same ZuImage reference, or the same cached null. Names containing a
		/// backslash address subfolders under Images.
		/// </summary>
		public static ZuImage VideoTrackIcon {
			get { return LocalizeTools.getImage("VideoTrackIcon.png"); }
		}
		public static ZuImage SelVideoTrackIcon {
			get { return LocalizeTools.getImage("SelVideoTrackIcon.png");}
		}

		public static ZuImage AudioTrackIcon {
			get { return LocalizeTools.getImage("AudioTrackIcon.png");}
		}
		public static ZuImage TitleTrackIcon {
			get { return LocalizeTools.getImage("TitleTrackIcon.png");}
		}
		public static ZuImage TimelineSlider {
			get { return LocalizeTools.getImage("timelineslide.png");}
		}
		public static ZuImage ClipTrimLeft {
			get { return LocalizeTools.getImage("cliptrim_left.png");}
		}
		public static ZuImage ClipTrimRight {
			get { return LocalizeTools.getImage("cliptrim_right.png");}
		}
		public static ZuImage DoubleArrows {
			get { return LocalizeTools.getImage("doublearrows.png");}
		}
		public static ZuImage MusicalNote {
			get { return LocalizeTools.getImage("musicalnote.png");}
		}
		public static ZuImage TitlePresetStyles {
			get { return LocalizeTools.getImage("TitlePresetStyles.png");}
		}
		public static ZuImage TitlesAnimations {
			get { return LocalizeTools.getImage("TitlesAnimations.png");}
		}
		public static ZuImage TitlesCustomise {
			get { return LocalizeTools.getImage("TitlesCustomise.png");}
		}
		public static ZuImage TitlesFX {
			get { return LocalizeTools.getImage("TitlesFX.png");}
		}
		public static ZuImage TitlesSpeechBubble {
			get { return LocalizeTools.getImage("TitlesSpeechBubble.png");}
		}
		public static ZuImage TitleEffectFade {
			get { return LocalizeTools.getImage(@"TitleEffects\fade.png");}
		}
		public static ZuImage TitleEffectNone {
			get {return LocalizeTools.getImage(@"TitleEffects\none.png"); }
		}
		public static ZuImage TitleEffectSlideDown {
			get { return LocalizeTools.getImage(@"TitleEffects\slidedown.png");}
		}
		public static ZuImage TitleEffectSlideDownLeft {
			get { return LocalizeTools.getImage(@"TitleEffects\slidedownleft.png");}
		}
		public static ZuImage TitleEffectSlideDownRight {
			get { return LocalizeTools.getImage(@"TitleEffects\slidedownright.png");}
		}
		public static ZuImage TitleEffectSlideLeft {
			get { return LocalizeTools.getImage(@"TitleEffects\slideleft.png");}
		}
		public static ZuImage TitleEffectSlideRight {
			get { return LocalizeTools.getImage(@"TitleEffects\slideright.png");}
		}
		public static ZuImage TitleEffectSlideUp {
			get { return LocalizeTools.getImage(@"TitleEffects\slideup.png");}
		}
		public static ZuImage TitleEffectSlideUpLeft {
			get { return LocalizeTools.getImage(@"TitleEffects\slideupleft.png");}
		}
		public static ZuImage TitleEffectSlideUpRight {
			get { return LocalizeTools.getImage(@"TitleEffects\slideupright.png");}
		}
		public static ZuImage TitleEffectSpinIn {
			get { return LocalizeTools.getImage(@"TitleEffects\spinin.png");}
		}
		public static ZuImage TitleEffectSpinOut {
			get { return LocalizeTools.getImage(@"TitleEffects\spinout.png");}
		}
		public static ZuImage TitleEffectZoomIn {
			get { return LocalizeTools.getImage(@"TitleEffects\zoomin.png");}
		}
		public static ZuImage TitleEffectZoomOut {
			get { return LocalizeTools.getImage(@"TitleEffects\zoomout.png");}
		}
		public static ZuImage TitleColourPaletteIcon {
			get { return LocalizeTools.getImage("paintpalette_icon.png");}
		}
		public static ZuImage TitleBackgroundIcon {
			get { return LocalizeTools.getImage("background_icon.png");}
		}
		public static ZuImage AddChromaKeyLabel {
			get { return LocalizeTools.getImage("addChromaKey.png");}
		}
		public static ZuImage NoneBlack {
			get { return LocalizeTools.getImage("none-black.png");}
		}
		public static ZuImage BackBarIcon {
			get { return getImage("backbaricon2.png"); }
		}

		public static ZuImage CameraIcon {
			get { return getImage("camera.png"); }
		}
		public static ZuImage SmallCameraIcon {
			get { return getImage("smallcam.png"); }
		}
		public static ZuImage DisabledIcon {
			get { return getImage("disabled.png"); }
		}
		public static ZuImage DeleteFrameIcon {
			get { return getImage("delete_frame.png"); }
		}

		public static ZuImage PlayBtnIcon { get { return getImage("play.png"); } }

		public static ZuImage PauseBtnIcon { get { return getImage("pause.png"); } }

		public static ZuImage StepForwardBtnIcon { get { return getImage("stepforward.png"); } }

		public static ZuImage StepBackwardsBtnIcon { get { return getImage("stepback.png"); } }

		public static ZuImage JumpToStartBtnIcon { get { return getImage("jumptostart.png"); } }

		public static ZuImage JumpToEndBtnIcon { get { return getImage("jumptoend.png"); } }

		public static ZuImage WhiteCrossIcon { get { return getImage("whitecross.png"); } }

		public static ZuImage RedCrossIcon { get { return getImage("redcross.png"); } }

		public static ZuImage UndoIcon { get { return getImage("undoicon.png"); } }

		public static ZuImage RedoIcon { get { return getImage("redoicon.png"); } }

		public static ZuImage ApplyToWholeClip { get { return getImage("applytoclip.png"); } }

		public static ZuImage FramesIcon { get { return getImage("frames_icon.png"); } }

		public static ZuImage QMark { get { return getImage("qmark.png"); } }

		public static ZuImage QMarkFlipped { get { return getImage("qmark_flipped.png"); } }

		public static ZuImage SoundsLabel { get { return getImage("soundslabel.png"); } }

		public static ZuImage AlbumsIcon { get { return getImage("albumsicon.png"); } }

		public static ZuImage ArtistsIcon { get { return getImage("artistsicon.png"); } }

		public static ZuImage SongsIcon { get { return getImage("songsicon.png"); } }

		public static ZuImage SoundFXIcon { get { return getImage("sndFXicon.png"); } }

		public static ZuImage BackgroundTrackIcon { get { return getImage("backgroundtrackicon.png"); } }

		public static ZuImage GreyPauseIcon { get { return getImage("greypauseicon.png"); } }

		public static ZuImage GreyPlayIcon { get { return getImage("greyplayicon.png"); } }

		public static ZuImage SoundFXAlbumIcon { get { return getImage("sndFXalbumIcon.png"); } }

		public static ZuImage MusicAlbumIcon { get { return getImage("musicalbumIcon.png"); } }

		public static ZuImage BackgroundTracksAlbumIcon { get { return getImage("backgroundtracksAlbumIcon.png"); } }

		public static ZuImage SliderMin { get { return getImage(@"slider\min.png"); } }

		/// <summary>
		/// Load errors are swallowed here, so the getter returns null rather than throwing. The
		/// Bounds.Bottom read is discarded, and any exception it raises is also swallowed.
		/// </summary>
		public static ZuImage SliderThumbnail {
			get {
				string filename = @"slider\thumb.png";
				ZuImage img = null;
				try {
					img = getImage(filename);
				} catch (Exception) { }
				try {
					int bottom = (int)img.Bounds.Bottom;
				} catch (Exception) { }
				return img;
			}
		}
		/// <summary>
		/// Same pattern as SliderThumbnail, but with a single try. An exception from either
		/// getImage or Bounds still leaves the getter returning whatever img holds.
		/// </summary>
		public static ZuImage SliderThumbnailVertical {
			get {
				string filename = @"slider\thumbVertical.png";
				ZuImage img = null;
				try {
					img = getImage(filename);
					int bottom = (int)img.Bounds.Bottom;
				} catch (Exception ex) {
				}
				return img;
			}
		}

		public static ZuImage CaptureTabBtn { get { return getImage("captureTabBtn.png"); } }

		public static ZuImage SndTabBtn { get { return getImage("sndTabBtn.png"); } }

		public static ZuImage TitlesTabBtn { get { return getImage("titlesTabBtn.png"); } }

		public static ZuImage BlueScreenTab { get { return getImage("bluescreenTab.png"); } }

		public static ZuImage DrawingTab { get { return getImage("smallpaintbrush.png"); } }

		public static ZuImage CursorDragger { get { return getImage(@"Cursors\dragger.png"); } }

		public static ZuImage CursorDragger2 { get { return getImage(@"Cursors\dragger2.png"); } }

		public static ZuImage CursorEyeDropper { get { return getImage(@"Cursors\eyedropper_cursor.png"); } }

		public static ZuImage CursorFill { get { return getImage(@"Cursors\fillcursor.png"); } }

		public static ZuImage CursorFloatingArrows { get { return getImage(@"Cursors\floatingarrows.png"); } }

		public static ZuImage CursorLassoSelect { get { return getImage(@"Cursors\lasso_select_cursor.png"); } }

		public static ZuImage CursorMagicWand { get { return getImage(@"Cursors\magic_wand_cursor.png"); } }

		public static ZuImage CursorMoveNESW { get { return getImage(@"Cursors\MoveNESW.png"); } }

		public static ZuImage CursorRotateNoShadow { get { return getImage(@"Cursors\rotate_no_shadow.png"); } }

		public static ZuImage CursorScissors { get { return getImage(@"Cursors\s1a.png"); } }

		public static ZuImage CursorSizeNoShadow { get { return getImage(@"Cursors\size-no-shadow.png"); } }

		public static ZuImage CursorSplitter { get { return getImage(@"Cursors\splitter.png"); } }

		public static ZuImage CursorTrimLeft { get { return getImage(@"Cursors\trimleft.png"); } }

		public static ZuImage CursorTrimRight { get { return getImage(@"Cursors\trimright.png"); } }

		public static ZuImage CursorVerticalArrows { get { return getImage(@"Cursors\verticalarrows.png"); } }

		public static ZuImage CursorZoomIn { get { return getImage(@"Cursors\zoomin_cursor.png"); } }

		public static ZuImage CursorZoomOut { get { return getImage(@"Cursors\zoomout_cursor.png"); } }

		public static ZuImage CursorSizeEW { get { return getImage(@"Cursors\SizeEW.png"); } }

		public static ZuImage CursorSizeNESW { get { return getImage(@"Cursors\SizeNESW.png"); } }

		public static ZuImage CursorSizeNS { get { return getImage(@"Cursors\SizeNS.png"); } }

		public static ZuImage CursorSizeNWSE { get { return getImage(@"Cursors\SizeNWSE.png"); } }



		public static ZuImage SmallChromaTab { get { return getImage("chromaTab.png"); } }

		public static ZuImage RubberTab { get { return getImage("rubberTab.png"); } }

		public static ZuImage TransformsTab { get { return getImage("transformsTab.png"); } }

		public static ZuImage ProcessingFrame { get { return getImage("processingFrame.png"); } }

		public static ZuImage RotateArrow { get { return getImage("rotatearrow.png"); } }

		public static ZuImage RotateArrowYellow { get { return getImage("rotatearrow_yellow.png"); } }

		public static ZuImage PopoutTriangle { get { return getImage("popouttriangle.png"); } }

		public static ZuImage FlipColorIcon { get { return getImage("colourflip.png"); } }

		public static ZuImage BrushIconOverlay { get { return getImage("brushiconoverlay.png"); } }

		public static ZuImage FillIconOverlay { get { return getImage("filliconoverlay.png"); } }

		public static ZuImage FillCursor { get { return getImage(@"Cursors\fillcursor.png"); } }

		public static ZuImage Circle { get { return getImage("circle.png"); } }

		public static ZuImage Square { get { return getImage("square.png"); } }



		public static ZuImage AddTrackToolStripMenuItem { get { return getImage(@"cxMenuItems\addTrackToolStripMenuItem.png"); } }

		public static ZuImage ChangeClipSpeedToolStripMenuItem { get { return getImage(@"cxMenuItems\changeClipSpeedToolStripMenuItem.png.png"); } }

		public static ZuImage CopyClipStripMenuItem { get { return getImage(@"cxMenuItems\CopyClipStripMenuItem.png"); } }

		public static ZuImage CutTitleToolStripMenu { get { return getImage(@"cxMenuItems\cutTitleToolStripMenu.png"); } }

		public static ZuImage DeleteToolStripMenuItem { get { return getImage(@"cxMenuItems\deleteToolStripMenuItem.gif"); } }

		public static ZuImage DisableMenuItem { get { return getImage(@"cxMenuItems\disableMenuItem.png"); } }

		public static ZuImage MoveTrackDownMenuItem { get { return getImage(@"cxMenuItems\moveTrackDownMenuItem.png"); } }

		public static ZuImage MoveTrackUpMenuItem { get { return getImage(@"cxMenuItems\moveTrackUpMenuItem.png"); } }

		public static ZuImage PasteToolStripMenuItem { get { return getImage(@"cxMenuItems\pasteToolStripMenuItem.png"); } }

		public static ZuImage PlayClipToolStripMenuItem { get { return getImage(@"cxMenuItems\playClipToolStripMenuItem.png"); } }

		public static ZuImage RippleDeleteEmptyFramesItem { get { return getImage(@"cxMenuItems\rippleDeleteEmptyFramesItem.png"); } }

		public static ZuImage SetAsCaptureTrackToolStripMenuItem { get { return getImage(@"cxMenuItems\setAsCaptureTrackToolStripMenuItem.png"); } }

		public static ZuImage CrossHair { get { return getImage("crosshair.png"); } }


		public static ZuImage GetImage(string filename) {
			return getImage(filename);
		}

		/// <summary>
		/// When getImage yields null, the result is default(T). Otherwise Convert.ChangeType
		/// returns Img as is if it already is a T; for any other T it needs IConvertible and throws
		/// InvalidCastException.
		/// </summary>
		public static T GetImage<T>(string filename) {
			ZuImage img = getImage(filename);
			if (img != null) {
				return (T)Convert.ChangeType(img.Img, typeof(T));
			}
			return default(T);
		}

		/// <summary>
		/// The answer is computed on first read and kept. A culture change made afterwards is not
		/// reflected.
		/// </summary>
		public static bool IsDefaultCulture {
			get {
				if (isDefaultCulture.HasValue)
					return isDefaultCulture.Value;
				isDefaultCulture = System.Globalization.CultureInfo.CurrentCulture.Name == "en-GB";
				return isDefaultCulture.Value;
			}
		}

		static ZuImage getImage(string filename) {
			string path = "";
			try {
				// A hit returns the cached entry even when it is null, so a failed file is never
				// retried.
				if (imagesList.ContainsKey(filename))
					return imagesList[filename];

				path = Path.Combine(Path.Combine(pathToResources, "Images"), filename);
				ZuImage img = null;
				string cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
				if (cultureName != "en-GB") {
					// try a culture specific version first, e.g. image.fr-FR.png
					string localisedPath = Path.ChangeExtension(path, cultureName + Path.GetExtension(path));
					img = loadImageForPlatform(localisedPath);
					if (img != null)
						path = localisedPath;
				}
				if (img == null)
					img = loadImageForPlatform(path);

				// A new entry is stored even when img is null. An existing entry is replaced only
				// when it is null or its isValid is false.
				if (!imagesList.ContainsKey(filename))
					imagesList.Add(filename, img);
				else if (imagesList[filename] == null || !imagesList[filename].isValid)
					imagesList[filename] = img;

				return imagesList[filename];
			} catch (Exception ee) {
			}
			// Reached only when an exception escapes the try block. In that case nothing is cached
			// for the name, so a later call tries to load it again.
			return null;
		}

		static ZuImage loadImageForPlatform(string filename) {

			return ZuImage.FromPackURI(filename);
		}
		#endregion
		
	}

	
}

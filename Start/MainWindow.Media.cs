using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BeldaRex;
using BrataTia;
using Microsoft.Win32;

namespace Start
{
    /// <summary>
    /// Media in and films out: Import > Import Video, Import Images and Import Audio, the Sound tab
    /// (the project's sounds, an Import button, sounds dragged onto the timeline) and File >
    /// Export / Make Movie.
    /// </summary>
    public partial class MainWindow
    {
        // The Sound tab's list of the project's sounds, made afresh each time the tabs are set up.
        ListBox soundList = new ListBox();

        /// <summary>
        /// The menu controller's handlers for the imports and the export; set before its Setup, which
        /// copies them into the menu items.
        /// </summary>
        void SetMediaMenuHandlers()
        {
            menuController.OnImportVideo = () => ImportMedia(Zu3DProject.VideoExtensionFilterFull);
            menuController.OnImportImages = () => ImportMedia(Zu3DProject.ImageExtensionFilterFull);
            menuController.OnFileExport = ExportFilm;

            // A sound from the Sound tab dragged over, dropped on or out of the timeline goes to the
            // project in timeline coordinates. Over and on the timeline the project reads x past
            // the row headers (a press subtracts them itself) and y as a press does.
            timeline.AllowDrop = true;
            timeline.DragOver += (s, e) => { ZuSound sound = DraggedSound(e); if (sound != null) proj.UserDragSoundOverTimeline(sound, PastRowHeaders(e.GetPosition(timeline))); };
            timeline.Drop += (s, e) => { ZuSound sound = DraggedSound(e); if (sound != null) proj.UserDropSoundOnTimeline(sound, PastRowHeaders(e.GetPosition(timeline))); };
            timeline.DragLeave += (s, e) => { ZuSound sound = DraggedSound(e); if (sound != null) proj.UserDragSoundOutOfTimeline(sound, e.GetPosition(timeline)); };
        }

        /// <summary>
        /// The project's audio import dialog, and the Sound tab's list following the project's
        /// sounds: every timeline refresh (which follows each change of them) looks at them.
        /// </summary>
        void SetMediaDelegates(Zu3DProject p)
        {
            p.OpenImportAudioDialog = ImportAudio;
            p.RefreshTimeLine += RefreshSoundList;
            RefreshSoundList();
        }

        /// <summary>
        /// Asks for media files (several allowed): still images become one clip, each GIF and each
        /// video a clip of its own, a video's sound goes on a sound track beside it.
        /// </summary>
        void ImportMedia(string filter)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = filter, Multiselect = true };
            if (dialog.ShowDialog(this) == true)
                proj.UserAddMedaAsClip(dialog.FileNames);
        }

        /// <summary>
        /// Asks for a sound file: placed on the timeline at the current frame, or else only added to
        /// the project's sounds (converted into its wave files).
        /// </summary>
        void ImportAudio(bool addToTimeline)
        {
            OpenFileDialog dialog = new OpenFileDialog { Filter = Zu3DProject.AudioExtensionFilterFull, Title = LocalizeTools.GetString("_Import_Audio") };
            if (dialog.ShowDialog(this) != true)
                return;
            if (addToTimeline)
                proj.UserAddMedaAsClip(dialog.FileName);
            else
                proj.AddNewProjectSound(new ZuSoundConverter(dialog.FileName, proj.SoundsPath), proj.MaximumRequiredSoundClipLength);
            RefreshSoundList();
        }

        /// <summary>
        /// The Sound tab: an Import button over the list of the project's sounds; a sound dragged
        /// from the list can be dropped on the timeline.
        /// </summary>
        UIElement SoundTab()
        {
            Button import = new Button { Content = LocalizeTools.GetString("_Import_Audio"), Margin = new Thickness(10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(10, 2, 10, 2) };
            import.Click += (s, e) => { if (proj != null) proj.UserOpenImportAudioeDialog(false); };
            soundList = new ListBox { Margin = new Thickness(10, 0, 10, 10) };
            DockPanel.SetDock(import, Dock.Top);
            RefreshSoundList();
            return new DockPanel { Children = { import, soundList } };
        }

        /// <summary>
        /// Lists the project's sounds (name and length) again when they, or their texts, differ from
        /// what the list shows.
        /// </summary>
        void RefreshSoundList()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ZuSound[] sounds = proj == null || proj.ProjectSounds == null ? new ZuSound[0] : proj.ProjectSounds.ToArray();
                ListBoxItem[] shown = soundList.Items.Cast<ListBoxItem>().ToArray();
                if (shown.Select(i => i.Tag).SequenceEqual(sounds) && shown.Select(i => (string)i.Content).SequenceEqual(sounds.Select(SoundText)))
                    return;
                soundList.Items.Clear();
                foreach (ZuSound sound in sounds)
                {
                    ListBoxItem item = new ListBoxItem { Content = SoundText(sound), Tag = sound };
                    item.MouseMove += (s, e) =>
                    {
                        if (e.LeftButton == MouseButtonState.Pressed)
                            DragDrop.DoDragDrop(item, new DataObject(typeof(ZuSound), sound), DragDropEffects.Copy);
                    };
                    soundList.Items.Add(item);
                }
            }));
        }

        static string SoundText(ZuSound sound)
        {
            return sound.DisplayName + sound.DisplayTime;
        }

        /// <summary>
        /// The sound dragged from the Sound tab, null for anything else or without a project.
        /// </summary>
        ZuSound DraggedSound(DragEventArgs e)
        {
            ZuSound sound = proj == null ? null : e.Data.GetData(typeof(ZuSound)) as ZuSound;
            e.Effects = sound != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            return sound;
        }

        /// <summary>
        /// A point on the timeline as the sound drag and drop read it: x past the row headers.
        /// </summary>
        PointF PastRowHeaders(System.Windows.Point position)
        {
            return new PointF(position.X - proj.TimelineRowHeaderWidth, position.Y);
        }

        /// <summary>
        /// Asks for the film's file name and format, then exports the film at the capture frame size
        /// made even on both sides (H.264 refuses odd sizes). The exporter works in the background;
        /// its end shows in the status line.
        /// </summary>
        void ExportFilm()
        {
            ZuVCWrapper.FileExportFormats[] formats = (ZuVCWrapper.FileExportFormats[])Enum.GetValues(typeof(ZuVCWrapper.FileExportFormats));
            ZuVCWrapper.ZuVCWrapper vc = new ZuVCWrapper.ZuVCWrapper();
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = LocalizeTools.GetString("_Export_/_Make_Movie"),
                FileName = proj.ProjectDisplayName,
                Filter = string.Join("|", formats.Select(f => string.Format(LocalizeTools.GetString("dlgFilmFormat"), f) + "|*" + vc.ExtensionFromFormat(f))),
            };
            if (dialog.ShowDialog(this) != true)
                return;

            SizeF capture = proj.TheInterfaceSettings.CaptureFrameSize;
            BrataTia.Size size = new BrataTia.Size((int)capture.Width / 2 * 2, (int)capture.Height / 2 * 2);
            ZuWinProjectExporter exporter = new ZuWinProjectExporter();
            exporter.ExportComplete += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
                status.Text = string.Format(LocalizeTools.GetString("msgFilmExported"), e.ExportFileName)));
            exporter.ExportCancelled += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
                status.Text = LocalizeTools.GetString("msgExportCancelled")));
            status.Text = string.Format(LocalizeTools.GetString("_Your_film_is_being_exported_to_{0}"), dialog.FileName);
            exporter.DoExport(dialog.FileName, size, formats[dialog.FilterIndex - 1]);
        }
    }
}

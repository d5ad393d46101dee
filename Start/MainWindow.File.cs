using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using BeldaRex;

namespace Start
{
    /// <summary>
    /// The window's File (Open, Save As, the Ctrl+O and Ctrl+N keys) and Help jobs, and the
    /// licence: the check that titles the window and decides the tabs, and the network licence's
    /// sessions.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The menu handlers of this file, set before the menu controller's Setup copies them.
        /// </summary>
        void SetFileAndHelpHandlers()
        {
            menuController.OnFileOpen = OpenProjectDialog;
            menuController.OnFileSaveAs = SaveProjectAs;
            menuController.OnHelpEmailErrorLog = EmailErrorLog;
            menuController.OnHelpCheckForUpdates = CheckForUpdates;
            menuController.OnHelpUpgradeCode = EnterUpgradeCode;
            menuController.OnHelpAbout = ShowAbout;
        }

        /// <summary>
        /// The program's own version, as Check for updates sends it and About shows it.
        /// </summary>
        static string ProgramVersion
        {
            get { return typeof(MainWindow).Assembly.GetName().Version.ToString(); }
        }

        #region Licence
        /// <summary>
        /// The licence as the product decides it; the edition it leaves (ZuRegistration.Product)
        /// also decides which tabs there are.
        /// </summary>
        void CheckLicence()
        {
            string reason;
            bool registered = ZuRegistration.CheckIfRegistered(out reason);
            int trialDays = ZuRegistration.ReadTrialDaysLeft();
            licenceState = ZuRegistration.MProduct + (registered ? "" : trialDays > 0 ? " - trial, " + trialDays + " days left"
                : " - unregistered" + (reason == "" ? "" : ": " + reason));
        }

        /// <summary>
        /// At start, for a network licence: when a licence limited to a number of sessions has
        /// none free, says so and closes the window (false); otherwise keeps this machine's
        /// session file fresh while the program runs (stopped on close).
        /// </summary>
        bool StartNetworkSession()
        {
            if (ZuRegistration.RegistrationType == ZuRegistration.RegistrationTypes.SingleUser)
                return true;
            if (ZuRegistration.LimitedSessionNetworkLicence && !ZuRegistration.CheckForFreeActiveSessions())
            {
                MessageBox.Show(this, LocalizeTools.GetString("msgNoFreeNetworkSession"), Title);
                Close();
                return false;
            }
            ZuRegistration.StartRecordingActiveSession();
            return true;
        }
        #endregion

        #region File
        /// <summary>
        /// File > Open and Ctrl+O: asks for a project file, closes the current project and opens
        /// the file.
        /// </summary>
        void OpenProjectDialog()
        {
            string extensions = "*" + Zu3DProject.ProjectFileExtM + ";*" + Zu3DProject.ProjectFileExtOld;
            OpenFileDialog dialog = new OpenFileDialog { Filter = LocalizeTools.GetString("dlgProjectFiles") + " (" + extensions + ")|" + extensions };
            if (dialog.ShowDialog(this) != true)
                return;
            CloseProject();
            OpenProject(dialog.FileName);
        }

        /// <summary>
        /// File > Save As: asks a name and a folder, saves the project and copies its folder into a
        /// new folder of that name there, the project file renamed to the name; when the copy
        /// is done the copy is opened under the new name.
        /// </summary>
        void SaveProjectAs()
        {
            string extension = "*" + Zu3DProject.ProjectFileExtM;
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = LocalizeTools.GetString("_Save_As"),
                FileName = proj.ProjectDisplayName,
                Filter = LocalizeTools.GetString("dlgProjectFiles") + " (" + extension + ")|" + extension,
                // The copy goes into a new folder of its own, so no file is overwritten.
                OverwritePrompt = false,
                InitialDirectory = Path.GetDirectoryName(Path.GetDirectoryName(proj.FullUserProjectPathandFilename))
            };
            if (dialog.ShowDialog(this) != true)
                return;
            string name = Path.GetFileNameWithoutExtension(dialog.FileName);
            proj.SaveProject(false);
            string newFile;
            ZuFileCopier copier = Zu3DProject.SetupToCopyAndRenameProject(proj.FullProjectPathandFilename, Path.GetDirectoryName(dialog.FileName), name, out newFile);
            copier.SyncErrorOccured += (s, e) => Dispatcher.BeginInvoke(new Action(() => status.Text = e.error.Message));
            // Added after the copier's own handler, which renames the copied project file first.
            copier.SyncFinished += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                CloseProject();
                OpenProject(newFile, name);
            }));
            status.Text = LocalizeTools.GetString("msgCopyingProject");
            copier.SyncAsync();
        }
        #endregion

        #region Help
        /// <summary>
        /// Help > Email Error Log to Support: asks the user's name, e-mail and comments (each may
        /// stay blank) and sends the error log with them to the maker's web service.
        /// </summary>
        void EmailErrorLog()
        {
            string[] answers = Prompt.AskTexts("Email Error Log to Support", new[] { "lblName", "lblEmail", "lblComments" }, "", "", "");
            if (answers == null)
                return;
            ErrorLog.EmailLogFile(true, answers[0], answers[1], answers[2]);
            status.Text = LocalizeTools.GetString("msgSendingErrorLog");
        }

        /// <summary>
        /// Help > Check for updates: asks the web service, on a worker thread, for a version newer
        /// than this one and, when there is one, where to download it.
        /// </summary>
        void CheckForUpdates()
        {
            string regCode = ZuRegistration.RegCode;
            string product = ZuRegistration.Product.ToString();
            Task.Run(() =>
            {
                string newer = null, url = null, message = null, error = null;
                try
                {
                    TalvoVio service = new TalvoVio();
                    newer = service.CheckForUpdate(ProgramVersion, regCode, product, true);
                    if (!string.IsNullOrEmpty(newer))
                        url = service.GetDownloadUrl(out message);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                Dispatcher.BeginInvoke(new Action(() => MessageBox.Show(this,
                    error ?? (string.IsNullOrEmpty(newer) ? LocalizeTools.GetString("msgUpToDate")
                        : string.Format(LocalizeTools.GetString("msgNewVersion"), newer, url, message)),
                    LocalizeTools.GetString("_Check_for_updates"))));
            });
        }

        /// <summary>
        /// Help > Enter Upgrade Code: asks the code and the licensee and has the web service
        /// activate it for this machine. Only an accepted code is recorded, after which the
        /// licence is checked again and the title and tabs follow it; a refusal or a failure is
        /// shown and records nothing.
        /// </summary>
        void EnterUpgradeCode()
        {
            string title = LocalizeTools.GetString("_Enter_Upgrade_Code");
            string[] answers = Prompt.AskTexts("_Enter_Upgrade_Code", new[] { "lblUpgradeCode", "lblLicensee" }, "", ZuRegistration.LicencedTo);
            if (answers == null)
                return;
            try
            {
                string activationCode, productCode;
                if (!new TalvoVio().ActivateProduct(answers[0], procRA.Hardware.GetHardwareID(), out activationCode, out productCode))
                {
                    MessageBox.Show(this, LocalizeTools.GetString("msgUpgradeCodeRefused"), title);
                    return;
                }
                ZuRegistration.RecordActivation(activationCode, answers[0], productCode, answers[1], null, false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, title);
                return;
            }
            CheckLicence();
            SetTitle();
            tabHelper.SetupTabs(true);
            MessageBox.Show(this, LocalizeTools.GetString("msgUpgradeCodeAccepted"), title);
        }

        /// <summary>
        /// Help > About: the edition, the licensee, the licence's or the trial's days left and the
        /// version.
        /// </summary>
        void ShowAbout()
        {
            List<string> lines = new List<string> { ZuRegistration.MProduct };
            string licensee = ZuRegistration.NetworkedVersion ? ZuRegistration.NetworkLicencedTo : ZuRegistration.LicencedTo;
            if (!string.IsNullOrEmpty(licensee))
                lines.Add(string.Format(LocalizeTools.GetString("msgAboutLicensee"), licensee));
            if (!ZuRegistration.Registered)
                lines.Add(string.Format(LocalizeTools.GetString("msgAboutTrialDaysLeft"), ZuRegistration.ReadTrialDaysLeft()));
            else if (ZuRegistration.LicenceDaysLeft() > 0)
                lines.Add(string.Format(LocalizeTools.GetString("msgAboutLicenceDaysLeft"), ZuRegistration.LicenceDaysLeft()));
            lines.Add(string.Format(LocalizeTools.GetString("msgAboutVersion"), ProgramVersion));
            MessageBox.Show(this, string.Join(Environment.NewLine, lines), LocalizeTools.GetString("_About_PrideNix"));
        }
        #endregion
    }
}

/*
 * Keeps the program's licence state in static fields, which CheckIfRegistered fills from settings
 * it reads from the local machine registry through ModifyRegistry. A network licence is tried
 * first. Its encrypted details are decrypted with the stored network code and validated, and at
 * the stricter levels they are also checked against a licence file on a share. On that share each
 * running machine keeps a time-stamped session file, which CheckForFreeActiveSessions counts.
 * Without a usable network licence, the single-user activation is matched against the hardware ID,
 * with a trial counted from the install date as the fallback. Most getters re-read the registry on
 * each call, while Registered and Product change only when CheckIfRegistered, RecordActivation or
 * TrialDaysLeft run.
 */
using procRA;
using System;
using System.Text;
using System.IO;
using Microsoft.Win32;
using System.Globalization;
using System.Threading;
using ZuModReg;

namespace BeldaRex
{
    public class ZuRegistration
    {
        /// <summary>
        /// Base trial length in days, to which TrialExtensionDays is added in ReadTrialDaysLeft.
        /// </summary>
        private const int TL = 7;

        public enum RegistrationTypes
        {
            SingleUser,
            NetworkStandard,
            NetworkSecure
        }

        /// <summary>
        /// Set by CheckIfRegistered for Level1 and Level2 network licences, or through the setter,
        /// and read by the session-file methods, which need it to name an existing directory.
        /// </summary>
        private static string networkShareLicencePath;
        private static RegistrationTypes registrationType = RegistrationTypes.SingleUser;
        private static bool networkedVersion = false;
        private static bool mRegistered = false;
        /// <summary>
        /// Starts as Studio3, but CheckIfRegistered overwrites it on every path that returns, and
        /// NetworkProductType overwrites it too whenever decryption and parsing succeed.
        /// </summary>
        private static ProductType productType = ProductType.Studio3;
        private static bool studio3TrialActive = false;
        private static bool registeredOriginalUser = false;

        public static RegistrationTypes RegistrationType
        {
            get
            {
                return registrationType;
            }
        }


        public static bool NetworkedVersion
        {
            get
            {
                return networkedVersion;
            }
        }

        public static bool Registered
        {
            get
            {
                return mRegistered;
            }
        }

        /// <summary>
        /// Opens a new ModifyRegistry on HKEY_LOCAL_MACHINE for each read, so every property built
        /// on this sees the current stored value rather than a cached one.
        /// </summary>
        private static string readSetting(string settingName)
        {
            ModifyRegistry ModReg = new ModifyRegistry(Microsoft.Win32.Registry.LocalMachine);
            return ModReg.Read(settingName);
        }

        /// <summary>
        /// Lowercases the name, then shifts each character up by one code point and keeps the
        /// result only if it lands in a to z or 0 to 9. For example, "a1" gives "b2", while "z"
        /// becomes '{' and "9" becomes ':', and both are dropped.
        /// </summary>
        private static string mashSettingName(string settingName)
        {
            settingName = settingName.ToLower();
            string str = "";
            for (int i = 0; i < settingName.Length; i++)
            {
                char c = (char)(settingName[i] + 1);
                if ((c > '`' && c < '{') || (c > '/' && c < ':'))
                {
                    str += c.ToString();
                }
            }

            return str;
        }

        /// <summary>
        /// Returns the Exception from ModifyRegistry.Write instead of throwing it. RecordActivation
        /// treats null as success and throws anything else.
        /// </summary>
        private static Exception writeSetting(string settingname, string value)
        {
            ModifyRegistry ModReg = new ModifyRegistry(Microsoft.Win32.Registry.LocalMachine);
            return ModReg.Write(settingname, value);
        }

        private static string GetSettingsPath()
        {
            return "NEED TO SET PATH";
        }

        /// <summary>
        /// v2 is newer than v1
        /// </summary>
        public static int CompareVersions(string v1, string v2)
        {
            //2.00.0001
            string[] v1splt = v1.Split(".".ToCharArray());
            // The parts are compared left to right as integers, and a part missing from the
            // shorter version counts as 0. For example, "2.00.0001" against "2.1" gives 1, because
            // 0 is less than 1 in the second part, and "2.0" against "2.0.0" gives 0. A
            // non-numeric part makes int.Parse throw FormatException.
            string[] v2splt = v2.Split(".".ToCharArray());
            int c = 0;

            int i1 = 0;
            int i2 = 0;

            do
            {
                i1 = 0;
                i2 = 0;
                if (v1splt.Length > c) { i1 = int.Parse(v1splt[c]); }
                if (v2splt.Length > c) { i2 = int.Parse(v2splt[c]); }
                // A negative result means v1 is the newer version, a positive result means v2 is
                // newer, and 0 means they are equal.
                if (i1 > i2) { return -1; }
                if (i2 > i1) { return 1; }
                c++;
            } while (c < v1splt.Length || c < v2splt.Length);

            return 0;
        }

        public static string Version
        {
            get
            {
                string v = VersionNumbersOnly;
                // The "Networked" suffix is looked up through LocalizeTools, so the version text
                // shown depends on the localized string.
                if (NetworkedVersion) { v += " " + LocalizeTools.GetString("Networked"); }

                return v;
            }
        }

        public static string VersionNumbersOnly
        {
            get
            {
                return readSetting("Version");
            }
        }

        public static bool IsNewerVersionThanCurrent(string version)
        {
            // CompareVersions returns a negative result when its first argument is newer, so this
            // is true only when the given version is above the installed one.
            return CompareVersions(version, VersionNumbersOnly) < 0;
        }

        public static string RegCode
        {
            get
            {
                return readSetting("regc");
            }
        }

        public static string LicencedTo
        {
            get
            {
                return readSetting("LicencedTo");

            }
        }

        public static bool BoltOnGreenScreen
        {
            get
            {
                string s = readSetting("boltOnGreenScreen");
                bool b = false;
                // The value is written as bool.ToString() in RecordActivation, so it reads back as
                // true or false. A missing or unparseable value gives false.
                bool.TryParse(s, out b);

                return b;
            }

        }

        public static string NetworkLicencedTo
        {
            get
            {
                try
                {

                    // The licensee name is stored encrypted with NetworkCode as the key. Any
                    // failure, including a missing setting, makes this return null, which
                    // CheckIfRegistered treats as no network licence.
                    return Encryption.CryptRfc(readSetting("NetworkLicenceTo"), NetworkCode, false);
                }
                catch
                {
                    return null;
                }
            }
        }

        public static string NetworkShareLicencePath
        {
            get
            {
                return networkShareLicencePath;
            }
            set
            {
                networkShareLicencePath = value;
            }
        }

        public static string NetworkCode
        {
            get
            {
                return readSetting("NetworkCode");
            }
        }

        public static LicenceType NetworkLicenceType
        {
            get
            {
                try
                {
                    string dLic = Encryption.CryptRfc(readSetting("NetworkLicenceType"), NetworkCode, false);
                    // The decrypted text must be the name of a LicenceType value. Any decryption
                    // or parse failure falls back to LicenceType.Unknown.
                    return (LicenceType)Enum.Parse(typeof(LicenceType), dLic);
                }
                catch
                {
                    return LicenceType.Unknown;
                }
            }
        }

        public static DateTime? NetworkExpireDate
        {

            get
            {
                try
                {
                    {
                        string dLic = readSetting("NetworkExpireDate");

                        DateTime? returnValue = null;
                        // A raw "N/A" is treated as no expiry without decrypting it, and a
                        // decrypted "N/A" is treated the same way. Both leave the result null.
                        if (dLic != "N/A")
                        {

                            string de = Encryption.CryptRfc(dLic, NetworkCode, false);
                            if (de != "N/A")
                            {


                                DateTime D;

                                // The date is parsed first in the current culture and then in
                                // en-GB. If neither works, it becomes DateTime.MinValue, which
                                // every caller comparing it with DateTime.Now treats as already
                                // expired.
                                if (DateTime.TryParse(de, out D))
                                {
                                    returnValue = D;

                                }
                                else
                                {
                                    //let's try again and force en-GB
                                    CultureInfo Ci = CultureInfo.CreateSpecificCulture("en-GB");
                                    DateTimeStyles Dts = DateTimeStyles.None;
                                    if (DateTime.TryParse(de, Ci, Dts, out D))
                                    {
                                        returnValue = D;
                                    }
                                    else
                                    {
                                        returnValue = DateTime.MinValue;
                                    }
                                }

                            }
                            else
                            {
                                returnValue = null;
                            }
                        }
                        return returnValue;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, such as a decryption failure, gives null, which
                    // LicenceDaysLeft and the Level0 check treat as having no expiry date.
                    return null;
                }
            }
        }

        public static string NetworkExpireDateString
        {
            get
            {
                try
                {
                    return Encryption.CryptRfc(readSetting("NetworkExpireDate"), NetworkCode, false);
                }
                catch
                {
                    return null;
                }
            }
        }


        public static ProductType NetworkProductType
        {
            get
            {
                try
                {
                    string dLic = Encryption.CryptRfc(readSetting("NetworkProductType"), NetworkCode, false);
                    // Besides returning the parsed value, this assignment also updates the static
                    // productType, so merely reading this property changes what Product reports.
                    // When parsing fails, Original is returned and the field is left as it was.
                    return productType = (ProductType)Enum.Parse(typeof(ProductType), dLic);
                }
                catch
                {
                    return ProductType.Original;
                }
            }

        }

        public static ProductType Product
        {
            get
            {
                return productType;
            }
        }

        public static string MProduct
        {
            get
            {
                // ProductType values other than Original and Studio3 fall through to null.
                switch (productType)
                {
                    case ProductType.Original:
                        return "Express";

                    case ProductType.Studio3:
                        return "Complete";
                }
                return null;
            }
        }

        public static void RecordActivation(string activationcode, string regcode, string productKey, string licencedTo, DateTime? expiryDate, bool boltOnGreenScreen)
        {
            string activeType = Encryption.CryptRfc(productKey, activationcode, false);


            Exception ex;
            // ex is reassigned by each write, so when the check below runs it holds only the
            // result of the boltOnGreenScreen write.
            ex = writeSetting("global-ss", activationcode);

            ex = writeSetting("regc", regcode);
            ex = writeSetting("studio-ss", productKey);
            ex = writeSetting("LicencedTo", licencedTo);

            if (expiryDate.HasValue)
            {
                // The expiry is stored as a short date string in the current culture, with no time
                // of day. The ExpiryDate getter and the single-user check parse it back with
                // DateTime.TryParse, also in the current culture. An empty string means no expiry.
                ex = writeSetting("expiryDate", expiryDate.Value.ToShortDateString());
            }
            else
            {
                ex = writeSetting("expiryDate", "");
            }
            ex = writeSetting("boltOnGreenScreen", boltOnGreenScreen.ToString());


            // On success, Registered becomes true right away without a new CheckIfRegistered. A
            // failure is rethrown to the caller.
            if (ex == null) { mRegistered = true; } else { throw ex; }
        }

        public static void SetTrialExtensionKey(string extKey)
        {
            Exception ex;
            ex = writeSetting("extKey", extKey);
        }

        public static int TrialExtensionDays
        {
            get
            {
                string extKey = readSetting("extKey");
                if (string.IsNullOrEmpty(extKey))
                {
                    return 0;
                }
                else
                {
                    // The extension key is decrypted with this machine's hardware ID as the key
                    // and must yield an integer number of days. A key made for another machine or
                    // a non-numeric key gives 0 extra days.
                    string dKey = Encryption.CryptRfc(extKey, Hardware.GetHardwareID(), false);
                    int i = 0;
                    if (int.TryParse(dKey, out i))
                    {
                        return i;
                    }
                    else
                    {
                        return 0;
                    }
                }
            }
        }

        public static int ReadTrialDaysLeft()
        {


            try
            {

                // The install date comes from Encryption.ReadDateInstalled. If reading it throws,
                // the catch below reports 0 days left.
                DateTime installed = Encryption.ReadDateInstalled();

                int daysallowed = TL + TrialExtensionDays;

                // TimeSpan.Days counts only whole days. For example, with no extension and an
                // install 3.9 days ago, daysTaken is 3 and 7 - 3 leaves 4 days.
                int daysTaken = (DateTime.Now - installed).Days;
                int daysLeft = daysallowed - daysTaken;
                if (daysLeft < 0) { daysLeft = 0; }
                // If the install date lies in the future, daysTaken is negative and daysLeft
                // exceeds the allowance. That case is reported as 0 days, just like an expired
                // trial.
                if (daysLeft > daysallowed) { daysLeft = 0; }
                return daysLeft;
            }
            catch
            {
                return 0;
            }
        }


        private static string ReadPathToLicenceShare()
        {
            try
            {
                return readSetting("NetworkLicenceSharePath");
            }
            catch
            {
                return null;
            }
        }


        public static void ActiveStudio3Trial()
        {
            // Studio3TrialActive matters only when CheckIfRegistered runs afterwards, where it
            // lets a registered Original user have Studio3 while trial days remain.
            studio3TrialActive = true;
        }

        public enum TrialActivationState
        {
            NotSaved,
            DoActivate,
            DontActivate
        }

        /// <summary>
        /// Persists the choice, and it also marks the Studio3 trial active in memory for whatever
        /// state is passed, including DontActivate.
        /// </summary>
        public static void SaveTrialActivationState(TrialActivationState state)
        {
            writeSetting("TrialActivationState", state.ToString());
            studio3TrialActive = true;
        }

        public static TrialActivationState SavedTrialActivationState
        {
            get
            {
                TrialActivationState returnval = TrialActivationState.NotSaved;

                string s = readSetting("TrialActivationState");

                // A missing or empty setting means NotSaved. A stored text that is not a
                // TrialActivationState name makes Enum.Parse throw ArgumentException, which
                // reaches the caller.
                if (string.IsNullOrEmpty(s)) { return returnval; }

                returnval = (TrialActivationState)Enum.Parse(typeof(TrialActivationState), s);
                return returnval;
            }

        }

        public static bool Studio3TrialActive
        {
            get
            {
                return studio3TrialActive;
            }
        }

        public static int LicenceDaysLeft()
        {
            int daysLeft = 0;

            // The single-user path uses the registry expiryDate, while the networked path uses the
            // decrypted NetworkExpireDate. Which one applies depends on networkedVersion as last
            // set by CheckIfRegistered.
            if (!NetworkedVersion)
            {
                if (ExpiryDate.HasValue)
                {
                    // Partial days round up. For example, an expiry 1.2 days away reports 2 days,
                    // and a past expiry gives a negative number that is clamped to 0 below.
                    // Without an expiry date the result stays 0.
                    daysLeft = (int)Math.Ceiling((ExpiryDate.Value - DateTime.Now).TotalDays);
                }
            }
            else
            {
                if (NetworkExpireDate.HasValue)
                {
                    daysLeft = (int)Math.Ceiling((NetworkExpireDate.Value - DateTime.Now).TotalDays);
                }
            }
            if (daysLeft < 0) { daysLeft = 0; }
            return daysLeft;
        }


        public static int TrialDaysLeft()
        {
            try
            {
                // Unlike ReadTrialDaysLeft, a positive result here also sets the static registered
                // flag, so calling it changes what Registered reports.
                int daysLeft = ReadTrialDaysLeft();


                if (daysLeft > 0)
                {
                    mRegistered = true;
                }

                return daysLeft;
            }
            catch
            {
                return 0;
            }
        }

        public static bool RegisteredOriginalUser
        {
            get
            {
                return registeredOriginalUser;
            }
        }

        public static bool LimitedSessionNetworkLicence
        {
            get
            {
                LicenceType lt = NetworkLicenceType;
                // True only for NetworkSecure registrations, meaning Level1 or Level2 licences
                // whose file check passed, whose type is one of the three session-limited licence
                // types.
                if (RegistrationType == RegistrationTypes.NetworkSecure)
                {
                    if (lt == LicenceType.ZU05UL || lt == LicenceType.ZU10UL || lt == LicenceType.ZU15UL)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        #region SessionRecord
        /// <summary>
        /// Created by StartRecordingActiveSession and disposed by StopRecordingActiveSession. Each
        /// tick rewrites this machine's session file so it stays newer than the threshold used by
        /// GetNumberOfOtherRunningPrideNixSessionsFromServer.
        /// </summary>
        static Timer recordActiveSessionTimer = null;
        /// <summary>
        /// Used both as the refresh interval for this machine's session file and as the age beyond
        /// which other machines' session files are no longer counted and get deleted.
        /// </summary>
        const int UPDATE_ACTIVE_SESSION_INTERVAL_MINS = 5;
        const float sessionCheckIntervalMins = 1.0f;

        /// <summary> 
        /// Checks whether the network licence allows another session to be started,
        /// counting the sessions currently active on other machines.
        /// </summary>
        /// <returns></returns>
        public static bool CheckForFreeActiveSessions()
        {
            //The number of session files found should be the total number of machines with sessions running.
            //The current machine will be included in this total.           
            int allowedUsers = 0;
            // Each limited licence type maps to a fixed maximum number of machines, including this
            // one. Every other type leaves 0, which skips the share lookup entirely and always
            // allows the session.
            switch (ZuRegistration.NetworkLicenceType)
            {
                case LicenceType.ZU05UL:
                    allowedUsers = 6;
                    break;
                case LicenceType.ZU10UL:
                    allowedUsers = 12;
                    break;
                case LicenceType.ZU15UL:
                    allowedUsers = 18;
                    break;
                default:
                    allowedUsers = 0;
                    break;
            }

            if (allowedUsers != 0)
            {
                int otherRunningUsers = GetNumberOfOtherRunningPrideNixSessionsFromServer();

                // For example, with ZU05UL the limit is 6, so 5 other fresh session files give 6 ≤
                // 6 and the session may start, while 6 others give 7 and it is refused.
                if ((otherRunningUsers + 1) <= allowedUsers)
                {
                    //we can start a session,                    
                }
                else
                {
                    //we cant
                    return false;
                }
            }
            else
            {
                //free to go
            }

            //Recording the session as active is done separately.

            return true;
        }

        public static int NumberOfConcurrentSessionsAllowed
        {
            get
            {
                // Unlike CheckForFreeActiveSessions, the count here comes from
                // Encryption.LicenceTypeToNumberLicences rather than from the switch above, so the
                // two can report different numbers for the same licence type.
                return Encryption.LicenceTypeToNumberLicences(ZuRegistration.NetworkLicenceType);
            }
        }

        /// <summary>
        /// Must be called, of course.
        /// Records the Session active in the Secure Session folder
        /// </summary>
        public static void StartRecordingActiveSession()
        {
            //start timer

            recordActiveSessionTimer = new Timer(new TimerCallback(RecordThisSessionActive), null, 0, UPDATE_ACTIVE_SESSION_INTERVAL_MINS * 1000 * 60);
        }

        public static int AllowedSessionMinutes = 180;


        public static void StopRecordingActiveSession()
        {
            if (recordActiveSessionTimer != null)
            {
                // Disposing the timer stops further rewrites. After about five minutes, other
                // machines count this session file as stale and delete it.
                recordActiveSessionTimer.Dispose();
            }
        }
        private static void RecordThisSessionActive(object state)
        {

            // When the share path is null or missing, nothing is written and no error is raised,
            // so the session is simply not recorded.
            if (Directory.Exists(NetworkShareLicencePath))
            {
                // Each user and machine pair owns one file, and File.CreateText creates it or
                // truncates it, which refreshes its LastWriteTime. The file's contents are never
                // read, only its timestamp.
                string licenceFileName = Environment.UserName + "_" + Environment.MachineName + ".zlk";

                string checkFile = Path.Combine(NetworkShareLicencePath, licenceFileName);

                StreamWriter sw = File.CreateText(checkFile);
                sw.Close();

            }
        }

        private static int GetNumberOfOtherRunningPrideNixSessionsFromServer()
        {
            // This machine's own file is skipped by name, so the count covers other machines only,
            // and CheckForFreeActiveSessions adds one for this machine.
            string licenceFileName = Environment.UserName + "_" + Environment.MachineName + ".zlk";
            //read all files in the directory
            string[] sessions = Directory.GetFiles(NetworkShareLicencePath, "*.zlk");
            // Files last written more than five minutes ago are treated as sessions that have
            // ended.
            DateTime ThresholdTime = DateTime.Now.AddMinutes(-UPDATE_ACTIVE_SESSION_INTERVAL_MINS);
            int count = 0;
            foreach (string s in sessions)
            {
                if (Path.GetFileName(s) == licenceFileName) { continue; }
                else
                {
                    //lets look at the modified time stamp                   
                    FileInfo fi = new FileInfo(s);
                    DateTime lastModified = fi.LastWriteTime;

                    if (lastModified > ThresholdTime)
                    {
                        //Thats fine, that's still active. Increment the count;
                        count++;
                    }
                    else
                    {
                        //lets kill it.

                        try
                        {
                            // Stale files are removed as a side effect of counting. A failed
                            // delete is only logged, and that file is simply not counted.
                            fi.Delete();
                        }
                        catch (Exception ex)
                        {
                            ErrorLog.LogError(ex, "Delete session file");
                        }

                    }
                }
            }
            return count;
        }

        #endregion





        #region LicenceServerCheckingRoutine


        /// <summary>
        /// A network licence that fails a check after its code was accepted leaves no
        /// registration and the Original edition, as invalid network details do.
        /// </summary>
        private static bool NetworkLicenceRefused()
        {
            mRegistered = false;
            productType = ProductType.Original;
            return false;
        }

        /// <summary>
        /// Resets the registered flag and the registration type first, so every call recomputes the
        /// licence state from the registry and the share. The product type is set on every path
        /// that returns, and FailedReason carries the message for a failed network check or an
        /// expired licence.
        /// </summary>
        public static bool CheckIfRegistered(out string FailedReason)
        {
            FailedReason = "";
            mRegistered = false;
            registrationType = ZuRegistration.RegistrationTypes.SingleUser;
            #region network check: level 0 / 1 / 2
            // The network branch is taken only when a network code is stored and the licensee name
            // decrypts to a non-empty string. Otherwise the single-user check below runs on its
            // own.
            if (!string.IsNullOrEmpty(NetworkCode) && !string.IsNullOrEmpty(NetworkLicencedTo))
            {
                networkedVersion = true;



                string networkLicenceTo = NetworkLicencedTo;

                string licenceCode = NetworkCode;

                // This local shadows the static productType field, although reading
                // NetworkProductType has already updated that field. Later assignments in this
                // method that must reach the field go through NetworkLicenceRefused or the
                // ZuRegistration qualifier.
                ProductType productType = NetworkProductType;

                LicenceType netType = NetworkLicenceType;

                DateTime? expiryDate = NetworkExpireDate;

                LicenceSecurityType lsType;

                // Encryption.ValidateCode checks the decrypted details against the network code
                // and reports a security level. Level0 needs only the expiry check, Level1 and
                // Level2 also need the licence file on the share, and Level3 drops through to the
                // single-user check.
                if (Encryption.ValidateCode(networkLicenceTo, productType, netType, expiryDate, licenceCode, out lsType))
                {
                    switch (lsType)
                    {
                        case LicenceSecurityType.Level0:
                            {
                                mRegistered = true;
                                FailedReason = "";
                                registrationType = ZuRegistration.RegistrationTypes.NetworkStandard;



                                if (expiryDate != null)
                                {
                                    
                                    // A null expiry date means the licence never expires. Since
                                    // NetworkExpireDate maps an unparseable date to
                                    // DateTime.MinValue, such a licence is treated as expired
                                    // here.
                                    if (expiryDate < DateTime.Now)
                                     {
                                        FailedReason = "Sorry this licence has expired";
                                        return NetworkLicenceRefused();
                                     }
                                }

                                return true;
                            }
                        case LicenceSecurityType.Level1:
                        case LicenceSecurityType.Level2:
                            {
                                //Check for the licence file


                                networkShareLicencePath = ReadPathToLicenceShare();
                                if (string.IsNullOrEmpty(networkShareLicencePath))
                                {
                                    FailedReason = "No licence file path set";
                                    mRegistered = false;
                                    return NetworkLicenceRefused();
                                }
                                else
                                {
                                    // The licence file always has the fixed name licence.zlc
                                    // inside the share directory read from the registry.
                                    string licPath = Path.Combine(networkShareLicencePath,"licence.zlc");

                                    if (string.IsNullOrEmpty(licPath) || !File.Exists(licPath))
                                    {
                                        FailedReason = string.Format("Cannot access licence file: {0}", licPath);
                                        mRegistered = false;
                                        return NetworkLicenceRefused();
                                    }
                                    else
                                    {
                                        try
                                        {
                                            //read the content and decode it

                                            string s = "";
                                            // The file is opened with FileShare.ReadWrite, so it
                                            // can be read while other machines have it open. Its
                                            // bytes are decoded as ASCII before being decrypted
                                            // with the network code.
                                            using (Stream fp = new FileStream(licPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            {
                                                int flen = (int)fp.Length;
                                                byte[] buf = new byte[flen];
                                                fp.Read(buf, 0, flen);
                                                s = Encoding.ASCII.GetString(buf);
                                            }
                                            // The decrypted text holds user|machine|field|expiry,
                                            // split into at most four parts. RemoveEmptyEntries
                                            // drops an empty field, so every later field moves
                                            // down one position.
                                            string[] splt = Encryption.CryptRfc(s, licenceCode, false).Split(new string[] { "|" }, 4, StringSplitOptions.RemoveEmptyEntries);
                                            string cmpUserName = "";
                                            string cmpMachineName = "";                                            
                                            string expiryDateString = "";

                                            if (splt.Length > 0) { cmpUserName = splt[0]; }
                                            if (splt.Length > 1) { cmpMachineName = splt[1]; }
                                            if (splt.Length > 2) { string s1 = splt[2];  }
                                            if (splt.Length > 3) { expiryDateString = splt[3]; }

                                            // Only the user name must match the network licensee.
                                            // The machine name and the third field are read but
                                            // take no part in the decision.
                                            if (cmpUserName == networkLicenceTo)
                                            {
                                                DateTime expD = DateTime.MinValue;
                                                if (expiryDateString != "N/A")
                                                {
                                                    DateTime.TryParse(expiryDateString, out expD);
                                                }

                                                // An expiry of "N/A" means the licence never
                                                // expires. A missing or unparseable expiry leaves
                                                // expD at MinValue, so the licence is refused as
                                                // expired.
                                                if ((expD > DateTime.Now) || expiryDateString == "N/A")
                                                {
                                                    //accurate.
                                                    try
                                                    {
                                                        // Writing this machine's session file doubles as a
                                                        // check that the share is writable. If the write
                                                        // fails, the licence is refused with a message built
                                                        // from the exception.
                                                        RecordThisSessionActive(null);
                                                    }
                                                    catch (Exception ex)//we'll catch the permission denied error
                                                    {

                                                        FailedReason = string.Format("Permission to write to the path {0}{1}{0} is required.{0}{2}", Environment.NewLine, networkShareLicencePath, ex.Message);
                                                        return NetworkLicenceRefused();
                                                    }

                                                    FailedReason = "";
                                                    mRegistered = true;
                                                    registrationType = ZuRegistration.RegistrationTypes.NetworkSecure;
                                                    return true;
                                                }
                                                else
                                                {
                                                    FailedReason = "Sorry this licence has expired";
                                                    return NetworkLicenceRefused();
                                                }
                                            }
                                            else
                                            {
                                                FailedReason = "Invalid licence file";
                                                return NetworkLicenceRefused();
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            ErrorLog.LogError(ex, "CheckIfReg");
                                            FailedReason = "Invalid licence file." + Environment.NewLine + ex.Message;
                                            return NetworkLicenceRefused();
                                        }
                                    }

                                }
                            }

                        case LicenceSecurityType.Level3:
                            // Level3 network details mean the licence is not treated as networked,
                            // so the switch exits and the single-user check below decides the
                            // result.
                            registrationType = ZuRegistration.RegistrationTypes.SingleUser;
                            networkedVersion = false;
                            break;
                    }

                }
                else
                {

                    FailedReason = "Invalid licence details";
                    // Invalid network details stop here without trying the single-user licence.
                    // The qualified name is needed because the local productType shadows the
                    // static field.
                    ZuRegistration.productType = ProductType.Original;
                    return false;
                }

            }
            #endregion
            #region single level check: level 3

            networkedVersion = false;
            registrationType = ZuRegistration.RegistrationTypes.SingleUser;
            //Now single user licence
            string activationcode = readSetting("global-ss");
            string regcode = readSetting("regc");
            string expiryD = readSetting("expiryDate");
            // An expired single-user licence short-circuits before the activation code is checked,
            // so the trial fallback is not consulted. An empty or unparseable expiry means no
            // expiry.
            if (!string.IsNullOrWhiteSpace(expiryD))
            {
                DateTime epDT;
                if (DateTime.TryParse(expiryD, out epDT))
                {
                    if (epDT < DateTime.Now)
                    {
                        FailedReason = "Licence has expired";
                        mRegistered = false;
                        productType = ProductType.Original;
                        return mRegistered;
                    }
                }
            }



            if (activationcode == null || regcode == null)
            {
                mRegistered = false;
            }
            else
            {
                string sHardware = Hardware.GetHardwareID();

                try
                {
                    // Decrypting the stored activation code with the registration code must
                    // reproduce this machine's hardware ID. The comparison ignores case, so an
                    // activation made on a different machine fails here.
                    string creg = Encryption.CryptRfc(activationcode, regcode, false);

                    if (creg == null)
                    {
                        mRegistered = false;
                    }
                    else
                    {
                        if (sHardware.ToLower() == creg.ToLower())
                        {
                            mRegistered = true;
                        }
                        else
                        {
                            mRegistered = false;
                        }
                    }
                }
                catch
                {
                    FailedReason = "Invalid licence details";
                    mRegistered = false;
                }
            }


            if (!mRegistered)
            {
                // Without a valid registration, the product type depends only on the trial.
                // Studio3 applies while trial days remain, Original otherwise. FailedReason is
                // cleared because this result is not treated as an error.
                if (ReadTrialDaysLeft() > 0)
                {
                    productType = ProductType.Studio3;
                }
                else
                {
                    productType = ProductType.Original;
                }

                FailedReason = "";
                return false;
            }


            string prodType = readSetting("studio-ss");

            string pType = null;
            if (prodType != null)
            {
                try
                {
                    // The stored product key is decrypted with the activation code, and only the
                    // exact text "Studio3" grants Studio3. Anything else, including a failed
                    // decryption, gives Original.
                    pType = Encryption.CryptRfc(prodType, activationcode, false);

                }
                catch
                {
                    pType = null;
                }
            }

            if (pType == ProductType.Studio3.ToString())
            {
                productType = ProductType.Studio3;
            }
            else
            {
                productType = ProductType.Original;
            }

            if (mRegistered && productType == ProductType.Original)
            {
                //but has a trial active
                if (Studio3TrialActive && ReadTrialDaysLeft() > 0)
                {
                    productType = ProductType.Studio3;
                    registeredOriginalUser = true;
                    mRegistered = false;
                    FailedReason = "";

                }
            }

            return mRegistered;
            #endregion
        }

        #endregion

        /// <summary>
        /// Records the total time spent in the Integrator ever
        /// call SessionStarted() when you receive a CanTakeASession bool 
        /// </summary>
        public static void SessionStarted()
        {


            // The first tick comes after one minute and then once each minute. Each tick adds the
            // time since the previous record to the stored total, and SessionEnded adds the final
            // part.
            sessionStartTime = DateTime.Now;
            sessionTimer = new Timer((state) =>
            {
                RecordSessionTime();
            }, null, 60 * 1000, 60 * 1000);
        }

        public static Action<TimeSpan> SessionTimeElapsed;
        static Timer sessionTimer;
        static DateTime sessionStartTime;

        private static void RecordSessionTime()
        {
            // Resetting the start time after each record keeps time from being counted twice. For
            // example, a start at 10:00, a tick at 10:01 and an end at 10:01:30 add 1 minute and
            // then 30 seconds.
            TimeSpan sessionDuration = DateTime.Now.Subtract(sessionStartTime);
            sessionStartTime = DateTime.Now;
            TimeSpan totalSessionTime = TotalRecordedSessionTime;
            totalSessionTime += sessionDuration;

            //write it to the registry
            writeSetting("SessionTime", totalSessionTime.ToString());

            // The timer calls this on a thread-pool thread, so SessionTimeElapsed handlers may run
            // off the caller's thread.
            if (SessionTimeElapsed != null)
            {
                SessionTimeElapsed.Invoke(totalSessionTime);
            }
        }

        /// <summary>
        /// Records the total time spent in the Integrator ever
        /// call SessionEnded() when you leave the intergrator
        /// </summary>
        public static void SessionEnded()
        {
            RecordSessionTime();
        }

        /// <summary>
        /// Returns the total time recorded in the Integrator from the very first time it was run
        /// </summary>
        public static TimeSpan TotalRecordedSessionTime
        {
            get
            {
                string s = readSetting("SessionTime");
                TimeSpan sessionTime = TimeSpan.MaxValue;
                // TryParse overwrites the initial MaxValue, so a missing or unparseable setting
                // yields TimeSpan.Zero, and the total then starts counting from zero.
                TimeSpan.TryParse(s, out sessionTime);
                return sessionTime;
            }
        }



        public static bool CheckIfDetailsChanged(string regCode, DateTime? expiryDate, bool boltonGS)
        {
            // Returns false only when all three match the stored values. Two null expiry dates
            // count as equal. A stored expiry is read back from a short date string as midnight,
            // so an argument with a time of day compares unequal.
            if (RegCode == regCode && ExpiryDate == expiryDate && BoltOnGreenScreen == boltonGS) { return false; }
            return true;
        }


        public static DateTime? ExpiryDate
        {

            get
            {
                try
                {
                    //Now single user licence
                    string expiryD = readSetting("expiryDate");
                    DateTime? expiryDate = null;
                    // Empty or unparseable stored text gives null, which means no expiry to
                    // LicenceDaysLeft and CheckIfDetailsChanged.
                    if (!string.IsNullOrWhiteSpace(expiryD))
                    {
                        DateTime epDT;
                        if (DateTime.TryParse(expiryD, out epDT))
                        {
                            expiryDate = epDT;
                        }
                    }
                    return expiryDate;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }
    }
}

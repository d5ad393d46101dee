/*
 * Checks ZuRegistration's licence logic against a registry store that mono keeps in a temporary
 * folder named once per test run. The constructor points mono at that folder and empties it, so
 * each test starts from a machine with no settings. Some tests then run dseta.exe, which sees the
 * same store and starts the trial. Others write dates, codes or licence types through the
 * ModifyRegistry in Settings and ask ZuRegistration again. The results are read back through
 * ZuRegistration's static members, so these tests run in the Registry collection and not side by
 * side with others.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BeldaRex;
using Microsoft.Win32;
using procRA;
using ZuModReg;
using Xunit;

namespace Tests
{
    // ZuRegistration keeps its state in static fields and all settings share one registry store.
    [Collection("Registry")]
    public class LicenceTests
    {
        /// <summary>
        /// Static, so every test in the class shares one path; the Guid keeps separate runs from
        /// reading each other's leftovers.
        /// </summary>
        static readonly string Store = Path.Combine(Path.GetTempPath(), "licence-tests-" + Guid.NewGuid().ToString("N"));
        static readonly ModifyRegistry Settings = new ModifyRegistry(Registry.LocalMachine);

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and each one
        /// sees an empty store.
        /// </summary>
        public LicenceTests()
        {
            // mono reads MONO_REGISTRY_PATH on the first registry access; dseta inherits it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
            // Deleting the folder removes what earlier tests and dseta wrote, so no trial, code or
            // date carries over.
            if (Directory.Exists(Store)) { Directory.Delete(Store, true); }
        }

        static void RunDseta()
        {
            // dseta.exe must sit beside the test assembly; if it is missing, the process start
            // fails and so does the test.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dseta.exe");
            // With UseShellExecute false the child gets this process's environment, including
            // MONO_REGISTRY_PATH, so dseta writes into the same store the tests read.
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                p.WaitForExit();
                // A nonzero exit fails the test here, before any licence assertion can pass on
                // stale values.
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void CleanMachineRunsOriginalUntilDsetaStartsTheTrial()
        {
            string reason;
            // An empty store means no registration, the Original edition and no trial days.
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.Equal(ProductType.Original, ZuRegistration.Product);
            Assert.Equal(0, ZuRegistration.TrialDaysLeft());

            RunDseta();
            // After dseta the check still fails, since a trial is not a registration, but the
            // product becomes Studio3 with 7 days left.
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.Equal(ProductType.Studio3, ZuRegistration.Product);
            Assert.Equal(7, ZuRegistration.TrialDaysLeft());
        }

        [Fact]
        public void TrialCountsDownFromTheFirstInstallDate()
        {
            RunDseta();
            // Moving the install date back 3 days gives 7 - 3 = 4 days left, so the second dseta
            // run must keep this date rather than restart the trial.
            Settings.Write("DateInstalled", DateTime.Now.AddDays(-3).ToString("o", CultureInfo.InvariantCulture));
            string lastRun = Settings.Read("DateLastRun");

            RunDseta();
            Assert.Equal(4, ZuRegistration.TrialDaysLeft());
            // The second run must still stamp DateLastRun afresh.
            Assert.NotEqual(lastRun, Settings.Read("DateLastRun"));

            // Eight days back is past the 7-day trial; the result is 0, not -1, read without
            // running dseta again.
            Settings.Write("DateInstalled", DateTime.Now.AddDays(-8).ToString("o", CultureInfo.InvariantCulture));
            Assert.Equal(0, ZuRegistration.TrialDaysLeft());
        }

        [Fact]
        public void WrongNetworkOrActivationCodeIsRefused()
        {
            string reason;
            Settings.Write("NetworkCode", "not-a-licence-code");
            // The licensee text is encrypted under the same code, so the pair matches but is still
            // no valid licence; the reason text is fixed.
            Settings.Write("NetworkLicenceTo", Encryption.CryptRfc("A School", "not-a-licence-code", true));
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.Equal("Invalid licence details", reason);

            // Emptying NetworkCode sends the check down the activation path, where an invalid
            // global-ss with a regc still leaves the Original edition.
            Settings.Write("NetworkCode", "");
            Settings.Write("global-ss", "not-an-activation-code");
            Settings.Write("regc", "REG-0001");
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.False(ZuRegistration.Registered);
            Assert.Equal(ProductType.Original, ZuRegistration.Product);
        }

        [Fact]
        public void ExpiredLicenceAndInvalidNetworkDetailsLeaveTheOriginalEdition()
        {
            string reason;
            // A running trial gives the full edition; each failure must take it away again.
            RunDseta();
            // The date uses the current culture's short format and lies in the past, which removes
            // the trial's Studio3 edition.
            Settings.Write("expiryDate", DateTime.Now.AddDays(-1).ToShortDateString());
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.Equal("Licence has expired", reason);
            Assert.Equal(ProductType.Original, ZuRegistration.Product);

            // Emptying expiryDate brings the running trial's Studio3 back, and the invalid network
            // details then take it away again.
            Settings.Write("expiryDate", "");
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.Equal(ProductType.Studio3, ZuRegistration.Product);
            Settings.Write("NetworkCode", "not-a-licence-code");
            Settings.Write("NetworkLicenceTo", Encryption.CryptRfc("A School", "not-a-licence-code", true));
            Assert.False(ZuRegistration.CheckIfRegistered(out reason));
            Assert.Equal("Invalid licence details", reason);
            Assert.Equal(ProductType.Original, ZuRegistration.Product);
        }

        [Fact]
        public void LimitedNetworkLicenceRefusesASessionWhenEverySeatIsTaken()
        {
            // ZU05UL allows six sessions with this one: six of other machines leave none free, and
            // a file not written for five minutes is stale, so it frees a seat.
            string share = Directory.CreateDirectory(Path.Combine(Store, "share")).FullName;
            Settings.Write("NetworkCode", "seat-test");
            // The licence type name is encrypted under the network code, as the check expects to
            // read it.
            Settings.Write("NetworkLicenceType", Encryption.CryptRfc(LicenceType.ZU05UL.ToString(), "seat-test", true));
            // This static path stays set after the test, but it lies inside Store, so the next
            // constructor deletes the folder.
            ZuRegistration.NetworkShareLicencePath = share;
            for (int i = 0; i < 6; i++)
                File.WriteAllText(Path.Combine(share, "user_machine" + i + ".zlk"), "");
            Assert.False(ZuRegistration.CheckForFreeActiveSessions());

            string stale = Path.Combine(share, "user_machine0.zlk");
            // Six minutes is past the five-minute limit, so the check deletes this file and counts
            // one seat as free.
            File.SetLastWriteTime(stale, DateTime.Now.AddMinutes(-6));
            Assert.True(ZuRegistration.CheckForFreeActiveSessions());
            Assert.False(File.Exists(stale));
        }

        [Fact]
        public void CompareVersionsTellsWhetherTheSecondIsNewer()
        {
            // 1 means the second version is newer, -1 the first, 0 equal: "0001" < "0010", the
            // leading 3 beats 2, and "2.0" equals "2.0.0".
            Assert.Equal(1, ZuRegistration.CompareVersions("2.00.0001", "2.00.0010"));
            Assert.Equal(-1, ZuRegistration.CompareVersions("3.1", "2.9.9"));
            Assert.Equal(0, ZuRegistration.CompareVersions("2.0", "2.0.0"));
        }

        [Fact]
        public void ModifyRegistryKeepsValuesBetweenInstances()
        {
            // The store was emptied, so the key is absent; Write returns null on success, and a
            // fresh instance reads the value, so values live in the store, not the instance.
            Assert.Null(Settings.Read("InstallDir"));
            Assert.Null(new ModifyRegistry(Registry.LocalMachine).Write("InstallDir", "/opt/app/"));
            Assert.Equal("/opt/app/", new ModifyRegistry(Registry.LocalMachine).Read("InstallDir"));
        }
    }
}

/*
 * Tests exercise the content-update program in two ways: they start the built executable under
 * mono in a temporary folder and check its exit code, and they call ContentInfo, ProductInfoAce
 * and ProductInfoInvAddIn directly. Each test writes a products.ini file and points MSI_PRODUCTS
 * at it, and that file decides which products and folders count as installed. Process environment
 * variables stay set after a test ends, so each test sets the ones it needs. InstallEnglish and
 * OnlyLanguage build a one-language install and read back its single language. StartTests share
 * one machine that StartedMachine prepares by running the stubs/start script once, then inspect
 * what that run left.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

// ContentInfo.SourcePath and the open Windows Installer handle are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AceContentUpdate.Tests
{
    public class ContentUpdateTests
    {
        /// <summary>
        /// Bin is the folder of the assembly holding ContentInfo, with a trailing slash so file
        /// names can be appended directly.
        /// </summary>
        internal static readonly string Bin = Path.GetDirectoryName(typeof(ContentInfo).Assembly.Location) + "/";
        /// <summary>
        /// Root is four levels above Bin; stubs/package and stubs/start are found from there.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
        static readonly string Package = Path.Combine(Root, "stubs/package");

        internal static string NewFolder()
        {
            // Every call makes a new randomly named folder under the temp path, and nothing here
            // deletes it afterward.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static int Run(string program, string arguments, string folder)
        {
            // The child process runs with UseShellExecute off in the given folder; its output is
            // not captured, only the exit code after a blocking wait.
            ProcessStartInfo psi = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false };
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// The main product installed in en-US alone, as the stand-in's products file says, with
        /// the folders that it names.
        /// </summary>
        static ProductInfoAce InstallEnglish(string properties, out string machine)
        {
            machine = NewFolder();
            foreach (string folder in new[] { "Program", "Roaming", "Shared", "Symbols", "SharedSymbols" })
                Directory.CreateDirectory(machine + "/" + folder);
            // $M in the text is replaced with the machine folder, so the ini paths point at the
            // folders just created; one character of the section name depends on
            // Is64BitOperatingSystem, and extra properties are appended after LANG2LONG.
            File.WriteAllText(machine + "/products.ini", ("[{28B89EEF-A107-0409-2" + (Environment.Is64BitOperatingSystem ? "1" : "0") +
                "02-CF3F3A09B77D}]\nInstallLocation=$M/Program/\nAESYMLIBFOLDER=$M/Symbols\nROAMINGUSERMYDOCSACADEFOLDER=$M/Roaming/\nLANG2LONG=en-US\n" +
                properties).Replace("$M", machine));
            // MSI_PRODUCTS must be set before ProductInfoAce is built, because the new object
            // reads the installed products from this file.
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", machine + "/products.ini");
            return new ProductInfoAce(new ContentInfo(Package + "/ContentInfo.xml").Products["Acade"]);
        }

        static LanguageAce OnlyLanguage(ProductInfoAce ace)
        {
            // The languages live in a non-public field read by reflection; Assert.Single fails
            // unless exactly one language was found.
            return Assert.Single((Collection<LanguageAce>)typeof(ProductInfoAce)
                .GetField("InstalledLanguages", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ace));
        }

        [Fact]
        public void StartsOnlyBesideContentInfoAndResolvesThePackageFolder()
        {
            string folder = NewFolder();
            // The executable is copied without ContentInfo.xml beside it, so the run must end with
            // exit code 1.
            File.Copy(Bin + "AceContentUpdate.exe", folder + "/AceContentUpdate.exe");
            Assert.Equal(1, Run("mono", "AceContentUpdate.exe", folder));

            ContentInfo info = new ContentInfo(Package + "/ContentInfo.xml");
            // SourcePath is static and set by the constructor to the package folder plus a
            // backslash, so it holds whatever the latest ContentInfo loaded.
            Assert.Equal(Package + "\\", ContentInfo.SourcePath);
            Assert.True(File.Exists(ContentInfo.mergeToolsDirectory + "cdb.exe"));
            Assert.True(Directory.Exists(ContentInfo.SourcePath + info.Products["Acade"].Manufacturers["ALPHA"].Path));
        }

        [Fact]
        public void DescriptionWrittenReadsBackTheSame()
        {
            ContentInfo info = new ContentInfo(Package + "/ContentInfo.xml");
            string file = NewFolder() + "/ContentInfo.xml";
            info.saveToXml(file);
            // The file is made read-only so the second save shows that saving over a read-only
            // file does not throw.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            info.saveToXml(file);

            ContentInfo back = new ContentInfo(file);
            // Comparing the XML of the original and the reloaded description checks a full round
            // trip.
            Assert.Equal(info.GetXML(), back.GetXML());
            Assert.Equal("Tools", back.ToolsFolder);
            Assert.Equal("de-DE", back.Products["Acade"].SupportedLanguages["407"].Abbr);
            Assert.Equal(YesNo.yes, back.Products["Acade"].Manufacturers["BETA"].Plc);
            Assert.Equal("Symbols\\Alpha", back.Products["Acade"].Symbols["ALPHA"].SourcePath);
            Assert.Equal("Parts3D", back.Products["InvAddIn"].Inventor3dParts.Path);
        }

        [Fact]
        public void WorksOutTheFoldersOfEachInstalledLanguage()
        {
            string m;
            // A second section is appended so that ProductInfoAce still finds its product, and
            // ProductInfoInvAddIn, checked at the end, finds one too.
            ProductInfoAce ace = InstallEnglish("[{7F4DD591-31" + (Environment.Is64BitOperatingSystem ? "64" : "32") +
                "-0001-0000-7107D70F3DB4}]\n", out m);
            LanguageAce english = OnlyLanguage(ace);
            Assert.Equal("en-US", english.localeDir);
            // Expected paths mix forward slashes from products.ini with the backslashes the code
            // adds, e.g. "/Program/" followed by "Acade\UserDataCache\...", so the comparison is
            // on the exact string.
            Assert.Equal(m + "/Program/Acade\\UserDataCache\\My Documents\\Acade 2027\\AeData\\en-US\\", english.userDataCacheAeDataDir);
            Assert.Equal(m + "/Roaming/AeData\\en-US\\", english.roamingAeDataDir);
            // Without SHAREDSUPPORT in the ini, no shared data folder is set.
            Assert.Null(english.deploymentSharedAeDataDir);
            Assert.Equal(m + "/Symbols\\", ace.symbolLibsFolder);
            Assert.True(new ProductInfoInvAddIn(new Product()).IsInstalled);
        }

        [Fact]
        public void SharedSettingsPointAtTheSharedFolders()
        {
            string m;
            // With both shared flags set to 1 and their paths given, the shared data folder is
            // filled in and the symbol folder moves to the shared one.
            ProductInfoAce ace = InstallEnglish("SHAREDSUPPORT=1\nNETSHAREDSUPPORTPATH=$M/Shared\nSHAREDSYMBOL=1\nNETSHAREDSYMLIBPATH=$M/SharedSymbols\n", out m);
            Assert.Equal(m + "/Shared\\AeData\\en-US\\", OnlyLanguage(ace).deploymentSharedAeDataDir);
            Assert.Equal(m + "/SharedSymbols\\", ace.symbolLibsFolder);
        }

        [Fact]
        public void NothingInstalledExitsWithOne()
        {
            string folder = NewFolder();
            foreach (string file in new[] { Bin + "AceContentUpdate.exe", Bin + "libMsi.so", Package + "/ContentInfo.xml" })
                File.Copy(file, folder + "/" + Path.GetFileName(file));
            // An empty products.ini means no product is installed, so the program exits with 1.
            File.WriteAllText(folder + "/products.ini", "");
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", folder + "/products.ini");
            Assert.Equal(1, Run("mono", "AceContentUpdate.exe", folder));
            Assert.False(new ProductInfoInvAddIn(new Product()).IsInstalled);
        }

        [Fact]
        public void RerunKeepsTheFirstBackupMergesWithoutRoamingFolderAndAMissingToolOrDatabaseFails()
        {
            // This test starts its own machine instead of using the fixture, since it edits the
            // files.
            string m = StartedMachine.Start();
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", m + "/products.ini");
            // TEMP is pointed into the machine folder so temporary files stay there.
            Environment.SetEnvironmentVariable("TEMP", m + "/Temp");
            Product acade = new ContentInfo(m + "/Package/ContentInfo.xml").Products["Acade"];
            ProductInfoAce ace = new ProductInfoAce(acade);
            Assert.True(ace.MergeMDBs(acade.Manufacturers));
            string plc = m + "/Roaming/AeData/en-US/Plc/ace_plc.mdb";
            Assert.Equal(4, File.ReadAllLines(plc).Length);
            // The backup is still empty after this second merge, so a rerun keeps the first backup
            // rather than overwriting it.
            Assert.Equal("", File.ReadAllText(plc + ".bak"));

            // Renaming the key drops the roaming folder; the merge must still succeed, the shared
            // database grows from 4 to 6 lines and the roaming one stays at 4.
            File.WriteAllText(m + "/products.ini", File.ReadAllText(m + "/products.ini").Replace("ROAMINGUSERMYDOCSACADEFOLDER", "UNUSED"));
            Assert.True(new ProductInfoAce(acade).MergeMDBs(acade.Manufacturers));
            Assert.Equal(6, File.ReadAllLines(m + "/Shared/AeData/en-US/Plc/ace_plc.mdb").Length);
            Assert.Equal(4, File.ReadAllLines(plc).Length);

            File.Delete(plc);
            // With the database deleted the merge reports false; after restoring it empty,
            // removing cdb.exe also makes it report false.
            Assert.False(ace.MergeMDBs(acade.Manufacturers));
            File.WriteAllText(plc, "");
            File.Delete(m + "/Package/Tools/cdb.exe");
            Assert.False(ace.MergeMDBs(acade.Manufacturers));
        }
    }

    /// <summary>The example package started once, as its users start it, on a new stand-in machine.</summary>
    public class StartedMachine
    {
        /// <summary>
        /// The initializer runs Start once per fixture instance, and xUnit creates the fixture once
        /// for all of StartTests.
        /// </summary>
        public readonly string Folder = Start();

        public static string Start()
        {
            string folder = ContentUpdateTests.NewFolder();
            // The script path is relative to Root, the working folder, and the target folder is
            // quoted so spaces survive; the script must exit 0.
            Assert.Equal(0, ContentUpdateTests.Run("bash", "stubs/start \"" + folder + "\"", ContentUpdateTests.Root));
            return folder;
        }
    }

    public class StartTests : IClassFixture<StartedMachine>
    {
        readonly string machine;

        public StartTests(StartedMachine started)
        {
            machine = started.Folder;
        }

        [Fact]
        public void MergesTheFlaggedDatabasesOfEveryLanguageAndFolder()
        {
            // Three data folders times two locales give six folders, all expected to hold the same
            // merged lines: all four in default_cat, only Alpha in footprint_lookup and only Beta
            // in ace_plc.
            foreach (string data in new[] { "Program/Acade/UserDataCache/My Documents/Acade 2027", "Roaming", "Shared" })
                foreach (string locale in new[] { "en-US", "de-DE" })
                {
                    string folder = machine + "/" + data + "/AeData/" + locale + "/";
                    Assert.Equal(new[] { "Alpha Controls: catalog.txt", "Alpha Controls: footprint.txt", "Beta Drives: catalog.txt", "Beta Drives: plc.txt" },
                        File.ReadAllLines(folder + "Catalogs/default_cat.mdb"));
                    Assert.Equal(new[] { "Alpha Controls: catalog.txt", "Alpha Controls: footprint.txt" }, File.ReadAllLines(folder + "Catalogs/footprint_lookup.mdb"));
                    Assert.Equal(new[] { "Beta Drives: catalog.txt", "Beta Drives: plc.txt" }, File.ReadAllLines(folder + "Plc/ace_plc.mdb"));
                    Assert.True(File.Exists(folder + "Plc/ace_plc.mdb.bak"));
                }
        }

        [Fact]
        public void CopiesTheSymbolSetsWithTheirSubfolders()
        {
            // The Relays subfolder shows that subfolders of a symbol set are copied along with its
            // files.
            Assert.True(File.Exists(machine + "/Symbols/Alpha/Relays/contact.dwg"));
            Assert.True(File.Exists(machine + "/Symbols/Beta/drive.dwg"));
        }

        [Fact]
        public void CopiesThe3DPartsIntoTheAddInLibrary()
        {
            // Exactly one relay.ipt must exist anywhere under Public, whatever subfolder it lands
            // in.
            Assert.Single(Directory.GetFiles(machine + "/Public", "relay.ipt", SearchOption.AllDirectories));
        }
    }
}

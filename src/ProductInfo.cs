/*
 * Detects installed products through Windows Installer and applies package content to them.
 * ProductInfo holds shared release constants, the temp folder, the installed flag and install
 * directory, and a recursive folder copy. ProductInfoAce builds one product code per supported
 * language, opens each through MsiNativeMethods, and gathers the install, symbol-library,
 * shared-deployment and per-language data folders. MergeMDBs then runs cdb.exe to merge each
 * manufacturer's source data into the databases in those folders, and CopyLibraries copies symbol
 * folders. ProductInfoInvAddIn checks for the add-in product and copies 3D-parts content into a
 * public documents folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using System.IO;

namespace AceContentUpdate
{
    public abstract class ProductInfo
    {
        /// <summary>
        /// Substituted into the product-code templates below; ReleaseYear also forms
        /// release-specific folder names such as "Acade 2027".
        /// </summary>
        public static readonly string productId = "A107";
        public static readonly string ReleaseYear = "2027";
        public static readonly string InvVer = "31";

        /// <summary>
        /// Returns TEMP with a trailing backslash, or null when TEMP is unset or names no existing
        /// folder. String concatenation treats that null as empty, so MergeMDBs then works in a
        /// relative MergeDbTemp\ folder.
        /// </summary>
        public static string TempFolderPath
        {
            get
            {
                string strTempPath = Environment.GetEnvironmentVariable("TEMP");
                if (Directory.Exists(strTempPath))
                {
                    if ((strTempPath.Length - 1) != strTempPath.LastIndexOf('\\'))
                        return strTempPath + @"\";
                    return strTempPath;
                }
                return null;
            }
        }

        private bool _IsInstalled;
        public bool IsInstalled
        {
            get { return _IsInstalled; }
        }
        protected void setIsInstalled(bool value = false)
        {
            _IsInstalled = value;
        }

        private string _InstallDirectory;
        public string InstallDirectory
        {
            get { return _InstallDirectory; }
        }
        protected void setInstallDirectory(string value)
        {
            _InstallDirectory = value;
        }

        /// <summary>
        /// Reports the operating system's bitness, not the process's; it selects the 32- or 64-bit
        /// product codes.
        /// </summary>
        public bool Is64Bit
        {
            get { return (Environment.Is64BitOperatingSystem); }
        }

        protected ProductInfo()
        {
        }

        /// <summary>
        /// Copies files, and all subfolders recursively when copySubDirs is set, overwriting
        /// same-named files and leaving extra files in the destination alone. A missing source
        /// folder throws from GetDirectories before anything is created.
        /// </summary>
        protected void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs = true)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            // Subfolders are listed before the destination is created, so a new destination placed
            // directly inside the source is not in this list.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it. 
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the file contents of the directory to copy.
            FileInfo[] files = dir.GetFiles();

            foreach (FileInfo file in files)
            {
                // Create the path to the new copy of the file.
                string temppath = Path.Combine(destDirName, file.Name);

                // Copy the file.
                file.CopyTo(temppath, true);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }

    public class ProductInfoAce : ProductInfo
    {

        /// <summary>
        /// $ProductId$ and $PlatformBit$ are replaced once in the constructor, while $LANG$ is
        /// replaced per supported language, so one product code is tried for each language.
        /// </summary>
        private static readonly string guidTemplate = "{28B89EEF-$ProductId$-0$LANG$-2$PlatformBit$02-CF3F3A09B77D}";
        private static readonly string platformBit32 = "0";
        private static readonly string platformBit64 = "1";

        /// <summary>
        /// Holds one entry per supported language whose product code opened; MergeMDBs merges into
        /// the folders of each.
        /// </summary>
        private Collection<LanguageAce> InstalledLanguages;

        private string _symbolLibsFolder;
        /// <summary>
        /// Adds a trailing backslash unless the value is null or empty, so "D:\Libs" is returned as
        /// "D:\Libs\" and callers can append a subfolder name.
        /// </summary>
        public string symbolLibsFolder
        {
            get
            {
                if (string.IsNullOrEmpty(_symbolLibsFolder)) return _symbolLibsFolder;
                if (_symbolLibsFolder.Length - 1 != _symbolLibsFolder.LastIndexOf(@"\"))
                    return _symbolLibsFolder + @"\";
                return _symbolLibsFolder;
            }
            set { _symbolLibsFolder = value; }
        }

        private bool _isDeploymentSharedMdb;
        public bool isDeploymentSharedMdb
        {
            get { return _isDeploymentSharedMdb; }
        }
        private string _deploymentSharedAeDataPath;
        /// <summary>
        /// Same trailing-backslash rule; the constructor appends "AeData\" to this for each
        /// language's shared data folder.
        /// </summary>
        public string deploymentSharedAeDataPath
        {
            get
            {
                if (string.IsNullOrEmpty(_deploymentSharedAeDataPath)) return _deploymentSharedAeDataPath;
                if (_deploymentSharedAeDataPath.Length - 1 != _deploymentSharedAeDataPath.LastIndexOf(@"\"))
                    return _deploymentSharedAeDataPath + @"\";
                return _deploymentSharedAeDataPath;
            }
            set { _deploymentSharedAeDataPath = value; }
        }

        private bool _isDeploymentSharedSymbol;
        public bool isDeploymentSharedSymbol
        {
            get { return _isDeploymentSharedSymbol; }
        }

        /// <summary>
        /// Set when a product's ROAMINGUSERMYDOCSACADEFOLDER property is found; it is used as a
        /// prefix of each language's roaming data folder, with no backslash added.
        /// </summary>
        private string _roamingUserMyDocsAcadeFolder;

        private string _deploymentSharedLibsPath;
        /// <summary>
        /// Same trailing-backslash rule; when shared symbols are deployed, symbolLibsFolder takes
        /// this value.
        /// </summary>
        public string deploymentSharedLibsPath
        {
            get
            {
                if (string.IsNullOrEmpty(_deploymentSharedLibsPath)) return _deploymentSharedLibsPath;
                if (_deploymentSharedLibsPath.Length - 1 != _deploymentSharedLibsPath.LastIndexOf(@"\"))
                    return _deploymentSharedLibsPath + @"\";
                return _deploymentSharedLibsPath;
            }
            set { _deploymentSharedLibsPath = value; }
        }



        /// <summary>
        /// Tries the product code for each supported language; any successful open marks the
        /// product installed. Folder properties come from the first installed language whose
        /// InstallLocation exists, and are read again for later languages until a roaming folder is
        /// found. Every installed language gets a LanguageAce with its locale folder name and the
        /// derived data directories. The last opened handle stays open in MsiNativeMethods until
        /// the next open or CloseMsiHandle.
        /// </summary>
        public ProductInfoAce(Product pr) : base()
        {
            // initialize the flags
            _isDeploymentSharedMdb = false;
            _isDeploymentSharedSymbol = false;


            this.InstalledLanguages = new Collection<LanguageAce>();
            LanguageAce lAce = null;
            string PropValue = string.Empty;

            // Example: with productId "A107" on a 64-bit system, $ProductId$ becomes A107 and
            // $PlatformBit$ becomes 1; $LANG$ is filled inside the loop.
            string guidTemplateCurrent = guidTemplate;
            guidTemplateCurrent = guidTemplateCurrent.Replace("$ProductId$", ProductInfo.productId);
            if (Is64Bit)
                guidTemplateCurrent = guidTemplateCurrent.Replace("$PlatformBit$", platformBit64);
            else
                guidTemplateCurrent = guidTemplateCurrent.Replace("$PlatformBit$", platformBit32);

            MsiNativeMethods.MsiSetInternalUI(2, IntPtr.Zero);

            // Guards the folder-reading block: it runs again for later installed languages, and
            // can overwrite earlier values, until a roaming folder is found.
            bool roamingUserMyDocsAcadeFolderIdentified = false;
            foreach (Language lang in pr.SupportedLanguages)
            {
                if (MsiNativeMethods.openInstalledMsiProduct(guidTemplateCurrent.Replace("$LANG$", lang.Id)))
                {
                    this.setIsInstalled(true);
                    // InstallLocation is read by the product code that was just opened, not
                    // through the handle; it must name an existing folder, or the folder block is
                    // skipped for this language.
                    if ((!roamingUserMyDocsAcadeFolderIdentified) && MsiNativeMethods.getMsiProductInfo("InstallLocation", out PropValue) && !string.IsNullOrEmpty(PropValue) && Directory.Exists(PropValue))
                    {
                        this.setInstallDirectory(PropValue);
                        if (MsiNativeMethods.getMsiInstalledProductProperty("AESYMLIBFOLDER", out PropValue) && !string.IsNullOrEmpty(PropValue) && Directory.Exists(PropValue))
                        {
                            this.symbolLibsFolder = PropValue;
                        }

                        // Both calls write PropValue: the second replaces it with the shared path,
                        // which is used only when SHAREDSYMBOL was "1". A shared symbol path
                        // replaces the AESYMLIBFOLDER value read just above.
                        if (MsiNativeMethods.getMsiInstalledProductProperty("SHAREDSYMBOL", out PropValue) && PropValue == "1" &&
                            MsiNativeMethods.getMsiInstalledProductProperty("NETSHAREDSYMLIBPATH", out PropValue) && !string.IsNullOrEmpty(PropValue) && Directory.Exists(PropValue))
                        {
                            this._isDeploymentSharedSymbol = true;
                            this.deploymentSharedLibsPath = PropValue;
                            this.symbolLibsFolder = this.deploymentSharedLibsPath;
                        }

                        // Shared support data adds the shared merge target in MergeMDBs for every
                        // language.
                        if (MsiNativeMethods.getMsiInstalledProductProperty("SHAREDSUPPORT", out PropValue) && PropValue == "1" &&
                            MsiNativeMethods.getMsiInstalledProductProperty("NETSHAREDSUPPORTPATH", out PropValue) && !string.IsNullOrEmpty(PropValue) && Directory.Exists(PropValue))
                        {
                            this._isDeploymentSharedMdb = true;
                            this.deploymentSharedAeDataPath = PropValue;
                        }

                        if (MsiNativeMethods.getMsiInstalledProductProperty("ROAMINGUSERMYDOCSACADEFOLDER", out PropValue) && !string.IsNullOrEmpty(PropValue))
                        {
                            this._roamingUserMyDocsAcadeFolder = PropValue;
                            roamingUserMyDocsAcadeFolderIdentified = true;
                        }
                    }

                    // Built for each installed language even when the folder block was skipped;
                    // InstallDirectory then holds an earlier language's value, or null.
                    lAce = new LanguageAce(lang);

                    // localeDir is empty when LANG2LONG is not found, because the helper sets its
                    // out value to empty first. Example: InstallDirectory "C:\P\" and localeDir
                    // "Loc" give "C:\P\Acade\UserDataCache\My Documents\Acade 2027\AeData\Loc\".
                    MsiNativeMethods.getMsiInstalledProductProperty("LANG2LONG", out lAce.localeDir);
                    lAce.userDataCacheAeDataDir = this.InstallDirectory + @"Acade\UserDataCache\My Documents\Acade " + ProductInfo.ReleaseYear + @"\AeData\" + lAce.localeDir + @"\";
                    if (!string.IsNullOrEmpty(this._roamingUserMyDocsAcadeFolder))
                    {
                        lAce.roamingAeDataDir = this._roamingUserMyDocsAcadeFolder + @"AeData\" + lAce.localeDir + @"\";
                    }
                    // The shared path's getter supplies the backslash before "AeData\".
                    if (isDeploymentSharedMdb)
                    {
                        lAce.deploymentSharedAeDataDir = deploymentSharedAeDataPath + @"AeData\" + lAce.localeDir + @"\";
                    }

                    this.InstalledLanguages.Add(lAce);
                }
            }

            // Languages added before the roaming folder was known have no roamingAeDataDir yet, so
            // this pass sets it for all of them. Example: language one is installed but yields no
            // roaming folder, and language two yields "R\"; both end up with "R\AeData\<their
            // locale>\".
            if (!string.IsNullOrEmpty(this._roamingUserMyDocsAcadeFolder))
            {
                foreach (LanguageAce language in this.InstalledLanguages)
                {
                    language.roamingAeDataDir = this._roamingUserMyDocsAcadeFolder + @"AeData\" + language.localeDir + @"\";
                }
            }

        }

        /// <summary>
        /// Merges every given manufacturer into each installed language's databases: first the
        /// user-data cache copy, then the roaming copy, then the shared copy when shared support is
        /// on. Returns false without running anything if cdb.exe is absent from the merge-tools
        /// folder. It stops at the first failed roaming or shared merge and leaves earlier merges
        /// in place; true means every such merge succeeded.
        /// </summary>
        public bool MergeMDBs(Manufacturers Mfgs)
        {
            string strTempPath = ProductInfo.TempFolderPath + "MergeDbTemp" + @"\";

            string PathExeCDB = ContentInfo.mergeToolsDirectory + @"cdb.exe";

            if (!File.Exists(PathExeCDB))
                return false;


            foreach (LanguageAce lang in this.InstalledLanguages)
            {
                foreach (Manufacturer mfg in Mfgs)
                {
                    // The temp folder is emptied and refilled for each manufacturer, so each merge
                    // sees only that manufacturer's source files.
                    if (Directory.Exists(strTempPath))
                        Directory.Delete(strTempPath, true);
                    Directory.CreateDirectory(strTempPath);
                    // mfg.Path is relative to the package folder recorded by ContentInfo.
                    DirectoryCopy(ContentInfo.SourcePath + mfg.Path, strTempPath, true);
                    // The appended backslash is removed for quoting: a trailing backslash before
                    // the closing quote would escape it in the -S argument. After the first pass
                    // the path lacks the backslash, and later Delete and copy calls still accept it.
                    strTempPath = strTempPath.TrimEnd(new char[] { '\\' });

                    // The result of the user-data-cache merge is ignored; only roaming and shared
                    // merges stop the run. Without a roaming folder the roaming merge is skipped.
                    this.MergeManufacturer(PathExeCDB, lang.userDataCacheAeDataDir, strTempPath,
                                                mfg.Catalog, mfg.Footprint, mfg.Plc,
                                                lang.localeDir, mfg.Name);
                    if (lang.roamingAeDataDir != null && !MergeManufacturer(PathExeCDB, lang.roamingAeDataDir, strTempPath,
                                                mfg.Catalog, mfg.Footprint, mfg.Plc,
                                                lang.localeDir, mfg.Name))
                        return false;
                    if (this.isDeploymentSharedMdb)
                    {
                        if (!MergeManufacturer(PathExeCDB, lang.deploymentSharedAeDataDir, strTempPath,
                                                    mfg.Catalog, mfg.Footprint, mfg.Plc,
                                                    lang.localeDir, mfg.Name))
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Runs cdb.exe once for each content type whose flag is yes, in the order catalog,
        /// footprint, PLC, each against its database under MdbDir. A missing target database or a
        /// nonzero exit code returns false at once, so later types are not merged. Before a
        /// database is first merged, a .bak copy is made; an existing .bak is kept, so it holds the
        /// state from before the earliest run.
        /// </summary>
        private bool MergeManufacturer(string exeCDB,
                                    string MdbDir, string MdbSourceDir, YesNo Catalog, YesNo Footprint, YesNo Plc,
                                    string Locale, string Manufacturer)
        {
            string strArguments = string.Empty;
            if (File.Exists(ContentInfo.mergeToolsDirectory + @"cdb.exe"))
            {
                // Double quotes inside the manufacturer name are escaped as \" so they stay inside
                // the quoted -I value. Example: name Mfr1 with Catalog on gives -L "en-US" -I
                // "Mfr1" -C "<MdbDir>Catalogs\default_cat.mdb" -S "<temp folder>".
                strArguments = @"-L ""en-US"" -I """ + (Manufacturer ?? string.Empty).Replace("\"", "\\\"") + @"""";
            }

            // MdbDir must end with a backslash; the data-folder paths built in the constructor all
            // do.
            if (Catalog == YesNo.yes)
            {
                if (!File.Exists(MdbDir + @"Catalogs\default_cat.mdb"))
                    return false;
                string strArgs = strArguments;
                if (!File.Exists(MdbDir + @"Catalogs\default_cat.mdb.bak"))
                    File.Copy(MdbDir + @"Catalogs\default_cat.mdb", MdbDir + @"Catalogs\default_cat.mdb.bak");
                strArgs = strArgs + @" -C """ + MdbDir + @"Catalogs\default_cat.mdb""";
                strArgs = strArgs + @" -S """ + MdbSourceDir + @"""";
                if (RunProgram(exeCDB, strArgs, System.Diagnostics.ProcessWindowStyle.Normal) != 0)
                    return false;
            }
            if (Footprint == YesNo.yes)
            {
                if (!File.Exists(MdbDir + @"Catalogs\footprint_lookup.mdb"))
                    return false;
                string strArgs = strArguments;
                if (!File.Exists(MdbDir + @"Catalogs\footprint_lookup.mdb.bak"))
                    File.Copy(MdbDir + @"Catalogs\footprint_lookup.mdb", MdbDir + @"Catalogs\footprint_lookup.mdb.bak");
                strArgs = strArgs + @" -F """ + MdbDir + @"Catalogs\footprint_lookup.mdb""";
                strArgs = strArgs + @" -S """ + MdbSourceDir + @"""";
                if (RunProgram(exeCDB, strArgs, System.Diagnostics.ProcessWindowStyle.Normal) != 0)
                    return false;
            }


            if (Plc == YesNo.yes)
            {
                if (!File.Exists(MdbDir + @"Plc\ace_plc.mdb"))
                    return false;
                string strArgs = strArguments;
                if (!File.Exists(MdbDir + @"Plc\ace_plc.mdb.bak"))
                    File.Copy(MdbDir + @"Plc\ace_plc.mdb", MdbDir + @"Plc\ace_plc.mdb.bak", false);
                strArgs = strArgs + @" -P """ + MdbDir + @"Plc\ace_plc.mdb""";
                strArgs = strArgs + @" -S """ + MdbSourceDir + @"""";
                if (RunProgram(exeCDB, strArgs, System.Diagnostics.ProcessWindowStyle.Normal) != 0)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Blocks until the started program exits and returns its exit code; the window style
        /// applies to the new process.
        /// </summary>
        private static int RunProgram(string Program, string Arguments = "", System.Diagnostics.ProcessWindowStyle pws = System.Diagnostics.ProcessWindowStyle.Normal)
        {
            // The program path goes unquoted: shell execute takes paths with spaces as they are.
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(Program);
            using (System.Diagnostics.Process p = new System.Diagnostics.Process())
            {
                psi.WindowStyle = pws;
                psi.Arguments = Arguments;
                p.StartInfo = psi;
                p.Start();
                p.WaitForExit();

                return p.ExitCode;
            }
        }

        /// <summary>
        /// Each entry's SourcePath, relative to the package folder, is copied with subfolders into
        /// its Path under the symbol library folder. That folder is the shared path when shared
        /// symbols are deployed.
        /// </summary>
        public void CopyLibraries(Symbols symbs)
        {
            foreach (SymbolFiles smbsFiles in symbs)
            {
                DirectoryCopy(ContentInfo.SourcePath + smbsFiles.SourcePath, symbolLibsFolder + smbsFiles.Path, true);
            }
        }

    }

    public class ProductInfoInvAddIn : ProductInfo
    {

        /// <summary>
        /// $InvVer$ is replaced with InvVer; the operating system's bitness chooses between the 32-
        /// and 64-bit templates.
        /// </summary>
        private static string guidTemplate32 = "{7F4DD591-$InvVer$32-0001-0000-7107D70F3DB4}";
        private static string guidTemplate64 = "{7F4DD591-$InvVer$64-0001-0000-7107D70F3DB4}";


        private string _inventor3dPartsFolder;
        /// <summary>
        /// Adds a trailing backslash to a non-empty value; an empty value stays empty because both
        /// sides of the comparison are -1.
        /// </summary>
        public string inventor3dPartsFolder
        {
            get
            {
                if ((_inventor3dPartsFolder.Length - 1) != (_inventor3dPartsFolder.LastIndexOf(@"\")))
                    return _inventor3dPartsFolder + @"\";
                return _inventor3dPartsFolder;
            }
            set { _inventor3dPartsFolder = value; }
        }

        /// <summary>
        /// The 3D-parts folder is set only when this release's folder under the public documents
        /// exists; otherwise it stays empty, and Main's Directory.Exists check rejects it. Opening
        /// the add-in product replaces the handle MsiNativeMethods holds.
        /// </summary>
        public ProductInfoInvAddIn(Product pr) : base()
        {
            _inventor3dPartsFolder = string.Empty;
            string PublicDir = Environment.GetEnvironmentVariable("PUBLIC");
            string strInv3dPartsDir = PublicDir + @"\Documents\Autodesk\Inventor Electrical Library " + ProductInfo.ReleaseYear;
            if (Directory.Exists(strInv3dPartsDir))
            {
                _inventor3dPartsFolder = strInv3dPartsDir;
            }
            string currentGuid = guidTemplate32;
            if (this.Is64Bit) currentGuid = guidTemplate64;
            currentGuid = currentGuid.Replace("$InvVer$", ProductInfo.InvVer);

            this.setIsInstalled(false);
            if (MsiNativeMethods.openInstalledMsiProduct(currentGuid))
            {
                this.setIsInstalled(true);
            }
        }

        /// <summary>
        /// Copies the package's 3D-parts folder, taken relative to the package folder, into the
        /// existing library folder, overwriting same-named files.
        /// </summary>
        public void CopyLibraries(Inventor3dParts i3dParts)
        {
            if (this.inventor3dPartsFolder != null)
            {
                DirectoryCopy(ContentInfo.SourcePath + i3dParts.Path, this.inventor3dPartsFolder, true);
            }
        }
    }
}

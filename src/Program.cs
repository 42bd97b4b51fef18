/*
 * Wraps the Windows Installer calls the updater needs, and runs the update. MsiNativeMethods keeps
 * one open product handle and the last product code tried in static fields:
 * openInstalledMsiProduct comes first, property reads then use that handle or code, and
 * CloseMsiHandle releases the handle. Main loads ContentInfo.xml from the program folder and
 * requires the main product to be installed. It then merges databases, copies symbol libraries and
 * copies 3D parts as the file's flags ask, returning 0 on success and 1 otherwise.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Xml.Serialization;

namespace AceContentUpdate
{
    /// <summary>
    /// SafeHandleMinusOneIsInvalid treats 0 and -1 as invalid; ReleaseHandle succeeds only when
    /// MsiCloseHandle returns 0.
    /// </summary>
    class MsiHandle : Microsoft.Win32.SafeHandles.SafeHandleMinusOneIsInvalid
    {
        public MsiHandle() : base(true) { }

        protected override bool ReleaseHandle()
        {
            return MsiNativeMethods.MsiCloseHandle(this.handle) == 0;
        }
    }
    static class MsiNativeMethods
    {
        const string MsiDll = "Msi.dll";

        [DllImport(MsiDll, EntryPoint = "MsiOpenProductW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern uint MsiOpenProductW(string szProduct, out MsiHandle hProduct);

        [DllImport(MsiDll, EntryPoint = "MsiOpenPackageW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        public static extern uint MsiOpenPackageW(string szPackagePath, out MsiHandle hProduct);

        [DllImport(MsiDll, EntryPoint = "MsiCloseHandle", ExactSpelling = true)]
        public static extern uint MsiCloseHandle(IntPtr hAny);

        /// <summary>
        /// Reads a property through the open product handle into a 1024-character buffer. On
        /// success len holds the number of characters written, and setting sb.Length to it drops
        /// the rest of the buffer. On any nonzero code, value stays null and the code is returned.
        /// </summary>
        public static uint MsiGetProductProperty(MsiHandle hProduct, string szProperty, out string value)
        {
            StringBuilder sb = new StringBuilder(1024);
            int len = sb.Capacity;
            value = null;
            uint res;
            if ((res = MsiGetProductPropertyW(hProduct, szProperty, sb, ref len)) == 0)
            {
                sb.Length = len;
                value = sb.ToString();
                return res;
            }
            return res;
        }

        [DllImport(MsiDll, EntryPoint = "MsiGetProductPropertyW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiGetProductPropertyW(MsiHandle hProduct, string szProperty, StringBuilder value, ref int length);

        /// <summary>
        /// Every openInstalledMsiProduct replaces this handle, so only the last opened product can
        /// be queried through it.
        /// </summary>
        private static MsiHandle hMsi;

        /// <summary>
        /// Skips a null field, so it can be called again after the handle is already released.
        /// </summary>
        public static void CloseMsiHandle()
        {
            if (hMsi != null) hMsi.Dispose();
            hMsi = null;
        }

        [DllImport(MsiDll, EntryPoint = "MsiSetInternalUI", ExactSpelling = true)]
        public static extern int MsiSetInternalUI(int value, IntPtr hwnd);


        private static string currentProductCode;
        /// <summary>
        /// The code is recorded before the open attempt, so getMsiProductInfo queries the last code
        /// tried even if opening it failed; the result reports only whether the handle opened.
        /// </summary>
        public static bool openInstalledMsiProduct(string productCode)
        {
            CloseMsiHandle();
            currentProductCode = productCode;
            MsiSetInternalUI(2, IntPtr.Zero);
            if (MsiOpenProductW(productCode, out hMsi) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns false with an empty value when the read fails; callers use the value only after
        /// checking the result.
        /// </summary>
        public static bool getMsiInstalledProductProperty(string PropertyName, out string PropertyValue)
        {
            PropertyValue = string.Empty;
            string locVal;
            if (MsiGetProductProperty(hMsi, PropertyName, out locVal) == 0)
            {
                PropertyValue = locVal;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Queries by product code instead of the handle, so it needs no open handle, but it
        /// returns false before any code has been tried.
        /// </summary>
        public static bool getMsiProductInfo(string PropertyName, out string PropertyValue)
        {
            PropertyValue = string.Empty;
            if (string.IsNullOrEmpty(currentProductCode))
            {
                return false;
            }
            StringBuilder sb = new StringBuilder(1024);
            int len = sb.Capacity;
            if (MsiGetProductInfoW(currentProductCode, PropertyName, sb, ref len) == 0)
            {
                sb.Length = len;
                PropertyValue = sb.ToString();
                return true;
            }
            return false;
        }

        [DllImport(MsiDll, EntryPoint = "MsiGetProductInfoW", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern uint MsiGetProductInfoW(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);

    }



    /// <summary>
    /// Values serialize as lower-case "yes" and "no" in XML attributes; other spellings fail
    /// deserialization.
    /// </summary>
    public enum YesNo
    {
        [XmlEnum(Name = "yes")]
        yes = 1,
        [XmlEnum(Name = "no")]
        no = 0
    }
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            // The XML must sit next to the executable. ContentInfo is built outside the try, so a
            // malformed file ends the process with an exception instead of returning 1.
            if (!File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"ContentInfo.xml"))
                return 1;
            ContentInfo cntInfo = new ContentInfo(AppDomain.CurrentDomain.BaseDirectory +
                @"ContentInfo.xml");

            try
            {
                // Indexing a product name that is absent from the XML throws, and the catch turns
                // that into exit code 1.
                ProductInfoAce acadInfo = new ProductInfoAce(cntInfo.Products["Acade"]);
                if (!acadInfo.IsInstalled)
                {
                    MsiNativeMethods.CloseMsiHandle();
                    return 1;
                }
                // Merging runs when any Acade manufacturer has Catalog set to yes; MergeMDBs then
                // merges each manufacturer's flagged types.
                if (cntInfo.isCatalogDBtoBeInstalled())
                    if (!acadInfo.MergeMDBs(cntInfo.Products["Acade"].Manufacturers))
                    {   // the mdb update was not successful so return
                        MsiNativeMethods.CloseMsiHandle();
                        return 1;
                    }
                // Symbol libraries are copied when any Acade manufacturer has Footprint set to
                // yes.
                if (cntInfo.isFootprintDBToBeInstalled())
                    acadInfo.CopyLibraries(cntInfo.Products["Acade"].Symbols);
                // True whenever the XML lists an InvAddIn product; the copy also needs the add-in
                // installed and its library folder present.
                if (cntInfo.is3DpartsToBeInstalled())
                {
                    ProductInfoInvAddIn inv3dParts = new ProductInfoInvAddIn(cntInfo.Products["InvAddIn"]);
                    if (inv3dParts.IsInstalled)
                    {
                        if (Directory.Exists(inv3dParts.inventor3dPartsFolder))
                            inv3dParts.CopyLibraries(cntInfo.Products["InvAddIn"].Inventor3dParts);
                    }
                }
                MsiNativeMethods.CloseMsiHandle();
            }
            catch
            {
                return 1;
            }
            return 0;
        }

    }
}

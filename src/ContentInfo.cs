/*
 * Describes a content package read from an XML file with XmlSerializer: a tools folder and a keyed
 * list of products, each with languages, manufacturers, symbol folders and a 3D-parts folder.
 * Building a ContentInfo from a path loads the XML, then stores the package folder and the
 * merge-tools folder in static properties that other classes read to resolve relative paths. The
 * is...ToBeInstalled methods scan the loaded products to decide which update steps run. GetXML and
 * saveToXml write the object back out. Collections are keyed by Name or Id, so entries can be
 * looked up by string.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace AceContentUpdate
{
    public class ContentInfo
    {
        [XmlAttribute]
        public string ToolsFolder;

        /// <summary>
        /// Static, so all instances share it: the last ContentInfo built from a path sets the
        /// folder against which manufacturer, symbol and 3D-parts paths are resolved.
        /// </summary>
        private static string _SourcePath;
        public static string SourcePath
        {
            get { return _SourcePath; }
        }
        /// <summary>
        /// Ensures a trailing backslash so callers can append relative names directly: in "C:\Pkg"
        /// the last backslash is at index 2, not at Length-1 = 5, so the result is "C:\Pkg\", while
        /// "C:\Pkg\" is kept as is.
        /// </summary>
        private static void setSourcePath(string Path)
        {
            _SourcePath = (Path.Length - 1) == Path.LastIndexOf("\\") ? Path : Path + "\\";
        }

        /// <summary>
        /// Stays null when no instance had a ToolsFolder, so callers that append "cdb.exe" then get
        /// a bare relative name.
        /// </summary>
        private static string _mergeToolsDirectory;
        public static string mergeToolsDirectory
        {
            get { return _mergeToolsDirectory; }
        }
        private static void setMergeToolsDirectory(string Path)
        {
            _mergeToolsDirectory = (Path.Length - 1) == Path.LastIndexOf("\\") ? Path : Path + "\\";
        }

        /// <summary>
        /// Keyed by product name; Main looks up "Acade" and "InvAddIn" here.
        /// </summary>
        public Products Products;

        public ContentInfo()
        {
            this.ToolsFolder = string.Empty;
            this.Products = new Products();
        }
        public ContentInfo(string XMLPath)
        {
            this.ToolsFolder = string.Empty;
            this.LoadFromXML(XMLPath);
            // Keeps the folder that holds the XML file, up to its last separator of either kind, so
            // "C:\\Pkg\\ContentInfo.xml" gives "C:\\Pkg\\" (setSourcePath ends it with a backslash);
            // all relative paths in the XML resolve against this folder.
            ContentInfo.setSourcePath(Path.GetDirectoryName(XMLPath));
            // An empty ToolsFolder leaves the static merge-tools folder at whatever an earlier
            // instance set, or null.
            if (this.ToolsFolder != string.Empty)
            {
                ContentInfo.setMergeToolsDirectory(ContentInfo.SourcePath + this.ToolsFolder);
            }
        }

        /// <summary>
        /// XmlSerializer builds a second ContentInfo through the parameterless constructor, so the
        /// static paths are not set here; only the instance fields are copied over. The reader is
        /// closed in finally even when the XML is malformed, and the exception still reaches the
        /// caller.
        /// </summary>
        private void LoadFromXML(string XMLPath)
        {
            XmlSerializer s = new XmlSerializer(this.GetType());
            StreamReader sr = new StreamReader(XMLPath);
            ContentInfo ci;
            try
            {
                ci = (ContentInfo)s.Deserialize(sr);
            }
            finally
            {
                sr.Close();
            }

            this.ToolsFolder = ci.ToolsFolder;
            this.Products = ci.Products;
        }

        public void saveToXml(string xmlPath)
        {
            // Clears the read-only flag of an existing file first so that opening it for
            // overwrite does not throw.
            if (File.Exists(xmlPath) && (File.GetAttributes(xmlPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                File.SetAttributes(xmlPath, File.GetAttributes(xmlPath) & ~FileAttributes.ReadOnly);
            StreamWriter srw = new StreamWriter(xmlPath, false);
            srw.Write(this.GetXML());
            srw.Close();
        }

        /// <summary>
        /// Serializes through a StringWriter, so the whole text is built in memory before saveToXml
        /// writes it; serializer errors are rethrown unchanged.
        /// </summary>
        public string GetXML()
        {
            string doc = "";

            try
            {
                XmlSerializer serializer = new XmlSerializer(this.GetType());

                // this is default config object
                using (StringWriter sw = new StringWriter())
                {
                    serializer.Serialize(sw, this);
                    doc = sw.ToString();
                }
            }
            catch
            {
                throw;
            }

            return doc;
        }

        public bool isCatalogDBtoBeInstalled()
        {
            return this.isAcadeContentTypeToInstall("Acade", "Catalog");
        }
        public bool isFootprintDBToBeInstalled()
        {
            return this.isAcadeContentTypeToInstall("Acade", "Footprint");
        }
        public bool isPlcDbToBeInstalled()
        {
            return this.isAcadeContentTypeToInstall("Acade", "Plc");
        }
        public bool is3DpartsToBeInstalled()
        {
            return this.isAcadeContentTypeToInstall("InvAddIn", "3DParts");
        }

        /// <summary>
        /// Walks products in file order and stops at the first whose name equals prodName. For
        /// "Acade" it returns whether any of that product's manufacturers has the flag named by
        /// ContentType set to yes; for "InvAddIn" the presence of the product alone returns true,
        /// and ContentType is not consulted. Example: Acade manufacturers (Catalog=no, Plc=yes)
        /// give true for "Plc" and false for "Catalog". If no product matches, the result is false.
        /// </summary>
        private bool isAcadeContentTypeToInstall(string prodName, string ContentType)
        {
            foreach (Product pr in this.Products)
            {
                if (prodName == "Acade" && prodName == pr.Name)
                {
                    foreach (Manufacturer mf in pr.Manufacturers)
                    {
                        if (ContentType == "Catalog" && mf.Catalog == YesNo.yes)
                            return true;
                        if (ContentType == "Footprint" && mf.Footprint == YesNo.yes)
                            return true;
                        if (ContentType == "Plc" && mf.Plc == YesNo.yes)
                            return true;
                    }
                    return false;
                }
                else if (prodName == "InvAddIn" && prodName == pr.Name)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// KeyedCollection rejects a second item with the same key, so a duplicate product name fails
    /// deserialization, and the indexer throws for a name that is absent.
    /// </summary>
    public class Products
        : KeyedCollection<string, Product>
    {
        protected override string GetKeyForItem(Product item)
        {
            return item.Name;
        }
    }
    public class Product
    {

        [XmlAttribute]
        public string Name;

        public SupportedLanguages SupportedLanguages;

        public Manufacturers Manufacturers;

        public Symbols Symbols;

        public Inventor3dParts Inventor3dParts;

        /// <summary>
        /// Inventor3dParts is not created here, so it stays null unless the XML supplies that
        /// element.
        /// </summary>
        public Product()
        {
            this.SupportedLanguages = new SupportedLanguages();
            this.Manufacturers = new Manufacturers();
            this.Symbols = new Symbols();
        }

    }
    public class SupportedLanguages
        : KeyedCollection<string, Language>
    {
        protected override string GetKeyForItem(Language item)
        {
            return item.Id;
        }
    }
    public class Language
    {
        [XmlAttribute]
        public string Abbr;

        [XmlAttribute]
        public string Id;
    }
    /// <summary>
    /// Adds the per-language data directories that ProductInfoAce fills in from installer
    /// properties; the constructor copies only Abbr and Id from the plain Language.
    /// </summary>
    public class LanguageAce : Language
    {
        public string localeDir;
        public string roamingAeDataDir;
        public string deploymentSharedAeDataDir;
        public string userDataCacheAeDataDir;

        public LanguageAce(Language language)
        {
            this.Abbr = language.Abbr;
            this.Id = language.Id;
        }
    }
    public class Manufacturers : KeyedCollection<string, Manufacturer>
    {
        protected override string GetKeyForItem(Manufacturer item)
        {
            return item.Id;
        }
    }
    public class Manufacturer
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public string Path;

        /// <summary>
        /// A missing attribute leaves the enum at its zero value, YesNo.no.
        /// </summary>
        [XmlAttribute]
        public YesNo Catalog;

        [XmlAttribute]
        public YesNo Footprint;

        [XmlAttribute]
        public YesNo Plc;
    }

    public class Symbols : KeyedCollection<string, SymbolFiles>
    {
        protected override string GetKeyForItem(SymbolFiles item)
        {
            return item.Id;
        }
    }
    public class SymbolFiles
    {
        [XmlAttribute]
        public string Id;

        [XmlAttribute]
        public string Name;

        [XmlAttribute]
        public string Path;

        [XmlAttribute]
        public string SourcePath;
    }
    public class Inventor3dParts
    {
        [XmlAttribute]
        public string Path;
    }
}

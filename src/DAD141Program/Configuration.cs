using System;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace DAD141Program
{
    /// <summary>
    /// Implements access to a configuration file.
    /// </summary>
    public static class Configuration
    {
        /// <summary>
        /// Contains the entire xml configuration document
        /// </summary>
        static XmlDocument Doc;

        /// <summary>
        /// File information for the local configuration file
        /// </summary>
        static FileInfo lc;

        /// <summary>
        /// Get the configuration document root node.
        /// 
        /// Check to see if there is a config file
        /// NO: Create one from the default packaged in installation
        /// YES: Read from it.
        /// </summary>
        public static XmlNode RootNode
        {
            // The document is loaded once on first access and then cached. This is not guarded
            // against concurrent first access from several threads. A document that failed to
            // load has no root and is loaded again.
            get
            {
                if (Doc == null || Doc.DocumentElement == null)
                {
                    string[] SplitPath;

                    // Split the executable path into its folder components
                    SplitPath = Application.ExecutablePath.Split(Path.DirectorySeparatorChar);

                    // Filename = DAD141Program.exe
                    string filename = SplitPath[SplitPath.Length - 1];

                    // First part is the name without extension: DAD141Program
                    SplitPath = filename.Split('.');


                    // First find the current user's local app data folder,
                    string userLocalAppData =
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData);

                    // Second make sure there's a folder for the company name
                    StringBuilder sb = new StringBuilder(userLocalAppData);
                    // Configuration lives per user under local application data, in a fixed
                    // subfolder that is created when missing.
                    sb.Append("\\SelreTra");
                    DirectoryInfo di = new DirectoryInfo(sb.ToString());
                    if (di.Exists == false)
                    {
                        di.Create();
                    }

                    // The create a new document to contain the configuration 
                    Doc = new XmlDocument();

                    // Generate a local copy of the configuration filename
                    sb = new StringBuilder(di.FullName);
                    sb.Append('\\');
                    // Only the part before the first dot is used, so "DAD141Program.exe" gives
                    // "DAD141Program.conf".
                    sb.Append(SplitPath[0]);
                    sb.Append(".conf");
                    lc = new FileInfo(sb.ToString());

                    // Read from local configuration
                    if (lc.Exists)
                    {
                        // Load throws XmlException if the per-user file exists but is not
                        // well-formed; no fallback to the packaged default is attempted.
                        Doc.Load(lc.FullName);
                    }
                    else
                    {
                        // Config file aren't there, we need a default packaged in executable dir
                        sb = new StringBuilder(Application.StartupPath);
                        sb.Append('\\');
                        sb.Append(SplitPath[0]);
                        sb.Append(".conf");

                        FileInfo fi = new FileInfo(sb.ToString());

                        if (fi.Exists)
                        {
                            // The packaged default is copied into the per-user folder first, so
                            // later Save calls write to the user's copy and never to the
                            // installation directory.
                            File.Copy(fi.FullName, lc.FullName, true);
                            Doc.Load(lc.FullName);
                        }
                        else
                        {
                            // And worst case create a completely empty config file with just the outer most node name
                            Doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><" + SplitPath[0] + "></" + SplitPath[0] + ">");

                            // Save it
                            Doc.Save(lc.FullName);

                            // Reload it from the saved file
                            Doc = new XmlDocument();
                            // The file is reloaded from disk so that Doc reflects exactly what was
                            // saved.
                            Doc.Load(lc.FullName);
                        }
                    }
                }

                // Return the root element of the configuration
                return Doc.DocumentElement;
            }
        }

        /// <summary>
        /// A convenience method to check for a configuration node.
        /// Has no default.
        /// </summary>
        /// <param name="Name">The name (tag) of the node</param>
        public static XmlNode CheckConf(string Name)
        {
            // Reading RootNode here may create folders and files on first use.
            return CheckConf(RootNode, Name, null);
        }

        /// <summary>
        /// A convenience method to check for a configuration node.
        /// </summary>
        /// <param name="Name">The name (tag) of the node</param>
        /// <param name="Default">The default value if the node isn't there</param>
        public static XmlNode CheckConf(string Name, string Default)
        {
            return CheckConf(RootNode, Name, Default);
        }

        /// <summary>
        /// A convenience method to check for a configuration node.
        /// This allows you to specify a nested tag as the root node.
        /// Has no default.
        /// </summary>
        /// <param name="Name">The name (tag) of the node</param>
        public static XmlNode CheckConf(XmlNode RefNode, string Name)
        {
            return CheckConf(RefNode, Name, null);
        }

        /// <summary>
        /// A convenience method to check for a configuration node.
        /// This allows you to specify a nested tag as the root node.
        /// </summary>
        /// <param name="Name">The name (tag) of the node</param>
        /// <param name="Default">The default value if the node isn't there</param>
        public static XmlNode CheckConf(XmlNode RefNode, string Name, string Default)
        {
            XmlNode RetNode;
            // The indexer returns the first child element with this exact tag, or null. Tags are
            // case-sensitive.
            RetNode = RefNode[Name];
            if (RetNode == null)
            {
                RetNode = RefNode.OwnerDocument.CreateNode(XmlNodeType.Element, Name, null);
                // A null or empty Default leaves the new element with no text, so callers reading
                // InnerText get an empty string.
                if (Default != null && Default.Length > 0)
                {
                    RetNode.InnerText = Default;
                }
                RefNode.AppendChild(RetNode);

                // Every missing node triggers an immediate write of the whole file, so first-run
                // lookups of many settings each save the document.
                Save();
            }
            return RetNode;
        }

        /// <summary>
        /// Save the configuration document to the local configuration file.
        /// </summary>
        public static void Save()
        {
            // Before RootNode has been read, Doc and lc are both null and Save does nothing.
            if (Doc != null)
            {
                Doc.Save(lc.FullName);
            }
        }

    }
}

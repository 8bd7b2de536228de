/*
 * Builds static lists of folders and files that the self-protection configuration marks as
 * protected. The single instance, created by a static initializer, runs the whole chain once. It
 * maps folder tokens to real paths, loads the configuration XML, selects the denied filename and
 * path entries, then expands each value and sorts it into the folder or file list. Any exception
 * along the way is logged and leaves the lists empty or only partly filled; nothing is retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using EPNetDAF;
using ValteTra.Helper;
using ValteTra.Core;
using ValteTra.Helper.Log;
using EPNetDAF.ComServices;

namespace RemediationCommon.Helper
{
    public class SelfProtectionHelper
    {
        static private readonly Type source = typeof(SelfProtectionHelper);
 
        /// <summary>
        /// These lists are set by the private instance constructor rather than a static one, so
        /// they are filled as a side effect of the Instance initializer.
        /// </summary>
        public static List<string> SelfProtectionFolders { get; private set; }

        public static List<string> SelfProtectionFiles { get; private set; }

        static SelfProtectionHelper Instance = new SelfProtectionHelper();

        enum SpSpecialFolder
        {
            WINDIR,
            WINSYSDIR,
            SYSWOWDIR,
            WINDRVDIR,
            CPAPPDATADIR,
            CPCOMMFILEDIR,
            CPEPSDIR,
            ROOT
        }

        static Dictionary<SpSpecialFolder, string> _specialFolders;

        XmlNodeList _nodes;

        private SelfProtectionHelper()
        {
            SelfProtectionFolders = new List<string>();
            SelfProtectionFiles = new List<string>();
            _specialFolders = new Dictionary<SpSpecialFolder, string>();

            try
            {
                FillSpecialFolder();
                XmlDocument vsconfig = LoadVsconfigXml();
                _nodes = ParseSelfProtectionPaths(vsconfig);
                GetSelfProtectionFolders();
            }
            catch(Exception e)
            {
                CallbackLogManager.Instance.Error(source, "Failed to load self protection configuration", e);
            }
        }

        private static void FillSpecialFolder()
        {
            _specialFolders[SpSpecialFolder.WINDIR] = Environment.GetEnvironmentVariable("WINDIR");
            _specialFolders[SpSpecialFolder.WINSYSDIR] = Environment.GetFolderPath(Environment.SpecialFolder.System);
            _specialFolders[SpSpecialFolder.SYSWOWDIR] = Path.Combine(_specialFolders[SpSpecialFolder.WINDIR], "SysWOW64");
            _specialFolders[SpSpecialFolder.WINDRVDIR] = Path.Combine(_specialFolders[SpSpecialFolder.WINSYSDIR], "drivers");
            _specialFolders[SpSpecialFolder.CPAPPDATADIR] = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            _specialFolders[SpSpecialFolder.CPCOMMFILEDIR] = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
            _specialFolders[SpSpecialFolder.CPEPSDIR] = Path.Combine(EnvironmentHelper.ProgramFiles_x86, @"WeldeVel\Endpoint Security");
            // FileInfo.DirectoryName of the Windows folder gives its parent; for example,
            // C:\Windows yields C:\. An unset WINDIR makes Path.Combine throw, which the
            // constructor logs.
            _specialFolders[SpSpecialFolder.ROOT] = new FileInfo(_specialFolders[SpSpecialFolder.WINDIR]).DirectoryName;
        }

        private void GetSelfProtectionFolders()
        {
            foreach (XmlNode node in _nodes)
            {
                // A node without a value attribute throws here, and the constructor's catch then
                // stops processing of all remaining nodes.
                string value = node.Attributes["value"].Value;
                value = ReplaceSpecialFolders(value);

                if (value.Contains("WINSYSDIR"))
                {
                    value = ReplaceSpecialFolders(value.Replace("WINSYSDIR", "SYSWOWDIR")).Trim();
                }

                if (IsDirectory(node))
                {
                    // Folder entries always end with a backslash. Both lists skip duplicates using
                    // case-sensitive string comparison.
                    if (!value.EndsWith(@"\"))
                    {
                        value += @"\";
                    }
                    if (!SelfProtectionFolders.Contains(value))
                    {
                        SelfProtectionFolders.Add(value);
                    }
                }
                else if (!SelfProtectionFiles.Contains(value))
                {
                    SelfProtectionFiles.Add(value);
                }
            }
        }

        private string ReplaceSpecialFolders(string path)
        {
            foreach (KeyValuePair<SpSpecialFolder, string> pair in _specialFolders)
            {
                // This is plain case-sensitive substring replacement of each enum name, such as
                // WINDIR, with its path. Text with no token comes back unchanged.
                path = path.Replace(pair.Key.ToString(), pair.Value);
            }

            return path;
        }

        private XmlDocument LoadVsconfigXml()
        {
            try
            {
                string configText = "";
                string vscfgFileName = DAFWrapper.GetSelfProtectionFileName();

                using (new WowHelper(vscfgFileName))
                {
                    configText = File.ReadAllText(vscfgFileName);
                }

                // Drops anything before the XML declaration. If "<?xml " is absent, IndexOf gives
                // -1 and Substring throws; that error is wrapped in ApplicationException like
                // every other load failure.
                configText = configText.Substring(configText.IndexOf("<?xml "));

                XmlDocument vsconfig = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                vsconfig.XmlResolver = null;
                vsconfig.LoadXml(configText);

                return vsconfig;
            }
            catch (Exception e)
            {
                throw new ApplicationException("LoadVsconfigXml failed", e);
            }
        }

        private XmlNodeList ParseSelfProtectionPaths(XmlDocument vsconfig)
        {
            XmlNode root = vsconfig.DocumentElement;
            // Selects, anywhere in the document, itementry elements whose param is filename or
            // path, under ruleentry elements with allow="false" in the rulegroup named
            // protourfiles.
            return root.SelectNodes("//rulegroup[@name=\"protourfiles\"]/ruleentry[@allow=\"false\"]/itementry[@param=\"filename\" or @param=\"path\"]");
        }     

        private bool IsDirectory(XmlNode node)
        {
            string value = node.Attributes["value"].Value;
            string compareOperator = node.Attributes["operator"] == null ? "" : node.Attributes["operator"].Value ?? "";
            string context = node.Attributes["context"] == null ? "" : node.Attributes["context"].Value ?? "";

            // Missing operator or context attributes count as empty. A node is a folder when its
            // context is dirpath or dircontent or its operator is partialnocase; otherwise it is a
            // file.
            return context == "dirpath" || context == "dircontent" || compareOperator == "partialnocase";
        }
    }
}

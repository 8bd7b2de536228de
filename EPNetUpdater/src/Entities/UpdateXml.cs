/*
 * Maps an update definition document onto objects for XmlSerializer: archives, each with its File
 * and Dir tasks, followed by the registry tasks. Helper methods split the archives into the one
 * flagged as carrying the updater and the rest. Another helper copies a whole definition by
 * serializing it to text and reading it back.
 */
namespace EPNetUpdater.Entities
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// An update definition (UpdateDefinition_N.xml, relevant.xml, UpdateDefinition_Reset.xml): the archives with
    /// their file and folder tasks, and the registry tasks.
    /// </summary>
    [XmlRoot("UpdateDefinition", Namespace = "", IsNullable = false)]
    public class UpdateXml
    {
        [XmlArrayItem("Archive", IsNullable = false)]
        public List<ArchiveXml> Archives { get; set; } = new List<ArchiveXml>();

        [XmlArrayItem("Registry", IsNullable = false)]
        public List<RegistryTaskXml> Registries { get; set; } = new List<RegistryTaskXml>();

        public ArchiveXml GetUpdaterArchive()
        {
            // Takes the first match only. Gives null when no archive is flagged, and ignores any
            // further flagged archive.
            return Archives.FirstOrDefault(archive => archive.UpdaterArchive);
        }

        public IEnumerable<ArchiveXml> GetRegularArchives()
        {
            // Evaluated lazily, so it reflects Archives as they are when enumerated, not when
            // called.
            return Archives.Where(archive => !archive.UpdaterArchive);
        }

        public UpdateXml Clone()
        {
            // A deep copy that shares no lists with the original. Because paths are written
            // through their getters, the copy's paths are already expanded.
            return ValteTra.Helper.XMLHelper.XMLDeserializeObject<UpdateXml>(ToString());
        }

        public override string ToString()
        {
            return ValteTra.Helper.XMLHelper.XMLSerialize(this);
        }
    }

    public class ArchiveXml
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string SHA1 { get; set; }

        /// <summary>
        /// The archive that carries a new updater, which the replace updater installs.
        /// </summary>
        [XmlAttribute]
        public bool UpdaterArchive { get; set; }

        /// <summary>
        /// The element name picks the concrete type, kept in document order: &lt;File&gt; becomes
        /// FileTaskXML and &lt;Dir&gt; becomes DirTaskXML.
        /// </summary>
        [XmlArrayItem("File", typeof(FileTaskXML), IsNullable = false)]
        [XmlArrayItem("Dir", typeof(DirTaskXML), IsNullable = false)]
        public List<FileSystemTask> Tasks { get; set; } = new List<FileSystemTask>();
    }

    public class ServiceXml
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public ServiceActionXml ServiceAction { get; set; }

        /// <summary>
        /// Kept as raw text; nothing here parses it as a bool.
        /// </summary>
        [XmlAttribute]
        public string IgnoreRestart { get; set; }
    }

    public class ProcessXml
    {
        [XmlAttribute]
        public string Name { get; set; }
    }
}

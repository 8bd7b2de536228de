namespace EPNetUpdater.Entities
{
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// A registry task: the value Value under Key (below HKLM\SOFTWARE in the 32-bit view) gets Data.
    /// BackupData holds the data it had before the update.
    /// </summary>
    public class RegistryTaskXml
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public string Data { get; set; }

        [XmlAttribute]
        public string BackupData { get; set; }

        [XmlAttribute]
        public RegistryTypeXml Type { get; set; }

        [XmlAttribute]
        public TaskActionXml TaskAction { get; set; }

        [XmlAttribute]
        public bool Force { get; set; }

        [XmlArrayItem("Service", IsNullable = false)]
        public List<ServiceXml> Services { get; set; } = new List<ServiceXml>();
    }
}

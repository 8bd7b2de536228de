namespace EPNetUpdater.Entities
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xsd2Code", "3.4.0.32990")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public enum ServiceActionXml
    {

        /// <remarks/>
        None,

        /// <remarks/>
        Reload,

        /// <remarks/>
        Restart,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xsd2Code", "3.4.0.32990")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public enum TaskActionXml
    {

        /// <remarks/>
        Update,

        /// <remarks/>
        Delete,

        /// <remarks/>
        Add,

        /// <remarks/>
        Replace,
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xsd2Code", "3.4.0.32990")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public enum RegistryTypeXml
    {

        /// <remarks/>
        Binary,

        /// <remarks/>
        DWord,

        /// <remarks/>
        QWord,

        /// <remarks/>
        String,

        /// <remarks/>
        MultiString,

        /// <remarks/>
        ExpandString,

        /// <remarks/>
        None,

        /// <remarks/>
        Unknown,
    }
}

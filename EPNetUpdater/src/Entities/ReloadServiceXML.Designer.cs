namespace EPNetUpdater.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xsd2Code", "3.4.0.32990")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ReloadServiceXML {

        private List<ReloadFileXML> reloadFileXML;

        private string nameField;

        public ReloadServiceXML()
        {
            this.reloadFileXML = new List<ReloadFileXML>();
        }

        /// <remarks/>
        [XmlElement("File")]
        public List<ReloadFileXML> Files
        {
            get
            {
                return this.reloadFileXML;
            }
            set
            {
                this.reloadFileXML = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
    }
}

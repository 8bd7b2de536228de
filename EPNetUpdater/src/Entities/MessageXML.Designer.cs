namespace EPNetUpdater.Entities
{
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("Xsd2Code", "3.4.0.32990")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false, ElementName = "Message")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class MessageXML {

        private System.Collections.Generic.List<ReloadServiceXML> reloadServicesXml;

        private string id;

        public MessageXML()
        {
            this.reloadServicesXml = new System.Collections.Generic.List<ReloadServiceXML>();
        }
        /// <remarks/>
        [System.Xml.Serialization.XmlArrayItemAttribute("Service", IsNullable=false)]
        public System.Collections.Generic.List<ReloadServiceXML> ReloadServices
        {
            get
            {
                return this.reloadServicesXml;
            }
            set
            {
                this.reloadServicesXml = value;
            }
        }

        /// <remarks/>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ID {
            get {
                return this.id;
            }
            set {
                this.id = value;
            }
        }

        public override string ToString()
        {
            return ValteTra.Helper.XMLHelper.XMLSerialize(this, false, true);
        }
    }
}

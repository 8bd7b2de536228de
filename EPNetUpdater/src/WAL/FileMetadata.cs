/*
 * Maps the SOAP getMetaData message to and from XML through XmlSerializer attributes. SOAPEnvelope
 * is the root; its body property holds a ResponseBody<getMetaData>, whose getMetaData property
 * holds the request or response payload. The payload carries the caller's credentials as qualified
 * attributes and zero or more MetaData records, each describing one downloadable file with its
 * version, size, hashes and download address. The classes hold no logic, so every check on the
 * values happens in the code that reads them.
 */
namespace EPNetUpdater.WAL
{
    using System;
    using System.Xml;
    using System.Xml.Serialization;

    #pragma warning disable 1591

    /// <summary>
    /// XmlSerializer mappings for the SOAP getMetaData exchange. Element and attribute names and
    /// namespaces must match the wire format exactly, and a renamed property changes what is read
    /// or written.
    /// </summary>
    public class FileMetadata
    {

        /// <remarks/>
        [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        [XmlRoot(ElementName = "Envelope", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class SOAPEnvelope
        {
            /// <summary>
            /// Maps an attribute named soap in the SOAP envelope namespace; when the property is
            /// null, XmlSerializer writes no attribute.
            /// </summary>
            [XmlAttribute(AttributeName = "soap", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
            public string soap { get; set; }

            /// <summary>
            /// Maps an attribute named xsd in the XML Schema namespace; a null value is left out on
            /// write.
            /// </summary>
            [XmlAttribute(AttributeName = "xsd", Namespace = "http://www.w3.org/2001/XMLSchema")]
            public string xsd { get; set; }

            /// <summary>
            /// Maps an attribute named xsi in the XML Schema instance namespace; a null value is
            /// left out on write.
            /// </summary>
            [XmlAttribute(AttributeName = "xsi", Namespace = "http://www.w3.org/2001/XMLSchema-instance")]
            public string xsi { get; set; }
            
            /// <summary>
            /// The body is typed to getMetaData, so this envelope can carry only that payload.
            /// </summary>
            [XmlElement(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
            public ResponseBody<getMetaData> body { get; set; }

            /// <summary>
            /// XmlNamespaceDeclarations makes the serializer emit these prefixes on the root, so
            /// the envelope is written with the "soap" prefix instead of a generated one.
            /// </summary>
            [XmlNamespaceDeclarations] public XmlSerializerNamespaces xmlns = new XmlSerializerNamespaces();

            /// <summary>
            /// XmlSerializer needs this public parameterless constructor to create the envelope
            /// before it fills the properties, so the prefix table is filled on both read and
            /// write.
            /// </summary>
            public SOAPEnvelope()
            {
                // The URI here must be the same string as the envelope's XmlRoot and XmlType
                // namespace; if the two differ, the soap prefix no longer applies to the envelope
                // elements.
                this.xmlns.Add("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            }

        }

        /// <summary>
        /// This XmlRoot only takes effect when a ResponseBody is serialized on its own; inside
        /// SOAPEnvelope, the XmlElement on the body property sets the element name and namespace.
        /// </summary>
        [XmlRoot(ElementName = "Body", Namespace = "http://schemas.xmlsoap.org/soap/envelope/")]
        public class ResponseBody<T> 
        { 
            /// <summary>
            /// The payload element is serialized in the urn:downloadcenter namespace while the Body
            /// stays in the SOAP envelope namespace.
            /// </summary>
            [XmlElement(Namespace = "urn:downloadcenter")] 
            public T getMetaData { get; set; } 
        }


        /// <remarks/>
        [System.SerializableAttribute()]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:downloadcenter")]
        [System.Xml.Serialization.XmlRootAttribute(Namespace="urn:downloadcenter", IsNullable=false)]
        public class getMetaData {
            
            /// <summary>
            /// Each repeated MetaData element becomes one array item. An empty response leaves this
            /// null rather than an empty array.
            /// </summary>
            private getMetaDataMetaData[] metaDataField;
            
            /// <summary>
            /// client, stn, userID and userPassword are namespace-qualified attributes
            /// (Form=Qualified), so they carry the urn:downloadcenter prefix on the wire.
            /// </summary>
            private string clientField;
            
            /// <summary>
            /// Carried in the same qualified attribute form as client; XmlSerializer does no
            /// validation, so any text is accepted.
            /// </summary>
            private string stnField;
            
            private string userIDField;
            
            /// <summary>
            /// Kept as the plain string it is given and written out as attribute text.
            /// </summary>
            private string userPasswordField;
            
            /// <remarks/>
            [System.Xml.Serialization.XmlElementAttribute("MetaData")]
            public getMetaDataMetaData[] MetaData {
                // Returns the stored array itself, so changes to its elements are visible through
                // this object.
                get {
                    return this.metaDataField;
                }
                set {
                    // Assigning null here means no MetaData elements are written.
                    this.metaDataField = value;
                }
            }
            
            /// <remarks/>
            [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
            public string client {
                get {
                    return this.clientField;
                }
                set {
                    this.clientField = value;
                }
            }
            
            /// <remarks/>
            [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
            public string stn {
                get {
                    return this.stnField;
                }
                set {
                    this.stnField = value;
                }
            }
            
            /// <remarks/>
            [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
            public string userID {
                get {
                    return this.userIDField;
                }
                set {
                    this.userIDField = value;
                }
            }
            
            /// <remarks/>
            [System.Xml.Serialization.XmlAttributeAttribute(Form=System.Xml.Schema.XmlSchemaForm.Qualified)]
            public string userPassword {
                get {
                    return this.userPasswordField;
                }
                set {
                    this.userPasswordField = value;
                }
            }
        }
        
        /// <remarks/>
        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="urn:downloadcenter")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class getMetaDataMetaData {
            
            /// <summary>
            /// Index and FileSize are long, so a non-numeric value in the XML fails the whole
            /// deserialization.
            /// </summary>
            private long indexField;
            
            /// <summary>
            /// Product and ProductDisplayName are separate fields, and nothing here keeps the two
            /// consistent.
            /// </summary>
            private string productField;
            
            private string productDisplayNameField;
            
            private string osField;
            
            private string oSDisplayNameField;
            
            private string versionField;
            
            private string versionDisplayNameField;
            
            /// <summary>
            /// The version parts are bytes, so values above 255 or below 0 fail deserialization.
            /// </summary>
            private byte majorVersionField;
            
            /// <summary>
            /// Like MajorVersion, this takes values from 0 to 255 only.
            /// </summary>
            private byte minorVersionField;
            
            private byte subMinorVersionField;
            
            /// <summary>
            /// Like most string fields here, this is stored exactly as read, without trimming or
            /// checks.
            /// </summary>
            private string vendorField;
            
            /// <summary>
            /// Fields typed object hold whatever the serializer reads for them, such as XmlNode
            /// content, and are not interpreted here.
            /// </summary>
            private object bundleField;
            
            /// <summary>
            /// File name as sent by the server; it is not checked against any path rules here.
            /// </summary>
            private string fileNameField;
            
            private string fileTypeField;
            
            /// <summary>
            /// A long, so an XML value outside the range of a 64-bit signed integer fails
            /// deserialization.
            /// </summary>
            private long fileSizeField;
            
            /// <summary>
            /// Kept as text and not parsed as a date, so an unexpected date format does not fail
            /// deserialization.
            /// </summary>
            private string fileDateField;
            
            private object fileCommentField;
            
            private object fileDescriptionField;
            
            private object fileRevisionField;
            
            private object packageKeyField;
            
            private object applicationCategoryField;
            
            private object fileDisplayNameField;
            
            /// <summary>
            /// MD5 and SHA1 are kept as the strings received. Later comparisons in this program
            /// ignore case.
            /// </summary>
            private string mD5Field;
            
            /// <summary>
            /// Order and Latest are typed object, so no numeric or boolean meaning is applied to
            /// them here.
            /// </summary>
            private object orderField;
            
            private object latestField;
            
            private object cPSignatureField;
            
            private string sHA1Field;
            
            /// <summary>
            /// Held as a string and not checked to be a well-formed URL here.
            /// </summary>
            private string downloadURLField;
            
            private string certificateKeyField;
            
            /// <summary>
            /// Stored as text like FileDate, with no date parsing or expiry check in this class.
            /// </summary>
            private string certificateKeyExpirationDateField;
            
            /// <remarks/>
            public long Index {
                // These properties have no XmlElement attribute, so each element name is the
                // property name, and elements are written in the order the properties are
                // declared.
                get {
                    return this.indexField;
                }
                set {
                    this.indexField = value;
                }
            }
            
            /// <remarks/>
            public string Product {
                get {
                    return this.productField;
                }
                set {
                    this.productField = value;
                }
            }
            
            /// <remarks/>
            public string ProductDisplayName {
                get {
                    return this.productDisplayNameField;
                }
                set {
                    this.productDisplayNameField = value;
                }
            }

            /// <remarks/>
            public string OS {
                get {
                    return this.osField;
                }
                set {
                    this.osField = value;
                }
            }
            
            /// <remarks/>
            public string OSDisplayName {
                get {
                    return this.oSDisplayNameField;
                }
                set {
                    this.oSDisplayNameField = value;
                }
            }
            
            /// <remarks/>
            public string Version {
                // Version is free text, unlike MajorVersion, MinorVersion and SubMinorVersion,
                // which are parsed as bytes; nothing here checks that the string and the three
                // numbers agree.
                get {
                    return this.versionField;
                }
                set {
                    this.versionField = value;
                }
            }
            
            /// <remarks/>
            public string VersionDisplayName {
                get {
                    return this.versionDisplayNameField;
                }
                set {
                    this.versionDisplayNameField = value;
                }
            }
            
            /// <remarks/>
            public byte MajorVersion {
                // Defaults to 0 when the element is absent, so a missing value cannot be told
                // apart from an explicit 0.
                get {
                    return this.majorVersionField;
                }
                set {
                    this.majorVersionField = value;
                }
            }
            
            /// <remarks/>
            public byte MinorVersion {
                get {
                    return this.minorVersionField;
                }
                set {
                    this.minorVersionField = value;
                }
            }
            
            /// <remarks/>
            public byte SubMinorVersion {
                get {
                    return this.subMinorVersionField;
                }
                set {
                    this.subMinorVersionField = value;
                }
            }
            
            /// <remarks/>
            public string Vendor {
                get {
                    return this.vendorField;
                }
                set {
                    this.vendorField = value;
                }
            }
            
            /// <remarks/>
            public object Bundle {
                get {
                    return this.bundleField;
                }
                set {
                    this.bundleField = value;
                }
            }
            
            /// <remarks/>
            public string FileName {
                get {
                    return this.fileNameField;
                }
                set {
                    this.fileNameField = value;
                }
            }
            
            /// <remarks/>
            public string FileType {
                get {
                    return this.fileTypeField;
                }
                set {
                    this.fileTypeField = value;
                }
            }
            
            /// <remarks/>
            public long FileSize {
                // Defaults to 0 when the element is absent, just like Index.
                get {
                    return this.fileSizeField;
                }
                set {
                    this.fileSizeField = value;
                }
            }
            
            /// <remarks/>
            public string FileDate {
                // Returned exactly as received; any caller that needs a date must parse it.
                get {
                    return this.fileDateField;
                }
                set {
                    this.fileDateField = value;
                }
            }
            
            /// <remarks/>
            public object FileComment {
                get {
                    return this.fileCommentField;
                }
                set {
                    this.fileCommentField = value;
                }
            }
            
            /// <remarks/>
            public object FileDescription {
                get {
                    return this.fileDescriptionField;
                }
                set {
                    this.fileDescriptionField = value;
                }
            }
            
            /// <remarks/>
            public object FileRevision {
                get {
                    return this.fileRevisionField;
                }
                set {
                    this.fileRevisionField = value;
                }
            }
            
            /// <remarks/>
            public object PackageKey {
                get {
                    return this.packageKeyField;
                }
                set {
                    this.packageKeyField = value;
                }
            }
            
            /// <remarks/>
            public object ApplicationCategory {
                get {
                    return this.applicationCategoryField;
                }
                set {
                    this.applicationCategoryField = value;
                }
            }
            
            /// <remarks/>
            public object FileDisplayName {
                // Unlike FileName, this is typed object and is not converted to a string.
                get {
                    return this.fileDisplayNameField;
                }
                set {
                    this.fileDisplayNameField = value;
                }
            }
            
            /// <remarks/>
            public string MD5 {
                // Returned as received; callers that compare it with a computed hash need to
                // ignore case, as the field comment notes.
                get {
                    return this.mD5Field;
                }
                set {
                    this.mD5Field = value;
                }
            }
            
            /// <remarks/>
            public object Order {
                get {
                    return this.orderField;
                }
                set {
                    this.orderField = value;
                }
            }
            
            /// <remarks/>
            public object Latest {
                get {
                    return this.latestField;
                }
                set {
                    this.latestField = value;
                }
            }
            
            /// <remarks/>
            public object CPSignature {
                get {
                    return this.cPSignatureField;
                }
                set {
                    this.cPSignatureField = value;
                }
            }
            
            /// <remarks/>
            public string SHA1 {
                // The SHA1 text as received; a missing element leaves this null.
                get {
                    return this.sHA1Field;
                }
                set {
                    this.sHA1Field = value;
                }
            }
            
            /// <remarks/>
            public string DownloadURL {
                // The address is returned unchanged, and callers decide how to use it.
                get {
                    return this.downloadURLField;
                }
                set {
                    this.downloadURLField = value;
                }
            }
            
            /// <remarks/>
            public string CertificateKey {
                // Held as an opaque string; nothing in this class reads its content.
                get {
                    return this.certificateKeyField;
                }
                set {
                    this.certificateKeyField = value;
                }
            }
            
            /// <remarks/>
            public string CertificateKeyExpirationDate {
                // Null when the element is missing; otherwise the text is exactly as the server
                // sent it.
                get {
                    return this.certificateKeyExpirationDateField;
                }
                set {
                    this.certificateKeyExpirationDateField = value;
                }
            }
        }
    }
    #pragma warning restore 1591
}

/*
 * XmlSerializer classes for the EFR policy document. Every type is bound to one XML namespace, so
 * elements in any other namespace are skipped on reading. The classes are marked anonymous and
 * serializable, and they hold only data with no logic.
 */
using System;
using System.Xml.Serialization;

namespace RemediationCommon
{
    /// <summary>
    /// The EFR policy that the agent pushes: its identity and the remediation settings.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    [XmlRoot(Namespace = "http://schema.checkpoint.com/policy/v1/", IsNullable = false)]
    public class EFRPolicy
    {
        public EFRPolicyUepmPolicyInfo UepmPolicyInfo { get; set; }

        public EFRPolicyRemediationPolicy RemediationPolicy { get; set; }
    }

    /// <summary>
    /// Has no members, so any content of this element is dropped when the policy is read.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    public class EFRPolicyRemediationPolicyExclusionPolicy
    {
    }

    /// <summary>
    /// One exclusion list of the policy: its kind and its items.
    /// </summary>
    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    public class EFRPolicyRemediationPolicyEntry
    {
        [XmlAttribute]
        public EFRPolicyRemediationPolicyEntryListType ListType { get; set; }

        /// <summary>
        /// Items are read from &lt;item&gt; children of an ExcludedItemList element. The array
        /// stays null when that element is missing.
        /// </summary>
        [XmlArrayItem("item", IsNullable = false)]
        public EFRPolicyRemediationPolicyEntryExcludedItem[] ExcludedItemList { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    public class EFRPolicyRemediationPolicyEntryExcludedItem
    {
        /// <summary>
        /// Reads as false when the attribute is absent.
        /// </summary>
        [XmlAttribute]
        public bool AvoidTerminateProcess { get; set; }

        /// <summary>
        /// The element's text content, e.g. &lt;item
        /// AvoidTerminateProcess="true"&gt;C:\x.exe&lt;/item&gt; gives a Value of C:\x.exe.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    [Serializable]
    [XmlType(AnonymousType = true, Namespace = "http://schema.checkpoint.com/policy/v1/")]
    public class EFRPolicyRemediationPolicyQuarantinePolicyQuarantineCopyDestination
    {
        public string Path { get; set; }
    }
}

using System;
using System.Reflection;

namespace ValteTra.Helper
{
    /// <summary>
    /// Enum extension methods for the KnownFolderType enum
    /// </summary>
    static class KnownFolderTypeExtensions
    {
        /// <summary>
        /// Gets the GUID of the KnownFolderType.
        /// </summary>
        /// <param name="value">An instance of the KnownFolderType to get the associated GUID for.</param>
        /// <returns>GUID of the KnownFolderType.</returns>
        internal static Guid GetGuid(this KnownFolderType value)
        {
            // Every enum member must carry a KnownFolderGuidAttribute. A value with no matching
            // field makes GetField return null. A member without the attribute leaves the array
            // empty, so attributes[0] throws IndexOutOfRangeException.
            var fieldInfo = typeof(KnownFolderType).GetField(value.ToString());
            var attributes = (KnownFolderGuidAttribute[])fieldInfo.GetCustomAttributes(typeof(KnownFolderGuidAttribute), false);
            return attributes[0].Guid;
        }
    }

    /// <summary>
    /// Provides GUID info for the attributed value
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    class KnownFolderGuidAttribute : Attribute
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance of the KnownFolderGuidAttribute class
        /// </summary>
        /// <param name="guid">string version of the GUID</param>
        internal KnownFolderGuidAttribute(string guid)
        {
            // new Guid throws FormatException on a malformed string. The attribute is built when
            // GetCustomAttributes runs, so the error appears in GetGuid, not at compile time.
            Guid = new Guid(guid);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the guid value.
        /// </summary>
        /// <value>The guid value.</value>
        internal Guid Guid { get; }

        #endregion
    }
}

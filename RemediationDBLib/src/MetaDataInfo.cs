/*
 * Holds one metadata entry as a typed key and a string value.
 */
using RemediationCommon.Types;

namespace RemediationDBLib
{
	public class MetaDataInfo
	{
		public MetadataInfoType Key;
		public string Value;
	}
}

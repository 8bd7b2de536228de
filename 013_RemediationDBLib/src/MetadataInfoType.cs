public enum MetadataInfoType
{
    DbVersion = 1
}

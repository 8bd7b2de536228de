/*
 * Internal contract for a file operation with existence and SHA-1 checks, copy, backup, restore
 * and cloning.
 */
namespace EPNetUpdater.Entities
{
    internal interface IFileSystemTask
    {
        bool Exists();
        bool IsExistBySHA1();

        string ComputeSHA1();
        string ComputeBackupSHA1();

        void Copy();
        void RestoreBackup();
        void CreateBackup();
        FileSystemTask CreateInstance();
    }
}

/*
 * Describes the file and folder tasks that XmlSerializer reads from an update definition, and
 * carries out their copy, hash and backup steps. The base class stores paths as they were set and
 * expands %…% variables on every read. A variable changed later in the process is therefore still
 * picked up. FileTaskXML works on a single file through FileHelper and HashHelper, while
 * DirTaskXML does the same for a whole folder through DirectoryHelper. Backup and restore are
 * plain copies in opposite directions between DestPath and BackupPath.
 */
namespace EPNetUpdater.Entities
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;
    using ValteTra.Helper;

    /// <summary>
    /// A file or folder task of an archive. The paths may hold %…% variables (%WorkingDirectory%,
    /// %BackupDirectory%, %ProgramFiles%, …), which are expanded when they are read.
    /// </summary>
    public abstract class FileSystemTask : IFileSystemTask
    {
        /// <summary>
        /// These fields hold the paths as set, with variables not yet expanded. Read them through
        /// the properties, which expand them.
        /// </summary>
        private string _srcPath, _destPath, _backupPath;

        /// <summary>
        /// XmlSerializer writes through the getter, so a serialized task holds the expanded path
        /// rather than the %…% form.
        /// </summary>
        [XmlAttribute]
        public string SrcPath { get { return Expand(_srcPath); } set { _srcPath = value; } }

        [XmlAttribute]
        public string DestPath { get { return Expand(_destPath); } set { _destPath = value; } }

        [XmlAttribute]
        public string BackupPath { get { return Expand(_backupPath); } set { _backupPath = value; } }

        [XmlAttribute]
        public string SHA1 { get; set; }

        [XmlAttribute]
        public TaskActionXml TaskAction { get; set; }

        [XmlAttribute]
        public bool Force { get; set; }

        [XmlAttribute]
        public bool IsInjected { get; set; }

        /// <summary>
        /// The list starts empty, so a task whose XML lacks this element has an empty list rather
        /// than null.
        /// </summary>
        [XmlArrayItem("Service", IsNullable = false)]
        public List<ServiceXml> Services { get; set; } = new List<ServiceXml>();

        [XmlArrayItem("Process", IsNullable = false)]
        public List<ProcessXml> ProcessDependencies { get; set; } = new List<ProcessXml>();

        private static string Expand(string path)
        {
            // Null stays null. A variable that is not defined is left in the text as written, e.g.
            // "%Nope%\a.dll" comes back unchanged.
            return path == null ? null : Environment.ExpandEnvironmentVariables(path);
        }

        public abstract bool Exists();
        public abstract bool IsExistBySHA1();
        public abstract string ComputeSHA1();
        public abstract string ComputeBackupSHA1();
        public abstract void Copy();
        public abstract void RestoreBackup();
        public abstract void CreateBackup();
        /// <summary>
        /// Gives a new, empty object of the same concrete kind. Unlike Clone, it copies no fields.
        /// </summary>
        public abstract FileSystemTask CreateInstance();

        public FileSystemTask Clone()
        {
            // The copy is shallow: the clone shares the Services and ProcessDependencies lists
            // with this task. Adding to one list therefore changes both.
            return (FileSystemTask)MemberwiseClone();
        }
    }

    public class FileTaskXML : FileSystemTask
    {
        public override bool Exists() { return File.Exists(DestPath); }
        public override bool IsExistBySHA1() { return HashHelper.IsFileExistBySHA1(DestPath, SHA1); }
        public override string ComputeSHA1() { return HashHelper.ComputeSHA1(DestPath); }
        public override string ComputeBackupSHA1() { return HashHelper.ComputeSHA1(BackupPath); }
        public override void Copy() { FileHelper.CopyFile(SrcPath, DestPath); }
        public override void RestoreBackup() { FileHelper.CopyFile(BackupPath, DestPath); }
        /// <summary>
        /// Copies DestPath to BackupPath. RestoreBackup is the same copy in the other direction.
        /// </summary>
        public override void CreateBackup() { FileHelper.CopyFile(DestPath, BackupPath); }
        public override FileSystemTask CreateInstance() { return new FileTaskXML(); }
    }

    public class DirTaskXML : FileSystemTask
    {
        public override bool Exists() { return Directory.Exists(DestPath); }
        public override bool IsExistBySHA1() { return HashHelper.IsDirectoryExistBySHA1(DestPath, SHA1); }
        public override string ComputeSHA1() { return HashHelper.ComputeDirectorySHA1(DestPath); }
        public override string ComputeBackupSHA1() { return HashHelper.ComputeDirectorySHA1(BackupPath); }
        public override void Copy() { DirectoryHelper.CopyAll(SrcPath, DestPath, true); }
        public override void RestoreBackup() { DirectoryHelper.CopyAll(BackupPath, DestPath, true); }
        public override void CreateBackup() { DirectoryHelper.CopyAll(DestPath, BackupPath, true); }
        public override FileSystemTask CreateInstance() { return new DirTaskXML(); }
    }
}

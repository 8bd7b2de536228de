/*
 * Describes an archived file: where the archive is and its size, the original size, attributes and
 * modification time, the MD5, the machine name, and optional ids of later restore and delete
 * requests. AddRequest inserts the row without those two ids, and UpdateDeleteAndRestoreIds sets
 * them later by RequestId. The MD5 is kept as hex and the time as Unix time, and the properties
 * convert both.
 */
using System;
using System.Collections.Specialized;
using System.Data.Linq;
using System.IO;
using System.Linq;
using ValteTra.Helper;

namespace RemediationDBLib
{
	public class Quarantine : Request
	{
		long _lastModificationTime;
		private string _md5;
		public long RequestId { get; set; }
		public string ArchivePath { get; set; }
		public ulong ArchiveSize { get; set; }
		/// <summary>
		/// Backed by a hex string, so the stored text is inserted and read back unchanged. Each get
		/// converts the hex back to bytes.
		/// </summary>
		public Binary MD5
		{
			get { return StringHelper.HexStringToByteArray(_md5); }
			set { _md5 = StringHelper.ByteArrayToHexString(value.ToArray()); }
		}
		public ulong Size { get; set; }
		public FileAttributes Attributes { get; set; }
		public DateTime LastModificationTime
		{
			get { return _lastModificationTime.FromUnixTime(); }
			set { _lastModificationTime = value.ToUnixTime(true); }
		}
		public string MachineName { get; set; }
		public long? RestoreId { get; set; }
		public long? DeleteId { get; set; }

		public void InitializeQuarantine(NameValueCollection entry)
		{
			RequestId = long.Parse(entry["RequestId"]);
			ArchivePath = entry["ArchivePath"];
			ArchiveSize = ulong.Parse(entry["ArchiveSize"]);
			_md5 = entry["Md5"];
			Size = ulong.Parse(entry["Size"]);
			FileAttributes fileAttributes;
			// If the stored text does not parse, TryParse leaves the value at 0.
			Enum.TryParse(entry["Attributes"], out fileAttributes);
			Attributes = fileAttributes;
			_lastModificationTime = long.Parse(entry["LastModificationTime"]);
			MachineName = entry["MachineName"];
			RestoreId = string.IsNullOrEmpty(entry["RestoreId"]) == true ? null : (long?)long.Parse(entry["RestoreId"]);
			DeleteId = string.IsNullOrEmpty(entry["DeleteId"]) == true ? null : (long?)long.Parse(entry["DeleteId"]);
		}

		public override string addRequest
		{
			get { return "INSERT INTO Quarantine (RequestId, ArchivePath, ArchiveSize, Md5, Size, Attributes, LastModificationTime, MachineName) VALUES ({0},\"{1}\", {2}, \"{3}\", {4}, {5}, {6}, \"{7}\");"; }
		}

		public override void AddRequest()
		{
			using (var DBContext = new RemediationDBContext())
			{
				DBContext.Execute(addRequest, RequestId, EscapeQuotes(ArchivePath), ArchiveSize, EscapeQuotes(_md5), Size, (int)Attributes, _lastModificationTime, EscapeQuotes(MachineName));
			}
		}

		private static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "\"\"");
		}

		public override void GetRequestById(long id)
		{
			base.GetRequestById(id);
			InitializeQuarantine(GetRequestByIdInternal(id, SQLCommands.GetQuarantineById));
		}

		public void UpdateDeleteAndRestoreIds()
		{
			// Sets only the ids that have values, and adds the comma only when both are present.
			// For example, DeleteId 5 and RestoreId 7 give "SET DeleteId = 5, RestoreId = 7 WHERE
			// RequestId = {0}".
			string sqlCommand = "UPDATE Quarantine SET" +
								(DeleteId.HasValue ? " DeleteId = " + DeleteId.ToString() : "") +
								(DeleteId.HasValue && RestoreId.HasValue ? "," : "") +
								(RestoreId.HasValue ? " RestoreId = " + RestoreId.ToString() : "") +
								" WHERE RequestId = {0};";
			using (var DBContext = new RemediationDBContext())
			{
				DBContext.Execute(sqlCommand, RequestId);
			}
		}
	}
}

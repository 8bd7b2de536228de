/*
 * Represents a request to quarantine a file. It stores the path and whether the file is a stream
 * in one QuarantineRequest row, and loads that row back by id after the base Request lookup.
 */
using System.Collections.Specialized;

namespace RemediationDBLib
{
	public class QuarantineRequest : Request
	{
		public long RequestId { get; set; }
		public string FilePath { get; set; }

		/// <summary>
		/// Holds 0 or 1. Rows are parsed as is, so any other integer reads as false, and AddRequest
		/// always writes the flag back as 0 or 1.
		/// </summary>
		private int _isFileStream;
		public bool IsFileStream
		{
			get { return _isFileStream == 1; }
			set { _isFileStream = value ? 1 : 0; }
		}

		public override string addRequest
		{
			get { return "INSERT INTO QuarantineRequest (RequestId, FilePath, IsFileStream) VALUES ({0}, \"{1}\", {2});"; }
		}

		public override void AddRequest()
		{
			using (var DBContext = new RemediationDBContext())
			{
				DBContext.Execute(addRequest, RequestId, EscapeQuotes(FilePath), IsFileStream ? 1 : 0);
			}
		}

		private static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "\"\"");
		}

		public void InitializeQuarantineRequest(NameValueCollection entry)
		{
			RequestId = long.Parse(entry["RequestId"]);
			FilePath = entry["FilePath"];
			_isFileStream = int.Parse(entry["IsFileStream"]);
		}

		public override void GetRequestById(long id)
		{
			base.GetRequestById(id);
			InitializeQuarantineRequest(GetRequestByIdInternal(id, SQLCommands.GetQuarantineRequestById));
		}

		public override string GetOriginalFilePath()
		{
			return FilePath;
		}
	}
}

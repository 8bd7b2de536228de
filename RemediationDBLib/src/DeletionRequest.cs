/*
 * Represents a request to delete a file. AddRequest writes one DeletionRequest row holding the
 * path and the reputation flag, doubling any double quotes in the path because the template wraps
 * it in quotes. GetRequestById runs the base lookup first and then fills these properties from the
 * row that is returned.
 */
using System.Collections.Specialized;
using System.Data.Linq;

namespace RemediationDBLib
{
	public class DeletionRequest : Request
	{
		public long RequestId { get; set; }
		public string FilePath { get; set; }

		/// <summary>
		/// Holds the flag as 0 or 1 so it can be inserted directly. The stored integer is parsed as
		/// is, so any value other than 1 reads as false.
		/// </summary>
		private int _ignoreReputation;
		public bool IgnoreReputation
		{
			get { return _ignoreReputation == 1; }
			set { _ignoreReputation = value ? 1 : 0; }
		}

		public override string addRequest
		{
			get { return "INSERT INTO DeletionRequest (RequestId, FilePath, IgnoreReputation) VALUES ({0}, \"{1}\", {2});"; }
		}

		public override void AddRequest()
		{
			using (var DBContext = new RemediationDBContext())
			{
				DBContext.Execute(addRequest, RequestId, EscapeQuotes(FilePath), _ignoreReputation);
			}
		}

		private static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "\"\"");
		}
		public void InitializeDeletionRequest(NameValueCollection entry)
		{
			RequestId = long.Parse(entry["RequestId"]);
			FilePath = entry["FilePath"];
			_ignoreReputation = int.Parse(entry["IgnoreReputation"]);
		}
		public override void GetRequestById(long id)
		{
			base.GetRequestById(id);
			InitializeDeletionRequest(GetRequestByIdInternal(id, SQLCommands.GetDeletionRequestById));
		}

		public override string GetOriginalFilePath()
		{
			return FilePath;
		}
	}
}

/*
 * Links a deletion request to an existing quarantine entry by id. It inserts both ids as one row
 * and reads them back after the base Request lookup.
 */
using System.Collections.Specialized;

namespace RemediationDBLib
{
	public class QuarantinedFileDeletionRequest : Request
	{
		public long RequestId { get; set; }
		public long QuarantineId { get; set; }

		public override string addRequest
		{
			get { return "INSERT INTO QuarantinedFileDeletionRequest (RequestId, QuarantineId) VALUES ({0}, {1});"; }
		}

		public override void AddRequest()
		{
			using (var DBContext = new RemediationDBContext())
			{
				DBContext.Execute(addRequest, RequestId, QuarantineId);
			}
		}
		public void InitializeQuarantinedFileDeletionRequest(NameValueCollection entry)
		{
			// Both columns must hold integers, because long.Parse throws on a missing or
			// non-numeric value.
			RequestId = long.Parse(entry["RequestId"]);
			QuarantineId = long.Parse(entry["QuarantineId"]);
		}
		public override void GetRequestById(long id)
		{
			base.GetRequestById(id);
			InitializeQuarantinedFileDeletionRequest(GetRequestByIdInternal(id, SQLCommands.GetQuarantinedFileDeletionRequestById));
		}
	}
}

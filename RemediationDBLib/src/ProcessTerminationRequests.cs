/*
 * Groups one or more process termination entries under a single Request, each identifying a
 * process by pid, path and creation time. AddRequest inserts one ProcessTerminationRequest row per
 * list entry through a single context. GetRequestById loads every row for an id into the list and
 * throws when there are none.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace RemediationDBLib
{
	public class ProcessTerminationRequests : Request
	{
		public class ProcessTerminationRequest
		{
			public long RequestId { get; set; }
			public long Pid;
			public string Path;
			public long CreationTime;
			/// <summary>
			/// Holds 0 or 1. InitializeProcessTerminationRequest copies the stored integer
			/// unchanged, so any value other than 1 reads as false.
			/// </summary>
			private int _ignoreReputation;
			public bool IgnoreReputation
			{
				get { return _ignoreReputation == 1; }
				set { _ignoreReputation = value ? 1 : 0; }
			}

			public void InitializeProcessTerminationRequest(NameValueCollection entry)
			{
				RequestId = long.Parse(entry["RequestId"]);
				Pid = long.Parse(entry["Pid"]);
				Path = entry["Path"];
				CreationTime = long.Parse(entry["CreationTime"]);
				_ignoreReputation = int.Parse(entry["IgnoreReputation"]);
			}
		}

		public List<ProcessTerminationRequest> ProcTerminationRequests;
		public ProcessTerminationRequests()
		{
			ProcTerminationRequests = new List<ProcessTerminationRequest>();
		}

		public ProcessTerminationRequests(ProcessTerminationRequest ptr)
		{
			ProcTerminationRequests = new List<ProcessTerminationRequest>();
			ProcTerminationRequests.Add(ptr);
		}

		/// <summary>
		/// Never returns null. On an empty list it returns a new entry with zero ids, a null path
		/// and a false flag, and that entry is not added to the list.
		/// </summary>
		public ProcessTerminationRequest GetFirstRequest()
		{
			if (ProcTerminationRequests.Count == 0)
				return new ProcessTerminationRequest();

			return ProcTerminationRequests[0];
		}

		public override string addRequest
		{
			get { return "INSERT INTO ProcessTerminationRequest (RequestId, Pid, Path, CreationTime, IgnoreReputation) VALUES ({0}, {1}, \"{2}\", {3}, {4});"; }
		}

		public override void AddRequest()
		{
			using (var DBContext = new RemediationDBContext())
			{
				foreach (ProcessTerminationRequest ptr in ProcTerminationRequests)
				{
					// The path sits inside double quotes in the template, so any embedded quote is
					// doubled first; for example, a"b becomes a""b.
					DBContext.Execute(addRequest, ptr.RequestId, ptr.Pid, EscapeQuotes(ptr.Path), ptr.CreationTime, ptr.IgnoreReputation ? 1 : 0);
				}
			}
		}

		private static string EscapeQuotes(string value)
		{
			return value == null ? null : value.Replace("\"", "\"\"");
		}

		public override void GetRequestById(long id)
		{
			base.GetRequestById(id);
			using (var DBContext = new RemediationDBContext())
			{
				var results = DBContext.ExecuteReader(SQLCommands.GetProcessTerminationRequestById, id);
				if (results.Count() == 0)
				{
					throw new Exception("ProcessTerminationRequests with ID " + id.ToString() + " were not found");
				}
				
				// Rows are appended, so any entries already in the list stay ahead of them.
				foreach (NameValueCollection entry in results)
				{
					ProcessTerminationRequest ptr = new ProcessTerminationRequest();
					ptr.InitializeProcessTerminationRequest(entry);
					ProcTerminationRequests.Add(ptr);
				}
			}
		}
	}
}

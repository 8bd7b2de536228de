/*
 * Stores a restoration request that links a request id to a quarantine id and an optional custom
 * restore path. AddRequest writes only the RestorationRequest table. GetRequestById first loads
 * the base Request row, then the restoration row with the same id, so both tables must hold that
 * id.
 */
using System;
using System.Collections.Specialized;

namespace RemediationDBLib
{
    public class RestorationRequest : Request
    {
        public override String addRequest
        {
            get
            {
                return "INSERT INTO RestorationRequest (RequestId, QuarantineId, CustomRestorePath) VALUES ({0}, {1}, \"{2}\");";
            }
        }

        public Int64 RequestId { get; set; }
        public Int64 QuarantineId { get; set; }
        public String CustomRestorePath { get; set; }

        public override void AddRequest()
        {
            using (var ctx = new RemediationDBContext())
            {
                // Values are passed in the order of the placeholders in addRequest.
                ctx.Execute(addRequest, RequestId, QuarantineId, CustomRestorePath);
            }
        }

        public void InitializeRestorationRequest(NameValueCollection entry)
        {
            RequestId = Int64.Parse(entry["RequestId"]);
            QuarantineId = Int64.Parse(entry["QuarantineId"]);
            CustomRestorePath = entry["CustomRestorePath"];
        }

        public override void GetRequestById(Int64 id)
        {
            base.GetRequestById(id);

            InitializeRestorationRequest(GetRequestByIdInternal(id, SQLCommands.GetRestorationRequestById));
        }
    }
}

/*
 * Represents one row of the Request table and persists it through RemediationDBContext. Times are
 * held as Unix-time Int64 values, where 0 means an unset received or completed time. Subclasses
 * override the insert text, AddRequest and GetRequestById to write to and read from their own
 * tables.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using ValteTra.Helper;
using RemediationCommon.Entities;
using RemediationServiceContractLib;

namespace RemediationDBLib
{
    public class Request
    {
        public virtual String addRequest
        {
            get
            {
                // Placeholders {0} to {7} must stay in the argument order used by AddRequest.
                return "INSERT INTO Request (Id, ClientID, IncidentID, Type, Status, DateTime, ReceivedTime, CompletedTime) VALUES ({0}, {1}, \"{2}\", {3}, {4}, {5}, {6}, {7});";
            }
        }

        public Int64 Id { get; set; }

        public RequestType Type { get; set; }

        public RequestStatus Status { get; set; }

        public ClientIdentifier ClientID { get; set; }

        public DateTime DateTime
        {
            get { return _dateTime.FromUnixTime(); }
            set { _dateTime = value.ToUnixTime(); }
        }

        private Int64 _dateTime;

        public DateTime? ReceivedTime
        {
            // A stored 0 reads back as null, and setting null stores 0.
            get { return _receivedTime != 0 ? (DateTime?)_receivedTime.FromUnixTime() : null; }
            set { _receivedTime = value != null ? ((DateTime)value).ToUnixTime() : 0; }
        }
        private Int64 _receivedTime;

        public DateTime? CompletedTime
        {
            get { return _completedTime != 0 ? (DateTime?)_completedTime.FromUnixTime() : null; }
            set { _completedTime = value != null ? ((DateTime)value).ToUnixTime() : 0; }
        }
        private Int64 _completedTime;

        public String IncidentId
        {
            get
            {
                // An empty stored value reads back as null, and setting null stores "".
                return (String.IsNullOrEmpty(_incidentId) ? null : _incidentId);
            }
            set
            {
                _incidentId = value ?? "";
            }
        }
        private String _incidentId;

        /// <summary>
        /// The base type has no file path, so the method throws. Only overriding types can answer
        /// it.
        /// </summary>
        public virtual String GetOriginalFilePath()
        {
            throw new Exception("Unexpected request type");
        }

        public virtual void AddRequest()
        {
            using (var ctx = new RemediationDBContext())
            {
                ctx.Execute(addRequest, Id, (int)ClientID, _incidentId, (int)Type, (int)Status, _dateTime, _receivedTime, _completedTime);
            }
        }

        public void UpdateRequest()
        {
            using (var ctx = new RemediationDBContext())
            {
                ctx.Execute(SQLCommands.UpdateRequest, (int)Status, _receivedTime, _completedTime, Id);
            }
        }

        /// <summary>
        /// Enum.TryParse leaves the default enum value when a column does not parse. Int64.Parse
        /// throws on a missing or non-numeric time or id.
        /// </summary>
        public void InitializeRequest(NameValueCollection entry)
        {
            Id = Int64.Parse(entry["Id"]);
            RequestType type;
            Enum.TryParse(entry["Type"], out type);
            Type = type;
            RequestStatus status;
            Enum.TryParse(entry["Status"], out status);
            Status = status;
            ClientIdentifier clientId;
            Enum.TryParse(entry["ClientID"], out clientId);
            ClientID = clientId;
            _dateTime = Int64.Parse(entry["DateTime"]);
            _receivedTime = Int64.Parse(entry["ReceivedTime"]);
            _completedTime = Int64.Parse(entry["CompletedTime"]);
            IncidentId = entry["IncidentId"];
        }

        /// <summary>
        /// Throws RequestIDNotFoundException when the command returns no rows. Otherwise it returns
        /// the first row.
        /// </summary>
        protected NameValueCollection GetRequestByIdInternal(Int64 id, String command)
        {
            using (var ctx = new RemediationDBContext())
            {
                var entries = ctx.ExecuteReader(command, id);
                if (entries.Count() == 0)
                    throw new RequestIDNotFoundException("Request with ID " + id + " was not found");
                return entries.FirstOrDefault();
            }
        }

        public virtual void GetRequestById(Int64 id)
        {
            InitializeRequest(GetRequestByIdInternal(id, SQLCommands.GetRequestById));
        }
    }
}

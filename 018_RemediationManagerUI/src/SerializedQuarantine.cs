using System;
using RemediationServiceContractLib;
using ValteTra;
using System.Windows.Forms;

namespace RemediationManagerUI
{
    public class SerializedQuarantine
    {

        private Quarantine Q;
        
        public SerializedQuarantine(Quarantine q)
        {
            Q = q;
        }

        public long Id { get { return Q.Id; } }
        public ClientIdentifier ClientId { get { return Q.ClientId; } }
        public string OriginalPath { get { return Q.OriginalPath; } }
        public SerializedQuarantineStatus Status
        {
            get
            {
                if (Q.DeleteId != null || Q.RestoreId != null)
                {
                    // A record carrying both ids reports Restored, so restore takes precedence
                    // over delete.
                    return Q.RestoreId != null ? SerializedQuarantineStatus.Restored : SerializedQuarantineStatus.Deleted;
                }
                else
                {
                    return SerializedQuarantineStatus.Quarantined;
                }
            }
        }
        /// <summary>
        /// Converted with ToLocalTime on every read, so the displayed time follows this machine's
        /// time zone.
        /// </summary>
        public DateTime DateTime { get { return Q.DateTime.ToLocalTime(); } }
        /// <summary>
        /// Bytes become uppercase hex with the dashes removed, e.g. {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public string MD5 { get { return BitConverter.ToString(Q.MD5).Replace("-", string.Empty); } }
        public ulong Size { get { return Q.Size; } }
        public string IncidentId { get { return Q.IncidentId; } }

        public object[] GetPropArray()
        {
            // Column order here must match the grid columns that consume this row.
            return new object[] { Id, ClientId, OriginalPath, Status, DateTime, MD5, Size, IncidentId };
        }

        public enum SerializedQuarantineStatus
        {
            Quarantined = 0,
            Deleted = 1,
            Restored = 2,
        }

    }
}

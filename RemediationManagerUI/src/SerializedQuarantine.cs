/*
 * Wraps a Quarantine record and exposes its fields as display-ready properties: the status is
 * derived from the delete and restore ids, the timestamp is converted to local time, and the MD5
 * bytes become a hex string. GetPropArray gathers those properties into one row-shaped array.
 */
using System;
using RemediationServiceContractLib;
using ValteTra;
using System.Windows.Forms;

namespace RemediationManagerUI
{
    public class SerializedQuarantine
    {

        private Quarantine _quarantine;
        
        public SerializedQuarantine(Quarantine q)
        {
            _quarantine = q;
        }

        public long Id { get { return _quarantine.Id; } }
        public ClientIdentifier ClientId { get { return _quarantine.ClientId; } }
        public string OriginalPath { get { return _quarantine.OriginalPath; } }
        public SerializedQuarantineStatus Status
        {
            get
            {
                // A restore id takes precedence: when both ids are set the status is Restored, and
                // only a delete id alone gives Deleted.
                if (_quarantine.DeleteId != null || _quarantine.RestoreId != null)
                {
                    return _quarantine.RestoreId != null ? SerializedQuarantineStatus.Restored : SerializedQuarantineStatus.Deleted;
                }
                else
                {
                    return SerializedQuarantineStatus.Quarantined;
                }
            }
        }
        public DateTime DateTime { get { return _quarantine.DateTime.ToLocalTime(); } }
        /// <summary>
        /// For example, bytes 0x0A, 0xFF become "0AFF", which is uppercase hex with the dashes that
        /// BitConverter inserts removed.
        /// </summary>
        public string MD5 { get { return BitConverter.ToString(_quarantine.MD5).Replace("-", string.Empty); } }
        public ulong Size { get { return _quarantine.Size; } }
        public string IncidentId { get { return _quarantine.IncidentId; } }

        public object[] GetPropArray()
        {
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

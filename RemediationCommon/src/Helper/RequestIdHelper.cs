/*
 * Builds 64-bit request ids that pack the client id into the top 8 bits, a random byte into the
 * next 8 and the low 48 bits of a millisecond time into the rest. The static methods unpack the
 * client and the time again.
 */
using RemediationServiceContractLib;
using System;
using ValteTra.Helper;

namespace RemediationCommon.Helper
{
    public class RequestIdHelper
    {
        int _clientId;
        System.Random _rnd = new Random();
        public RequestIdHelper(ClientIdentifier clientId)
        {
            _clientId = (int)clientId;
        }

        public long GenerateId()
        {
            // Shift binds tighter than & and |, so only the time is masked. For example, client 3
            // with random 7 gives top bytes 0x03 and 0x07.
            return (long)_clientId << 56 | (long)_rnd.Next(0, 256) << 48 | DateTime.UtcNow.TotalMilliseconds() & 0x0FFFFFFFFFFFF;
        }

        public static ClientIdentifier GetClientFromRequestId(long requestId)
        {
            return (ClientIdentifier)(requestId >> 56);
        }

        public static DateTime GetTimeFromRequestId(long requestId)
        {
            return DateTime.MinValue.AddMilliseconds(requestId & 0x0FFFFFFFFFFFF);
        }
    }
}

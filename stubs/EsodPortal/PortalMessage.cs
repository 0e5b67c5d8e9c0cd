// Stand-in for the reporting portal that EsodHttpClient talks to; it is not the real server.
// A message as the stand-in keeps it in memory. See README, "Stand-ins".
using System;
using System.Collections.Generic;

namespace EsodPortal
{
    internal class PortalMessage
    {
        public Guid Id;
        public String Owner;
        public String Name;
        public String TaskName;
        public byte[] Body;
        public Guid FileId;
        public String RegNumber;
        public DateTime CreationDate;
        public List<PortalReceipt> Receipts = new List<PortalReceipt>();
    }

    /// <summary>
    /// Receipt times are kept in UTC, as the portal sends them.
    /// </summary>
    internal class PortalReceipt
    {
        public Guid Id;
        public DateTime ReceiveTime;
        public DateTime StatusTime;
        public String Status;
        public String Message;

        public PortalReceipt(Guid id, DateTime time, String status, String message)
        {
            Id = id;
            ReceiveTime = time;
            StatusTime = time;
            Status = status;
            Message = message;
        }
    }
}

// Stand-in for the tax service's fiscal server: what it remembers (registers' shift and offline
// state, shifts, received documents), kept as state.json in its state folder and saved after each change.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace FiscalServer
{
    public class ServerState
    {
        public long NextFiscalNum { get; set; } = 100000001;
        public long NextShiftId { get; set; } = 1;
        public long NextOfflineSessionId { get; set; } = 5000001;
        public Dictionary<long, RegisterState> Registers { get; set; } = new Dictionary<long, RegisterState>();
        public List<ShiftRecord> Shifts { get; set; } = new List<ShiftRecord>();
        public List<StoredDocument> Documents { get; set; } = new List<StoredDocument>();

        public static ServerState Load(string path) =>
            File.Exists(path) ? JsonConvert.DeserializeObject<ServerState>(File.ReadAllText(path)) : new ServerState();

        public void Save(string path)
        {
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(this, Formatting.Indented));
            File.Move(path + ".tmp", path, true);
        }

        public RegisterState Register(long numFiscal)
        {
            if (!Registers.TryGetValue(numFiscal, out RegisterState r))
                Registers[numFiscal] = r = new RegisterState();
            return r;
        }
    }

    public class RegisterState
    {
        public long NextLocalNum { get; set; } = 1;
        public bool ShiftOpen { get; set; }
        /// <summary>The open shift's id, or the last shift's when none is open (0 if never opened).</summary>
        public long ShiftId { get; set; }
        public string OpenShiftFiscalNum { get; set; }
        public bool ZRepPresent { get; set; }
        /// <summary>The cashier who opened the open (or last) shift.</summary>
        public Signer Opener { get; set; }
        public string LastFiscalNum { get; set; }
        /// <summary>SHA-256 (lowercase hex) of the last document's unsigned XML; empty if none.</summary>
        public string LastDocHash { get; set; } = "";
        public long? OfflineSessionId { get; set; }
        public long? OfflineSeed { get; set; }
        public long OfflineNextLocalNum { get; set; } = 1;
    }

    public class Signer
    {
        public string Tin { get; set; }
        public string Name { get; set; }
        public string IssuerId { get; set; }
        public string Serial { get; set; }
        public string SubjectKeyId { get; set; }
    }

    public class ShiftRecord
    {
        public long ShiftId { get; set; }
        public long Register { get; set; }
        public DateTime? Opened { get; set; }
        public Signer OpenedBy { get; set; }
        public DateTime? Closed { get; set; }
        public Signer ClosedBy { get; set; }
    }

    public class StoredDocument
    {
        public long Register { get; set; }
        public long ShiftId { get; set; }
        public long LocalNum { get; set; }
        public string FiscalNum { get; set; }
        /// <summary>0 Check, 1 ZRep (the app's POSDocumentClass).</summary>
        public int DocClass { get; set; }
        public int DocType { get; set; }
        public int DocSubType { get; set; }
        public bool Offline { get; set; }
        /// <summary>Cancelled by a storno.</summary>
        public bool Revoked { get; set; }
        public decimal Sum { get; set; }
        public DateTime Received { get; set; }
        /// <summary>The document's unsigned XML (windows-1251 bytes) and the signed bytes as received.</summary>
        public byte[] Xml { get; set; }
        public byte[] Signed { get; set; }
    }
}

/*
 * Describes one command for the POS terminal service: a command name plus whichever arguments that
 * command needs, picked by constructor overload. Each instance gets a fresh GUID string as its UID
 * when created. Members the chosen constructor does not set keep their defaults: zero, null, or
 * DateTime.MinValue.
 */
using System;

namespace Logic.POSTerminal
{
    public class POSTerminalCall
    {
        public POSTerminalCall(string command)
        {
            Command = command;
        }

        public POSTerminalCall(string command, string fiscalNum)
        {
            Command = command;
            NumFiscal = fiscalNum;
        }

        public POSTerminalCall(string command, string fiscalNum, string numLocal)
        {
            Command = command;
            NumFiscal = fiscalNum;
            NumLocal = numLocal;
        }

        /// <summary>
        /// Only this overload takes the registrar fiscal number as a long, and only it sets Type to
        /// OriginalXml; the other overloads leave Type at the enum's zero value.
        /// </summary>
        public POSTerminalCall(string command, long registrarFiscalNum, string fiscalNum)
        {
            Command = command;
            RegistrarNumFiscal = registrarFiscalNum;
            NumFiscal = fiscalNum;
            Type = DocumentRequestType.OriginalXml;
        }

        public POSTerminalCall(string command, string fiscalNum, long? offlineSessionId, long? offlineSeed)
        {
            Command = command;
            NumFiscal = fiscalNum;
            OfflineSessionId = offlineSessionId;
            OfflineSeed = offlineSeed;
        }

        public POSTerminalCall(string command, string fiscalNum, DateTime from, DateTime to)
        {
            Command = command;
            NumFiscal = fiscalNum;
            From = from;
            To = to;
        }

        /// <summary>
        /// Set per instance, so two calls built with the same arguments still carry different UIDs
        /// unless the property is overwritten.
        /// </summary>
        public string UID { get; set; } = Guid.NewGuid().ToString();

        public string Command { get; set; }

        public long RegistrarNumFiscal { get; set; }

        public string NumFiscal { get; set; }

        public string NumLocal { get; set; }

        public DocumentRequestType Type { get; set; }

        public long? OfflineSessionId { get; set; }

        public long? OfflineSeed { get; set; }

        public DateTime From { get; set; }

        public DateTime To { get; set; }

        /// <summary>
        /// No constructor assigns this, so it stays 0 unless a caller sets it through the property.
        /// </summary>
        public long ShiftId { get; set; }
    }
}

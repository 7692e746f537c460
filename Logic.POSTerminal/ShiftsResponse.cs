/*
 * Holds a list of shifts, each with an id and separate open and close records: time, name, issuer
 * id and serial.
 */
using System;

namespace Logic.POSTerminal
{
    public class ShiftsResponse
    {
        public Shift[] Shifts { get; set; }
    }

    public class Shift
    {
        public long ShiftId { get; set; }

        public DateTime? Opened { get; set; }

        public string OpenName { get; set; }

        public string OpenIssuerId { get; set; }

        public string OpenSerial { get; set; }

        /// <summary>
        /// Nullable, so it stays null when the data carries no close time.
        /// </summary>
        public DateTime? Closed { get; set; }

        public string CloseName { get; set; }

        public string CloseIssuerId { get; set; }

        public string CloseSerial { get; set; }
    }
}

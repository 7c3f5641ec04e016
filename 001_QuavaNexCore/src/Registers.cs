/*
 * Data shapes for a scheduled-drug register over a date range: one ScheduleRegister holds the
 * schedule and the period, and each RegisterEntry is a single sale line carrying its bill, batch,
 * patient, doctor and prescription details as text.
 */
using System.Collections.Generic;

namespace QuavaNex.Core
{
    public sealed class ScheduleRegister
    {
        public string From, To;
        public string Schedule;
        public List<RegisterEntry> Entries = new List<RegisterEntry>();
    }

    // One sale line of a scheduled item.
    public sealed class RegisterEntry
    {
        public long BillId;
        public string BillNo, SoldAt;
        public string Schedule, MedicineName, GenericName, Manufacturer, Pack;
        public string BatchNo, ExpiryDate;
        public string Quantity, Returned;
        public string PatientName, PatientAddress, PatientAge, PatientGender, PatientMobile, PatientId;
        public string DoctorName, DoctorAddress, DoctorRegNo, PrescriptionDate;
        public bool PrescriptionCopyKept;
        public string SoldBy;
    }
}

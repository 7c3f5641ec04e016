/*
 * Plain data classes with no behaviour. ReturnInput carries a requested return with its
 * ReturnItemInput lines, and ReturnResult identifies the saved note. BillReturn and its
 * BillReturnItem lines mirror a stored note. BillCorrectionInput holds replacement header and
 * prescription fields for a bill.
 */
using System.Collections.Generic;

namespace QuavaNex.Core
{
    // ====================================================================
    //  Bill RETURN NOTES (credit note) + BILL CORRECTION DTOs.
    // ====================================================================

    /// <summary>One line to return: which bill item and how much.</summary>
    public sealed class ReturnItemInput
    {
        public long BillItemId;
        /// <summary>
        /// Held as text, unlike the integer Qty on BillReturnItem, so it has to be converted before
        /// it can be used as a count.
        /// </summary>
        public string Qty;     // tablets or packs
    }

    public sealed class ReturnInput
    {
        public string Reason;
        public string RefundMode;                   // "Cash" | "UPI" | "Card" | "Credit"
        /// <summary>
        /// Initialised here so a new instance starts with an empty, non-null list to add lines to.
        /// </summary>
        public List<ReturnItemInput> Items = new List<ReturnItemInput>();
        public bool Restock = true;                 // default ON
    }

    public sealed class ReturnResult
    {
        public long Id;
        public string ReturnNo;
        /// <summary>
        /// Money is a whole number of paise, so the value carries no fractional amounts.
        /// </summary>
        public long RefundPaise;
    }

    public sealed class BillReturnItem
    {
        public long BillItemId;
        public string MedicineName;
        public int Qty;             // tablets actually returned
        public string QtyLabel;     // display ("10" or "2 packs + 5")
        public long RefundPaise;
    }

    public sealed class BillReturn
    {
        public long Id;
        public string ReturnNo;
        public long BillId;
        public string Reason;
        public string RefundMode;
        public long RefundPaise;
        public bool Restocked;
        public string CreatedAt;
        public string UserName;
        /// <summary>
        /// Starts empty rather than null, like ReturnInput.Items.
        /// </summary>
        public List<BillReturnItem> Items = new List<BillReturnItem>();
    }

    /// <summary>Patch of correctable bill header fields.</summary>
    public sealed class BillCorrectionInput
    {
        public string CustomerName;       // bills.customer_name
        public string DoctorName;         // bills.doctor_name
        public string PaymentMode;        // "Cash" | "UPI" | "Card" | "Credit"
        public string PatientName;        // prescription_details
        public string PatientAddress;
        public string PatientAge;
        public string PatientGender;
        public string DoctorAddress;
        public string DoctorRegNo;
        public string PrescriptionDate;   // yyyy-MM-dd
        public string Note;
    }
}

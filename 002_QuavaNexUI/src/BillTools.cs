/*
 * Provides dialogs for a saved bill: returning items, correcting its header details, and a card
 * listing past returns. Return lists every bill item with a quantity box and keeps two maps keyed
 * by bill item id, one for the boxes and one for the quantity still returnable. On confirm it
 * sends only the filled-in lines to Billing.Return. Correct prefills the bill's own fields and
 * sends them to Billing.Correct. After a successful save, both dialogs close, show a toast and
 * reload the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
	/// <summary>Returning items off a saved bill, and fixing the bill's own details. Kept off the bill screen itself.</summary>
	internal static class BillTools
	{
		/// <summary>
		/// Used both as refund choices here and as payment modes in Correct, and sent lower-cased,
		/// for example "upi".
		/// </summary>
		static readonly string[] RefundChoices = { "Cash", "UPI", "Card" };
		/// <summary>
		/// A display label only; choosing it sends the refund mode "credit".
		/// </summary>
		const string OffTheAccount = "Take it off what the customer owes";

		/// <summary>Whether anything on the bill is still on it to be returned, so the page can leave the button out.</summary>
		public static bool AnythingLeft(BillDetail detail)
		{
			// Returns false for a bill with no items, or when every item is fully returned.
			return detail.Items.Exists(i => i.Qty - i.ReturnedQty > 0);
		}

		public static void Return(BillDetail detail)
		{
			VisualElement scrim = null;
			var form = new Form();
			var quantities = new Dictionary<long, TextField>();
			var left = new Dictionary<long, int>();

			// Anything already handed back is simply not offered again, so it can't be given back twice.
			var list = Ui.El("return-list");
			foreach (var item in detail.Items)
			{
				var remaining = item.Qty - item.ReturnedQty;
				left[item.Id] = remaining;

				var input = new TextField { value = "" };
				input.textEdition.placeholder = "0";
				input.selectAllOnFocus = true;
				// Items with nothing left show a disabled box and read "all returned".
				input.SetEnabled(remaining > 0);
				quantities[item.Id] = input;

				// Only items sold loose get a unit word, and a blank UnitName falls back to
				// "unit".
				var unit = item.SoldLoose ? " " + TextUtil.Plural(remaining, string.IsNullOrEmpty(item.UnitName) ? "unit" : item.UnitName) : "";
				list.Add(Ui.El("return-row",
					Ui.El("grow", Ui.Text(item.MedicineName, "t-strong t-wrap"), Ui.Text("Batch " + item.BatchNo + " · sold " + item.QtyLabel + " · " + Money.Format(item.NetPaise), "t-small t-muted")),
					Ui.El("cart-input return-row__qty", input),
					Ui.Text(remaining > 0 ? "of " + remaining + unit : "all returned", "t-small t-muted return-row__of")));
			}

			// Ticked by default, so stock goes back unless the user unticks it.
			var restock = new Toggle { text = "Put the returned stock back on the shelf (untick if it is damaged or opened)", value = true };

			Action confirm = () =>
			{
				var input = new ReturnInput
				{
					Reason = form.Get("reason"),
					Restock = restock.value,
					RefundMode = form.Get("refund_mode") == OffTheAccount ? "credit" : form.Get("refund_mode").ToLowerInvariant(),
				};
				foreach (var pair in quantities)
				{
					var qty = pair.Value.value.Trim();
					// Blank boxes and an exact "0" are left out; any other text goes through as
					// typed, for Billing.Return to check.
					if (qty.Length > 0 && qty != "0")
						input.Items.Add(new ReturnItemInput { BillItemId = pair.Key, Qty = qty });
				}

				// Set inside form.Run and read only once the run has succeeded.
				ReturnResult result = null;
				if (!form.Run(() => result = App.Services.Billing.Return(detail.Bill.Id, input))) return;
				Dialog.Close(scrim);
				Toast.Show("Refund " + Money.Format(result.RefundPaise) + " · " + result.ReturnNo, "ok");
				Nav.Reload();
			};
			form.OnSubmit = confirm;

			// When the bill still has credit, taking the refund off the account is offered first
			// and preselected; otherwise the choices start at Cash.
			var content = Ui.El(null,
				Ui.Text("Enter how much of each item came back. The refund is each item's share of what was paid on bill " + detail.Bill.BillNo + ".", "dialog__message"),
				form.Custom("items", null, list),
				Ui.Row(Ui.Button("Everything came back", () =>
				{
					// Fills each box with its remaining quantity and blanks the boxes of fully
					// returned items.
					foreach (var pair in quantities) pair.Value.value = left[pair.Key] > 0 ? left[pair.Key].ToString() : "";
				}, "ghost").Cls("btn--sm")),
				Ui.El("form-grid mt",
					form.Text("reason", "Reason *", "", "e.g. Doctor changed the medicine"),
					detail.Bill.CreditPaise > 0
						? form.Select("refund_mode", "Refund by", new[] { OffTheAccount, "Cash", "UPI", "Card" }, OffTheAccount, "This bill was left on credit.")
						: form.Select("refund_mode", "Refund by", RefundChoices, RefundChoices[0])),
				restock,
				Dialog.Actions(
					Ui.Button("Cancel", () => Dialog.Close(scrim)),
					Ui.Button("Record return and refund", confirm, "primary")));

			scrim = Dialog.Show("Return items", content, true);
		}

		public static void Correct(BillDetail detail)
		{
			var bill = detail.Bill;
			VisualElement scrim = null;
			var form = new Form();

			Action save = () =>
			{
				var input = new BillCorrectionInput
				{
					CustomerName = form.Get("customer_name"),
					DoctorName = form.Get("doctor_name"),
					PaymentMode = form.Get("payment_mode").ToLowerInvariant(),
					PatientName = form.Get("patient_name"),
					PatientAddress = form.Get("patient_address"),
					PatientAge = form.Get("patient_age"),
					PatientGender = form.Get("patient_gender"),
					DoctorAddress = form.Get("doctor_address"),
					DoctorRegNo = form.Get("doctor_reg_no"),
					PrescriptionDate = form.Get("prescription_date"),
					Note = form.Get("note"),
				};
				if (!form.Run(() => App.Services.Billing.Correct(bill.Id, input))) return;
				Dialog.Close(scrim);
				Toast.Show("Bill " + bill.BillNo + " corrected.", "ok");
				Nav.Reload();
			};
			form.OnSubmit = save;

			// Matches the stored mode to a label by lower-casing, so "upi" selects "UPI"; any mode
			// not in the list, such as "credit", falls back to "Cash".
			var mode = Array.Find(RefundChoices, c => c.ToLowerInvariant() == bill.PaymentMode) ?? RefundChoices[0];
			// A stored prescription date is shown as dd/MM/yyyy after ParseDay, and an empty one
			// stays blank.
			var content = Ui.El(null,
				Ui.Text("The medicines and amounts of a saved bill cannot be changed. If the wrong item was billed, use \"Return items\" and make a new bill.", "dialog__message"),
				Ui.El("form-grid",
					form.Text("customer_name", "Customer name *", bill.CustomerName, cls: "third"),
					form.Text("doctor_name", "Doctor's name", bill.DoctorName, cls: "third"),
					form.Select("payment_mode", "Paid by", RefundChoices, mode, cls: "third"),
					form.Text("patient_name", "Patient's name", bill.PatientName, cls: "third"),
					form.Text("patient_address", "Patient's address", bill.PatientAddress, cls: "third"),
					form.Text("patient_age", "Patient's age", bill.PatientAge, cls: "third"),
					form.Text("patient_gender", "Gender", bill.PatientGender, "Male, Female or Other", cls: "third"),
					form.Text("doctor_address", "Doctor's address", bill.DoctorAddress, cls: "third"),
					form.Text("doctor_reg_no", "Doctor's registration no.", bill.DoctorRegNo, cls: "third"),
					form.Text("prescription_date", "Prescription date", bill.PrescriptionDate.Length > 0 ? Dates.ParseDay(bill.PrescriptionDate).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) : "", "DD/MM/YYYY", cls: "third"),
					form.Text("note", "Why is it being corrected? *", "", "e.g. Doctor's name was misspelt", cls: "full")),
				Dialog.Actions(
					Ui.Button("Cancel", () => Dialog.Close(scrim)),
					Ui.Button("Save correction", save, "primary")));

			form.WireEnter(content);
			scrim = Dialog.Show("Correct bill " + bill.BillNo, content, true);
			form.Focus("customer_name");
		}

		/// <summary>The returns already recorded against a bill, for its own card.</summary>
		public static VisualElement ReturnsCard(BillDetail detail)
		{
			// The badge shows the bill's total RefundedPaise, while each row shows its own refund
			// amount and mode label.
			var card = Ui.Card("Returns and refunds", Ui.Badge("Refunded " + Money.Format(detail.Bill.RefundedPaise), "warn"));
			foreach (var entry in detail.Returns)
			{
				var items = new List<string>();
				foreach (var item in entry.Items) items.Add(item.MedicineName + " × " + item.QtyLabel);
				card.Add(Ui.El("return-entry",
					Ui.El("grow",
						Ui.Text(entry.ReturnNo + "  ·  " + Dates.PrettyStamp(entry.CreatedAt), "t-strong"),
						Ui.Text(string.Join(", ", items), "t-wrap"),
						Ui.Text("Reason: " + entry.Reason + "  ·  " + (entry.Restocked ? "put back in stock" : "not put back in stock") + (entry.UserName.Length > 0 ? "  ·  by " + entry.UserName : ""), "t-small t-muted t-wrap")),
					Ui.El(null,
						Ui.Text("− " + Money.Format(entry.RefundPaise), "t-strong t-right"),
						Ui.Text(PaymentModes.Label(entry.RefundMode), "t-small t-muted t-right"))));
			}
			// With no recorded returns, the card still comes back holding only its title and
			// badge.
			return card;
		}
	}
}

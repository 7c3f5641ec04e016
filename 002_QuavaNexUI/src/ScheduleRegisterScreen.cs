/*
 * Builds the controlled-medicine register page, which has a header with CSV export and print
 * actions, a toolbar with the schedule filter and a from/to period, and a flush card that holds
 * the result table. Load asks Services.Reports.ScheduleRegister for the chosen period and
 * schedule, keeps the result in register, and rebuilds the table in host. Export and Print both
 * work from that stored register, so they always cover the period last shown. Build must create
 * host before its closing Load call, because Load clears and refills it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QuavaNex.Core;
using QuavaNex.Platform;
using UnityEngine.UIElements;

namespace QuavaNex.UI
{
	/// <summary>The Schedule H1 and Schedule X register. Built up automatically from every bill.</summary>
	[Route("/reports/schedule-register")]
	public sealed class ScheduleRegisterScreen : Screen
	{
		/// <summary>
		/// Holds the "from" and "to" fields; Load reads them back by those keys.
		/// </summary>
		readonly Form form = new Form();
		VisualElement host;
		/// <summary>
		/// Null until a load succeeds; the export and print actions do nothing while it is null.
		/// </summary>
		ScheduleRegister register;
		/// <summary>
		/// Schedule key passed to ScheduleRegister; "all" at first, then replaced by whatever key
		/// the segmented control reports.
		/// </summary>
		string schedule = "all";

		public override void Build(VisualElement view, RouteArgs args)
		{
			var today = Services.Today;
			view.Add(Ui.PageHeader("Schedule H1 / X register",
				"Every sale of a Schedule H1 or X medicine with the patient, the prescriber and the batch, kept automatically from your bills.",
				Ui.Button("Export CSV", () =>
				{
					if (register != null)
						Export.Csv("Save the register", "Schedule register " + register.From + " to " + register.To + ".csv",
							Services.Reports.ScheduleRegisterCsv(register));
				}, "secondary", "\uE896"),
				Ui.Button("Print", Print, "primary", "\uE749")));

			// The period defaults to the first of the current month through today.
			var from = form.Text("from", "From", Dates.FirstOfMonth(today), "yyyy-mm-dd").Cls("field--inline");
			var to = form.Text("to", "To", today, "yyyy-mm-dd").Cls("field--inline");
			from.style.width = 150;
			to.style.width = 150;
			// One path for the Show button, the Enter key and a schedule switch, all running Load
			// through form.Run.
			Action apply = () => form.Run(Load);
			form.OnSubmit = apply;
			var go = Ui.Button("Show", apply);
			go.style.alignSelf = Align.FlexEnd;

			var toolbar = Ui.El("toolbar", Ui.Segmented(ReportService.RegisterSchedules,
				new[] { "H1 and X", "Schedule H1", "Schedule X" }, schedule, key => { schedule = key; apply(); }),
				Ui.Spacer(), from, to, go);
			toolbar.style.alignItems = Align.FlexEnd;
			form.WireEnter(toolbar);
			view.Add(toolbar);

			host = Ui.Card(null, null, "card--flush");
			view.Add(host);
			// The first load runs directly rather than through form.Run.
			Load();
		}

		void Load()
		{
			register = Services.Reports.ScheduleRegister(form.Get("from"), form.Get("to"), schedule);
			host.Clear();
			// A row click opens the bill. The quantity column adds the returned amount only when
			// Returned is non-empty, so 10 with "2" returned reads "10 (2 back)".
			host.Add(new Table<RegisterEntry>
			{
				RowClick = entry => Nav.Go("/bills/" + entry.BillId),
			}
			  .Two("DATE / BILL", e => Dates.PrettyStamp(e.SoldAt), e => e.BillNo, 1.5f)
			  .Col("SCH", e => Fmt.ScheduleBadge(e.Schedule), 1f, 76, false)
			  .Two("MEDICINE", e => e.MedicineName, e => "Batch " + e.BatchNo + " · exp " + Dates.ExpiryLabel(e.ExpiryDate), 1.8f)
			  .Text("QTY", e => e.Quantity + (e.Returned.Length > 0 ? " (" + e.Returned + " back)" : ""), 1, 120, true, "t-strong")
			  .Two("PATIENT", e => e.PatientName, PatientLine, 1.9f)
			  .Two("PRESCRIBED BY", e => e.DoctorName, DoctorLine, 1.7f)
			  .Build(register.Entries, "\uEA18", "No Schedule H1 or X sales in this period",
				"They are recorded here automatically whenever you bill a Schedule H1 or X medicine."));
		}

		/// <summary>
		/// Joins only the non-empty parts with " · ", and gender is shown only alongside an age:
		/// age "45", gender "Male", no address, id "AB12" gives "45 yrs, Male · AB12". If every
		/// field is empty the result is empty.
		/// </summary>
		static string PatientLine(RegisterEntry e)
		{
			var parts = new List<string>();
			if (e.PatientAge.Length > 0) parts.Add(e.PatientAge + " yrs" + (e.PatientGender.Length > 0 ? ", " + e.PatientGender : ""));
			if (e.PatientAddress.Length > 0) parts.Add(e.PatientAddress);
			if (e.PatientId.Length > 0) parts.Add(e.PatientId);
			return string.Join(" · ", parts);
		}

		/// <summary>
		/// Same joining as PatientLine; registration "123" plus a kept copy with no date gives
		/// "Reg. 123 · copy kept".
		/// </summary>
		static string DoctorLine(RegisterEntry e)
		{
			var parts = new List<string>();
			if (e.DoctorRegNo.Length > 0) parts.Add("Reg. " + e.DoctorRegNo);
			if (e.PrescriptionDate.Length > 0) parts.Add("Rx " + Dates.Pretty(e.PrescriptionDate));
			if (e.PrescriptionCopyKept) parts.Add("copy kept");
			return string.Join(" · ", parts);
		}

		void Print()
		{
			if (register == null) return;
			// Only the title passes through SafeFileName; the ".html" extension is added after.
			var path = Path.Combine(AppPaths.ExportsDirectory, AppPaths.SafeFileName("Schedule register " + register.From + " to " + register.To) + ".html");
			File.WriteAllText(path, Services.Reports.ScheduleRegisterHtml(register), new UTF8Encoding(false));
			// With the "tour" flag the file is still written but is not opened and no toast
			// appears.
			if (AppPaths.HasFlag("tour")) return;
			Desktop.Open(path);
			Toast.Show("The register opened in your browser, ready to print.", "ok");
		}
	}
}

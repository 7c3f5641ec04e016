/*
 * Builds the GST working page for one chosen period and lets each part be saved as CSV. Build
 * lists the period choices, adds the export buttons and a period dropdown, mounts one host
 * element, then renders the selected period into it. Render fetches a GstReport, stores it in the
 * report field and refills the host with the stat tiles, the position by tax head, rate tables,
 * B2B bills, the HSN summary, document ranges and purchase registers. Save reads that stored
 * report, so every export writes whichever period was rendered last. Picking another period clears
 * the host and renders the new one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuavaNex.Core;
using UnityEngine.UIElements;

namespace QuavaNex.UI;

// <summary>GST working for a period: sales as output tax and purchases as input credit.
// <para>
// It reads the period's sales, the returns offsetting them and the purchase bills that
// were entered. It is a working to hand to the accountant, not a filed return.
// </para></summary>
[Route("/reports/gst")]
public sealed class GstScreen : Screen
{
	/// <summary>The package being built.</summary>
	private VisualElement? host;

	/// <summary>The period on screen, kept so its export buttons have its rows.</summary>
	private GstReport? report;

	/// <inheritdoc />
	public override void Build(VisualElement view, RouteArgs args)
	{
		// The labels are built in the same order as periods, so a dropdown index picks the
		// matching period.
		var periods = Period.Choices(Services.Today);
		var labels = new List<string>();
		foreach (var period in periods)
		{
			labels.Add(period.Label);
		}

		// The period argument defaults to 1, the second choice, and is clamped into the list. With
		// four choices, a requested 9 becomes Min(3, 9) = 3, and a negative value becomes 0.
		var chosen = Math.Max(0, Math.Min(labels.Count - 1, (int)args.GetLong("period", 1)));

		// Each header button hands one of the report service's CSV builders to Save. Save does
		// nothing until a period has been rendered.
		view.Add(Ui.PageHeader(
			"GST working",
			"Sales, purchases and the tax on each, laid out the way the returns ask for them. Hand the files to your accountant.",
			[
				Ui.Button("Purchase register", () => Save("Save the purchase register", "Purchase register",
					ReportService.PurchaseRegisterCsv), "secondary", "\uE896"),
				Ui.Button("HSN summary", () => Save("Save the HSN summary", "HSN summary",
					ReportService.GstHsnCsv), "secondary", "\uE896"),
				Ui.Button("Whole working", () => Save("Save the GST working", "GST working",
					ReportService.GstCsv), "primary", "\uE896"),
			]));

		var choice = new DropdownField(labels, chosen) { name = "gst-period" };
		choice.AddToClassList("toolbar__choice--wide");
		// The dropdown index can be -1 when nothing is selected. Math.Max maps that to the first
		// period. The render runs inside App.Guard.
		choice.RegisterValueChangedCallback(_ => App.Guard(() => Render(periods[Math.Max(0, choice.index)])));
		view.Add(Ui.El("toolbar", Ui.Text("Period", "t-muted"), choice));

		// <para>The package is mounted once and kept; switching the period swaps it.</para>
		host = Ui.El();
		// host must be mounted before the first Render, because Render dereferences it with the
		// null-forgiving operator.
		view.Add(host);
		Render(periods[chosen]);
	}

	/// <summary>Offer the period's working as a CSV file.</summary>
	private void Save(string title, string name, Func<GstReport, string> file)
	{
		// report is null before the first render, so a click that early writes no file.
		if (report is not null)
		{
			// The file name carries the period's From and To, so exports of different periods get
			// different names.
			Export.Csv(title, $"{name} {report.From} to {report.To}.csv", file(report));
		}
	}

	/// <summary>A numeric table cell.</summary>
	private static Label Cell(string text, bool strong) => Ui.Text(text, strong ? "t-strong" : null);

	/// <summary>A GST rate in basis points, as the page prints it.</summary>
	private static string Percent(int rateBp) => Cells.Rate(rateBp);

	/// <summary>A period's rows plus a total, when there is more than one row to total.</summary>
	private static List<GstRateRow> WithTotal(List<GstRateRow> rows)
	{
		// The rows are copied so that appending the total never changes the caller's list.
		var all = new List<GstRateRow>(rows);

		// A lone row gets no total, because it would only repeat that row. An empty list stays
		// empty, so the table shows its empty message instead.
		if (rows.Count > 1)
		{
			// <para>The total reads as the same '0%' as a rate, and a rate of zero is a
			// real rate in the rows above it, so the two would print the same cell.</para>
			var total = new GstRateRow { RateBp = -1 };

			// Only the taxable value and the three heads are added up. For example, a 5% row with
			// taxable 10000 and an 18% row with 20000 give a total taxable of 30000. The total
			// row's TOTAL TAX and VALUE WITH TAX cells read TaxPaise and ValuePaise as GstRateRow
			// provides them.
			foreach (var row in rows)
			{
				total.TaxablePaise += row.TaxablePaise;
				total.CgstPaise += row.CgstPaise;
				total.SgstPaise += row.SgstPaise;
				total.IgstPaise += row.IgstPaise;
			}

			// The total is appended after the rate rows, so it prints at the bottom of the table.
			all.Add(total);
		}

		return all;
	}

	/// <summary>One side's totals by rate, with the tax broken into its heads.</summary>
	private static VisualElement RateTable(List<GstRateRow> rows, string emptyTitle, string? emptyHint)
	{
		// A negative RateBp marks the total row. That row shows "Total" instead of a rate and has
		// its cells in bold. The TOTAL TAX column is bold on every row.
		return new Table<GstRateRow>()
			.Col("GST RATE", r => Cell(r.RateBp < 0 ? "Total" : Percent(r.RateBp), r.RateBp < 0))
			.Col("TAXABLE VALUE", r => Cell(Money.Format(r.TaxablePaise), r.RateBp < 0), 1f, 150, true)
			.Col("IGST", r => Cell(Money.Format(r.IgstPaise), r.RateBp < 0), 1f, 120, true)
			.Col("CGST", r => Cell(Money.Format(r.CgstPaise), r.RateBp < 0), 1f, 120, true)
			.Col("SGST", r => Cell(Money.Format(r.SgstPaise), r.RateBp < 0), 1f, 120, true)
			.Col("TOTAL TAX", r => Cell(Money.Format(r.TaxPaise), true), 1f, 130, true)
			.Col("VALUE WITH TAX", r => Cell(Money.Format(r.ValuePaise), r.RateBp < 0), 1f, 150, true)
			.Build(WithTotal(rows), "\uE8A5", emptyTitle, emptyHint);
	}

	/// <summary>One line of the position table: a label over the four heads.</summary>
	private static VisualElement HeadsRow(string label, GstHeads heads, string? classes = null)
	{
		// When classes is null, the concatenation yields "gst-row " with a trailing space, so the
		// base class still applies.
		return Ui.El("gst-row " + classes,
			Ui.Text(label, "gst-row__label t-wrap"),
			Ui.Text(Money.Format(heads.Igst), "gst-row__cell"),
			Ui.Text(Money.Format(heads.Cgst), "gst-row__cell"),
			Ui.Text(Money.Format(heads.Sgst), "gst-row__cell"),
			Ui.Text(Money.Format(heads.Total), "gst-row__cell gst-row__cell--total"));
	}

	/// <summary>Draw one period, filling the package mounted once.</summary>
	private void Render(Period period)
	{
		// The same host is reused for every period, so the previous period's cards are removed
		// first.
		host!.Clear();

		var reports = Services.Reports;

		// The report is stored before anything is drawn, so the export buttons already follow the
		// newly chosen period.
		report = reports.Gst(period.From, period.To);
		var gst = report;

		// A missing store GSTIN only adds a warning. The rest of the working is still drawn.
		if (gst.StoreGstin.Length == 0)
		{
			host!.Add(Ui.Notice("warn", "Your store's GST number is not filled in. Add it in Settings > Store profile.",
				"/settings", "Settings"));
		}

		// The input credit tile is flagged as a warning when no purchase bill is entered. The
		// amount-to-pay tile is a warning whenever it is above zero and ok at zero.
		host!.Add(Ui.El("stats",
			Ui.Stat("TAX ON SALES", Money.Format(gst.OutputTax.Total),
				Fmt.Count(gst.Bills, "bill") + ", less " + Fmt.Count(gst.SalesReturns, "return"),
				null, "\uE9D2"),
			Ui.Stat("INPUT CREDIT", Money.Format(gst.InputTax.Total),
				Fmt.Count(gst.Purchases.Count, "purchase bill") + " entered", gst.Purchases.Count == 0 ? "warn" : null, "\uE7B8"),
			Ui.Stat("TO PAY", Money.Format(gst.Payable.Total),
				"After this period's credit", gst.Payable.Total > 0 ? "warn" : "ok", "\uE8EC"),
			Ui.Stat("CREDIT LEFT OVER", Money.Format(gst.CreditLeft.Total),
				"Carried to the next period", null, "\uE72A")));

		var position = Ui.Card("Where you stand for " + period.Label);

		// The heading row has a blank label cell so its four head titles line up over the HeadsRow
		// cells below.
		position.Add(Ui.El("gst-row gst-row--head",
			Ui.Text(string.Empty, "gst-row__label"),
			Ui.Text("IGST", "gst-row__cell"),
			Ui.Text("CGST", "gst-row__cell"),
			Ui.Text("SGST", "gst-row__cell"),
			Ui.Text("TOTAL", "gst-row__cell gst-row__cell--total")));
		position.Add(HeadsRow("Tax on sales, less sales returns", gst.OutputTax));
		position.Add(HeadsRow("Input credit on purchases, less goods sent back", gst.InputTax));
		// Only the amount-to-pay line is drawn strong, because it is the figure the period ends
		// on.
		position.Add(HeadsRow("To pay after setting off this period's credit", gst.Payable, "gst-row--strong"));
		position.Add(HeadsRow("Credit of this period left over", gst.CreditLeft));
		position.Add(Ui.Text("IGST credit is used first, then CGST credit against CGST and SGST credit against SGST, as the rules order it. This is the working for one period only: credit brought forward from earlier periods, and anything bought without a purchase bill entered here, is not in it. Your accountant files the return.",
			"t-small t-muted t-wrap mt"));
		host.Add(position);

		// The amount at 0% is appended to the subtitle only when it is non-zero.
		var sales = Ui.Card("Sales to customers, less returns (B2C)",
			Ui.Text(
				"Taxable " + Money.Format(gst.TaxableSalesPaise) +
				(gst.ExemptSalesPaise != 0 ? "  ·  at 0% " + Money.Format(gst.ExemptSalesPaise) : string.Empty),
				"t-small t-muted"),
			"card--flush");
		sales.Add(RateTable(gst.NetSalesByRate, "No sales in this period",
			"Bills made in the period appear here by GST rate."));
		host.Add(sales);

		// The gross sales and returns tables appear only when the period has returns by rate.
		// Otherwise only the net table is shown.
		if (gst.SalesReturnsByRate.Count > 0)
		{
			var impact = Ui.Card("Sales before returns", null, "card--flush");
			impact.Add(RateTable(gst.SalesByRate, "No sales", null));
			host.Add(impact);

			var returns = Ui.Card("Sales returns (credit notes)", null, "card--flush");
			returns.Add(RateTable(gst.SalesReturnsByRate, "No returns", null));
			host.Add(returns);
		}

		// The B2B card appears when either bills or credit notes exist. The bills table can
		// therefore show its empty message when there are only credit notes.
		if (gst.B2b.Count > 0 || gst.B2bReturns.Count > 0)
		{
			var b2b = Ui.Card("Bills to buyers with a GST number (B2B)",
				Ui.Button("B2B file", () => Save("Save the B2B bills", "B2B bills", ReportService.GstB2bCsv), "ghost", "\uE896").Cls("btn--sm"),
				"card--flush");

			// Clicking a bill row opens that bill by its BillId.
			b2b.Add(new Table<GstInvoiceRow> { RowClick = row => Nav.Go("/bills/" + row.BillId) }
				.Text("DATE", row => Dates.Pretty(row.Date), 1f, 110, false, "t-muted")
				.Two("BILL", row => row.Number, row => row.Party, 1.5f, 0)
				.Two("BUYER'S GSTIN", row => row.Gstin, row => "Place of supply " + row.PlaceOfSupply
					+ (row.Interstate ? " · IGST" : ""), 1.5f, 0)
				.Text("RATE", row => Percent(row.RateBp), 1f, 70, true)
				.Text("TAXABLE", row => Money.Format(row.TaxablePaise), 1f, 120, true)
				.Text("TAX", row => Money.Format(row.TaxPaise), 1f, 110, true)
				.Text("BILL VALUE", row => Money.Format(row.InvoiceValuePaise), 1f, 120, true, "t-strong")
				.Build(gst.B2b, "\uE8A5", "No B2B bill in this period"));

			// <para>The credit notes against B2B bills, each with the bill it reverses.</para>
			if (gst.B2bReturns.Count > 0)
			{
				// The credit notes table has no row click, and it shows the bill each note is
				// against under its number.
				b2b.Add(Ui.Text("CREDIT NOTES AGAINST B2B BILLS", "t-label mt"));
				b2b.Add(new Table<GstInvoiceRow>()
					.Text("DATE", row => Dates.Pretty(row.Date), 1f, 110, false, "t-muted")
					.Two("RETURN", row => row.Number, row => "Against " + row.Original, 1.5f, 0)
					.Text("BUYER'S GSTIN", row => row.Gstin, 1.5f, 0, false)
					.Text("RATE", row => Percent(row.RateBp), 1f, 70, true)
					.Text("TAXABLE", row => Money.Format(row.TaxablePaise), 1f, 120, true)
					.Text("TAX", row => Money.Format(row.TaxPaise), 1f, 110, true)
					.Build(gst.B2bReturns, "\uE8A5", "None"));
			}

			host.Add(b2b);
		}

		// <para>The HSN summary and the issued-document ranges.</para>
		var hsn = Ui.Card("HSN summary of sales", Ui.Text("All sales less returns; quantity in packs", "t-small t-muted"), "card--flush");
		// A blank HSN prints as a dash. Packs use the invariant "0.##" format, so 3 prints "3",
		// 2.5 prints "2.5" and 1.234 prints "1.23".
		hsn.Add(new Table<GstHsnRow>()
			.Text("HSN CODE", h => h.Hsn.Length > 0 ? h.Hsn : "—", 1f, 0, false, "t-strong")
			.Text("RATE", h => Percent(h.RateBp), 1f, 80, true)
			.Text("QTY", h => h.Packs.ToString("0.##", CultureInfo.InvariantCulture), 1f, 90, true, "t-muted")
			.Text("TAXABLE VALUE", h => Money.Format(h.TaxablePaise), 1f, 150, true)
			.Text("IGST", h => Money.Format(h.IgstPaise), 1f, 110, true)
			.Text("CGST", h => Money.Format(h.CgstPaise), 1f, 110, true)
			.Text("SGST", h => Money.Format(h.SgstPaise), 1f, 110, true)
			.Text("VALUE WITH TAX", h => Money.Format(h.ValuePaise), 1f, 150, true, "t-strong")
			.Build(gst.SalesByHsn, "\uE8A5", "No sales in this period"));
		host.Add(hsn);

		var documents = Ui.Card("Documents issued", null, "card--flush");
		// A document kind with a count of zero shows dashes in place of first and last numbers.
		// The count uses "N0", so 1234 prints "1,234" in an English culture.
		documents.Add(new Table<GstDocumentRange>()
			.Text("DOCUMENT", d => d.Kind, 2f, 0, false)
			.Text("FROM", d => d.Count > 0 ? d.First : "—", 1.2f, 0, false)
			.Text("TO", d => d.Count > 0 ? d.Last : "—", 1.2f, 0, false)
			.Text("COUNT", d => d.Count.ToString("N0"), 1f, 90, true, "t-strong")
			.Build(gst.Documents, "\uE8A5", "None"));
		host.Add(documents);

		var purchases = Ui.Card("Purchases, by rate",
			Ui.Button("Enter a purchase bill", () => Nav.Go("/purchases/new"), "ghost", "\uE710").Cls("btn--sm"),
			"card--flush");
		// The purchases rate table is always shown. When it is empty, it tells the user where
		// purchase bills are entered.
		purchases.Add(RateTable(gst.PurchasesByRate, "No purchase bill is entered for this period",
			"Input credit comes from the suppliers' invoices. Enter them under Inventory > Purchase bills."));
		host.Add(purchases);

		// The register card is drawn only when purchase bills exist, so an empty period shows just
		// the rate table above.
		if (gst.Purchases.Count > 0)
		{
			var register = Ui.Card("Purchase register", null, "card--flush");
			// A register row opens its purchase bill by Id, and a supplier without a GSTIN shows a
			// dash.
			register.Add(new Table<GstDocumentRow> { RowClick = row => Nav.Go("/purchases/bill/" + row.Id) }
				.Text("DATE", row => Dates.Pretty(row.Date), 1f, 110, false, "t-muted")
				.Two("INVOICE", row => row.Number, row => row.Party, 1.6f, 0)
				.Text("SUPPLIER'S GSTIN", row => row.Gstin.Length > 0 ? row.Gstin : "—", 1.2f, 0, false, "t-muted")
				.Text("TAXABLE", row => Money.Format(row.TaxablePaise), 1f, 120, true)
				.Text("IGST", row => Money.Format(row.IgstPaise), 1f, 100, true)
				.Text("CGST", row => Money.Format(row.CgstPaise), 1f, 100, true)
				.Text("SGST", row => Money.Format(row.SgstPaise), 1f, 100, true)
				.Text("TOTAL", row => Money.Format(row.TotalPaise), 1f, 120, true, "t-strong")
				.Build(gst.Purchases, "\uE8A5", "None"));
			host.Add(register);
		}

		if (gst.PurchaseReturns.Count > 0)
		{
			var returned = Ui.Card("Goods sent back to suppliers (debit notes)", null, "card--flush");
			// Debit notes open under the note route rather than the bill route, though they use
			// the same row type and columns as the register.
			returned.Add(new Table<GstDocumentRow> { RowClick = row => Nav.Go("/purchases/note/" + row.Id) }
				.Text("DATE", row => Dates.Pretty(row.Date), 1f, 110, false, "t-muted")
				.Two("DEBIT NOTE", row => row.Number, row => row.Party, 1.6f, 0)
				.Text("SUPPLIER'S GSTIN", row => row.Gstin.Length > 0 ? row.Gstin : "—", 1.2f, 0, false, "t-muted")
				.Text("TAXABLE", row => Money.Format(row.TaxablePaise), 1f, 120, true)
				.Text("IGST", row => Money.Format(row.IgstPaise), 1f, 100, true)
				.Text("CGST", row => Money.Format(row.CgstPaise), 1f, 100, true)
				.Text("SGST", row => Money.Format(row.SgstPaise), 1f, 100, true)
				.Text("TOTAL", row => Money.Format(row.TotalPaise), 1f, 120, true, "t-strong")
				.Build(gst.PurchaseReturns, "\uE8A5", "None"));
			host.Add(returned);
		}
	}
}

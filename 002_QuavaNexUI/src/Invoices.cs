/*
 * Writes a saved bill to an HTML file and opens it in the browser for printing. It reloads the
 * bill by id, embeds the store logo as a data URL, and names the file after the sanitised bill
 * number.
 */
using System;
using System.IO;
using QuavaNex.Core;
using QuavaNex.Platform;

namespace QuavaNex.UI
{
    /// <summary>Turns a saved bill into a printable document.</summary>
    internal static class Invoices
    {
        public static void Print(long billId)
        {
            BillDetail detail = App.Services.Billing.GetBill(billId);
            ImageData logo = detail.Store != null && detail.Store.HasLogo ? App.Services.Store.GetLogo() : null;
            // A data URL such as "data:image/png;base64,…" puts the logo inside the HTML itself,
            // so the file needs nothing else to display it.
            string logoUrl = logo != null ? $"data:{logo.Mime};base64,{Convert.ToBase64String(logo.Bytes)}" : null;

            string html = BillingService.InvoiceHtml(detail, logoUrl);
            string dir = AppPaths.InvoicesDirectory;
            string file = Path.Combine(dir, AppPaths.SafeFileName(detail.Bill.BillNo) + ".html");
            // UTF8Encoding(false) writes no byte-order mark. Printing the same bill again
            // overwrites its earlier file.
            File.WriteAllText(file, html, new System.Text.UTF8Encoding(false));

            // With the "tour" flag set, the file is still written but is neither opened nor
            // announced.
            if (AppPaths.HasFlag("tour")) return;

            Desktop.Open(file);
            Toast.Show("Opening the bill in your browser to print…", "ok");
        }
    }
}

/*
 * Requests from the customer app: files dropped in the store's inbox folder while the player runs
 * (the way whatever relays them from the app delivers them), then accepted, passed on and billed
 * on /requests as the owner of the demo store does it; and the ten-minute rule behind the clocks,
 * through the request service with a clock the test moves.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class RequestJobsTests
    {
        [Fact]
        public void ARequestDroppedInTheInboxShowsWithTheOrderBarAndABadFileIsSetAside()
        {
            string home = PlayerRun.NewHome();
            string inbox = Path.Combine(home, ".local", "share", "QuavaNex", RequestService.InboxFolder);
            string request = "{\"id\": \"APP-77\", \"customer_name\": \"Ranjit Kalita\", \"mobile\": \"9435012345\", \"medicine\": \"Dolo 650\", \"qty\": 2}";
            // Dropped once the running program has made its store, the same order twice and one broken file.
            var drop = Task.Run(async () =>
            {
                while (!File.Exists(Path.Combine(inbox, "..", "quavanex.db"))) await Task.Delay(200);
                await Task.Delay(8000);
                Directory.CreateDirectory(inbox);
                File.WriteAllText(Path.Combine(inbox, "a.json"), request);
                File.WriteAllText(Path.Combine(inbox, "b.json"), request);
                File.WriteAllText(Path.Combine(inbox, "c.json"), "{\"id\": \"APP-78\", \"customer_name\": ");
            });
            var run = Counter.Run(home, "go /requests", "wait 14", "show");
            drop.Wait();
            Assert.Contains("Ranjit Kalita · 9435012345", run.Output);
            Assert.Contains("Dolo 650 · Strip of 15 — ", run.Output);
            // The demo's two pending and one accepted request, and this one.
            Assert.Contains("Pending bill  ·  3 more waiting", run.Output);
            Assert.Equal(new[] { Path.Combine(inbox, RequestService.RejectedFolder) }, Directory.GetFileSystemEntries(inbox));
            Assert.Equal("This is not a valid request file.", File.ReadAllText(Path.Combine(inbox, "rejected", "c.txt")).Trim());
            using var store = Counter.Store(run);
            Assert.Single(store.Requests.List("all").Requests, r => r.ExternalId == "APP-77");
        }

        [Fact]
        public void RequestsAreBilledAcceptedAndPassedOn()
        {
            var run = Counter.Run(null, "go /requests", "wait 1", "click Make bill", "wait 2", "click Save without printing", "wait 2",
                "go /requests", "wait 1", "click Accept", "wait 1", "click Transfer", "wait 1", "click Transfer request", "wait 1");
            using var store = Counter.Store(run);
            var all = store.Requests.List("all").Requests;
            var billed = all.Find(r => r.CustomerName == "Mina Kalita");
            Assert.True(billed.Status == "billed" && billed.BillId != null, run.Output);
            var bill = store.Billing.GetBill(billed.BillId.Value);
            Assert.True(bill.Bill.CustomerMobile == billed.Mobile && bill.Items[0].Qty == billed.Qty, run.Output);
            Assert.Equal("accepted", all.Find(r => r.CustomerName == "Dipankar Gogoi").Status);
            Assert.Equal("transferred", all.Find(r => r.CustomerName == "Sunita Devi").Status);
        }

        [Fact]
        public void ARequestNotAcceptedInTenMinutesLapsesAndOnlyAnAcceptedOneIsBilled()
        {
            var seeded = PlayerRun.Run(null, "-demo", "wait 1");
            var clock = new FixedClock(DateTime.Now);
            using var store = AppServices.Open(seeded.DataDirectory, clock);
            store.Auth.Login(DemoData.DemoEmail, DemoData.DemoPassword);
            long late = store.Requests.Receive(new RequestInput { CustomerName = "Ranjit", Mobile = "9435012345", MedicineText = "Dolo 650" });
            long early = store.Requests.Receive(new RequestInput { CustomerName = "Pallabi", Mobile = "9864055667", MedicineText = "Pan 40" });
            Assert.Equal(ErrorKind.Conflict, Assert.Throws<AppException>(() => store.Requests.ForBilling(early)).Kind);
            clock.Advance(TimeSpan.FromMinutes(5));
            store.Requests.Accept(early);
            clock.Advance(TimeSpan.FromMinutes(5));
            var lapsed = Assert.Throws<AppException>(() => store.Requests.Accept(late));
            Assert.Equal("This request ran out of time and was passed to another pharmacy.", lapsed.Message);
            // Accepted five minutes in, it still has five minutes to be billed.
            Assert.Equal("Pan 40", store.Requests.ForBilling(early).MedicineText);
            Assert.Equal("accepted", store.Requests.Get(early).Status);
        }
    }
}

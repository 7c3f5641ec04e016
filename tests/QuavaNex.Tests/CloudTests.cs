/*
 * The cloud link against the QuavaNex cloud stand-in (stubs/Cloud), run in-process on a free
 * loopback port: a new store's join, built by CloudLinkService and sent as CloudSync sends it, is
 * refused; the refusal is recorded and the store keeps its 30-day trial, past which a new bill is
 * refused with the pause's message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using QuavaNex.CloudStandIn;
using QuavaNex.Core;
using Xunit;

namespace QuavaNex.Tests
{
    public class CloudTests
    {
        static readonly DateTime FirstDay = new DateTime(2026, 3, 2, 10, 0, 0);

        /// <summary>A new store whose owner is signed in, on a clock that moves only when told.</summary>
        static AppServices NewStore(FixedClock clock)
        {
            string folder = Path.Combine(Path.GetTempPath(), "quavanex-cloud-" + Guid.NewGuid().ToString("N"));
            AppServices app = AppServices.Open(folder, clock);
            app.Auth.Setup(new SetupInput
            {
                Name = "Ravi Kumar", Mobile = "9876501234", Email = "ravi@example.com", StoreName = "Kumar Medicals",
                GstNumber = "18AABCU9603R1ZM", Address = "4 Station Road, Guwahati", LicenceNumber = "KMP/20B-21B/3001",
                LicencePhoto = new ImageData
                {
                    FileName = "licence.png",
                    Bytes = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="),
                },
                Password = "counter-pass-1", ConfirmPassword = "counter-pass-1", AcceptPrivacy = true,
            });
            return app;
        }

        /// <summary>A loopback port nobody is listening on.</summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Sends the request as CloudSync does and gives the status and answer.</summary>
        static (long Status, string Body) Send(CloudRequest call)
        {
            using var http = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, call.Url)
            {
                Content = new StringContent(call.Body, Encoding.UTF8, "application/json"),
            };
            if (!string.IsNullOrEmpty(call.Token)) request.Headers.TryAddWithoutValidation("authorization", "Bearer " + call.Token);
            using HttpResponseMessage response = http.Send(request);
            return ((long)response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>The automatic join of a new store, refused by the stand-in and recorded as CloudSync does.</summary>
        static void JoinRefused(AppServices app)
        {
            using var cloud = new CloudServer(FreePort());
            CloudLinkService.CloudAddress = cloud.Address;
            Assert.True(app.Cloud.JoinDue());
            (long status, string body) = Send(app.Cloud.JoinRequest());
            Assert.Equal(403, status);
            app.Cloud.JoinFailed(CloudLinkService.ErrorIn(body), status);
        }

        [Fact]
        public void ARefusedJoinIsRecordedAndTheTrialRunsItsThirtyDays()
        {
            var clock = new FixedClock(FirstDay);
            using AppServices app = NewStore(clock);
            Assert.Null(app.Cloud.PausedBecause());   // the trial starts today
            JoinRefused(app);

            CloudStatus status = app.Cloud.Status();
            Assert.False(status.Connected);
            Assert.Equal(CloudServer.JoinRefused, status.Refused);
            Assert.Equal(CloudServer.JoinRefused, status.Problem);
            Assert.False(app.Cloud.JoinDue());   // after a refusal it asks again a day later
            clock.Now = FirstDay.AddDays(CloudLinkService.UnconnectedTrialDays);
            Assert.True(app.Cloud.JoinDue());
            Assert.Null(app.Cloud.PausedBecause());   // the trial's last day
        }

        [Fact]
        public void PastTheTrialANewBillIsRefusedWithThePausesMessage()
        {
            var clock = new FixedClock(FirstDay);
            using AppServices app = NewStore(clock);
            Assert.Null(app.Cloud.PausedBecause());
            JoinRefused(app);

            clock.Now = FirstDay.AddDays(CloudLinkService.UnconnectedTrialDays + 1);
            AppException refused = Assert.Throws<AppException>(() => app.Billing.CreateBill(new BillInput()));
            Assert.Equal(CloudServer.JoinRefused + " New bills are paused. Your records, reports and backups are still open.",
                refused.Message);
        }
    }
}

/*
 * Builds a complete demonstration store in a data directory by driving the application services
 * through one scripted timeline. A movable clock is handed to AppServices.Open and reset before
 * each call, so the order of these assignments sets the timestamps. The store gets an owner
 * account, suppliers and opening batches from a catalogue. Forty-five days of bills follow, then
 * an advertisement and a set of online requests. A seeded generator makes every run identical for
 * the same anchor date. The owner's logo, portrait and licence images are drawn pixel by pixel and
 * written out by a small built-in PNG encoder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace QuavaNex.Core
{
    /// <summary>
    /// Seeds a realistic 45-day pharmacy for demonstrations: an owner account in Guwahati,
    /// suppliers, inventory with batches, expired, near-expiry, low and out-of-stock lines,
    /// a welcome advertisement, online requests in several states, and bills for every day
    /// including today.
    ///
    /// Sales are modest: weekends are a little busier than weekdays, and today is quiet.
    ///
    /// A fixed pseudo-random generator keeps the demo identical between runs.
    /// </summary>
    public static class DemoData
    {
        /// <summary>
        /// The sign-in email given to the owner account during setup.
        /// </summary>
        public const string DemoEmail = "demo@quavanex.example";
        /// <summary>
        /// The password passed as both Password and ConfirmPassword during setup.
        /// </summary>
        public const string DemoPassword = "demo-pass-1";
        /// <summary>
        /// The number of trading days; it also sets how far back start lies and the base for the
        /// sell-down day offsets.
        /// </summary>
        private const int Days = 45;

        /// <summary>
        /// One catalogue line: its text fields feed the restock form, and Seed fills Id and
        /// SellFrom while it runs.
        /// </summary>
        private sealed class Med
        {
            /// <summary>
            /// Text values in the form expected by MedicineInput and RestockInput; Reorder holds
            /// the reorder level as an invariant-culture integer string, which SellRandom parses
            /// back.
            /// </summary>
            public string Name, Generic, Maker, Form, Pack, Gst, Schedule, Reorder, Rack, Prefix, Mrp, Cost;
            /// <summary>
            /// Quantity of the opening batch; for low and out lines it is also the starting point
            /// of the sell-down.
            /// </summary>
            public int Qty;
            /// <summary>"ok" (default), "low", "expired", "near", "out".</summary>
            public string Kind = "ok";
            /// <summary>Units left on the shelf once a low or out-of-stock line has been sold down.</summary>
            public int Keep;
            /// <summary>
            /// Months from today until the extra short-dated batch of a "near" line expires; the
            /// default of 0 puts that expiry in the current month.
            /// </summary>
            public int NearMonths;
            /// <summary>
            /// Medicine id returned by the opening restock and used by every later bill for this
            /// line.
            /// </summary>
            public long Id;
            /// <summary>
            /// First date on which SellRandom may pick this line; it is start for most lines and
            /// the first of the current month for "expired" lines.
            /// </summary>
            public DateTime SellFrom;
        }

        /// <summary>
        /// Shorthand constructor for catalogue rows; it converts the integer reorder level to an
        /// invariant string so it matches the other text fields.
        /// </summary>
        private static Med M(string name, string generic, string maker, string form, string pack, string gst, string schedule,
            int reorder, string rack, string prefix, string mrp, string cost, int qty, string kind = "ok", int keep = 0, int near = 0)
        {
            return new Med
            {
                Name = name, Generic = generic, Maker = maker, Form = form, Pack = pack, Gst = gst, Schedule = schedule,
                Reorder = reorder.ToString(CultureInfo.InvariantCulture), Rack = rack, Prefix = prefix,
                Mrp = mrp, Cost = cost, Qty = qty, Kind = kind, Keep = keep, NearMonths = near,
            };
        }

        /// <summary>
        /// Returns a fresh list on each call, so Seed's writes to Id and SellFrom never leak into
        /// another run. List order matters, because Seed derives supplier, invoice, batch number,
        /// expiry and restock minute from each row's index.
        /// </summary>
        private static List<Med> Catalogue()
        {
            return new List<Med>
            {
                M("Paracip 500",          "Paracetamol 500 mg",              "Cipla",          "Tablet",   "Strip of 10",     "5", "OTC", 20, "A1", "PC", "11.50", "8.20", 180),
                M("Dolo 650",              "Paracetamol 650 mg",              "Micro Labs",     "Tablet",   "Strip of 15",     "5", "OTC", 20, "A1", "DL", "33.60", "24.00", 150),
                M("Crocin Advance",        "Paracetamol 500 mg",              "GSK",            "Tablet",   "Strip of 15",     "5", "OTC", 15, "A2", "CR", "20.50", "15.00", 90,  "expired"),
                M("Azee 500",              "Azithromycin 500 mg",             "Cipla",          "Tablet",   "Strip of 3",      "5", "H",   10, "B1", "AZ", "132.40","96.00", 60),
                M("Augmentin 625 Duo",     "Amoxicillin + Clavulanic acid",   "GSK",            "Tablet",   "Strip of 10",     "5", "H",    8, "B1", "AG", "223.40","168.00",48),
                M("Pan 40",                "Pantoprazole 40 mg",              "Alkem",          "Tablet",   "Strip of 15",     "5", "H",   15, "B2", "PN", "168.00","118.00",80,  "near", 0, 2),
                M("Glycomet GP 1",         "Metformin + Glimepiride",         "USV",            "Tablet",   "Strip of 15",     "5", "H",   12, "C1", "GL", "152.00","110.00",70),
                M("Amlong 5",              "Amlodipine 5 mg",                 "Micro Labs",     "Tablet",   "Strip of 15",     "5", "H",   12, "C1", "AM", "44.80", "31.00", 75),
                M("Telma 40",              "Telmisartan 40 mg",               "Glenmark",       "Tablet",   "Strip of 15",     "5", "H",   12, "C2", "TL", "118.00","84.00", 66),
                M("Atorva 10",             "Atorvastatin 10 mg",              "Zydus",          "Tablet",   "Strip of 15",     "5", "H",   10, "C2", "AT", "96.50", "68.00", 60),
                M("Cetzine",               "Cetirizine 10 mg",                "Dr. Reddy's",    "Tablet",   "Strip of 10",     "5", "OTC", 15, "A3", "CZ", "19.60", "13.00", 110, "near"),
                M("Allegra 120",           "Fexofenadine 120 mg",             "Sanofi",         "Tablet",   "Strip of 10",     "5", "H",    8, "A3", "AL", "233.00","172.00",40),
                M("Electral Powder",       "Oral rehydration salts",          "FDC",            "Powder",   "Sachet 21.8 g",   "5", "OTC", 25, "D1", "EL", "21.60", "15.50",140, "near", 0, 1),
                M("Benadryl Cough Syrup",  "Diphenhydramine",                 "Kenvue",         "Syrup",    "Bottle 150 ml",   "5", "OTC", 8,  "D2", "BN", "138.00","101.00",36),
                M("Shelcal 500",           "Calcium + Vitamin D3",            "Torrent",        "Tablet",   "Strip of 15",     "5", "OTC", 10, "E1", "SH", "132.00","95.00", 55),
                M("Uprise D3 60K",         "Cholecalciferol 60,000 IU",       "Alkem",          "Capsule",  "Strip of 4",      "5", "H",    8, "E1", "UP", "145.00","104.00",44),
                M("Volini Gel",            "Diclofenac gel",                  "Sun Pharma",     "Gel",      "Tube 30 g",       "5", "OTC", 6,  "D3", "VO", "128.00","92.00", 30,  "near", 0, 1),
                M("Betadine Ointment",     "Povidone-iodine 10%",             "Win-Medicare",   "Ointment", "Tube 20 g",       "5", "OTC", 6,  "D3", "BT", "118.00","86.00", 28,  "expired"),
                M("Otrivin Nasal Drops",   "Xylometazoline 0.1%",             "Haleon",         "Drops",    "Bottle 10 ml",    "5", "OTC", 6,  "D2", "OT", "104.00","75.00", 26,  "near", 0, 1),
                M("Dettol Antiseptic Liquid","Chloroxylenol 4.8%",            "Reckitt",        "Solution", "Bottle 125 ml",   "18","OTC", 6,  "F1", "DT", "86.00", "66.00", 30),
                M("Accu-Chek Active Strips","Blood glucose test strips",      "Roche",          "Device",   "Box of 50",       "12","OTC", 4,  "F2", "AC", "1099.00","890.00",14),
                M("Taxim-O 200",           "Cefixime 200 mg",                 "Alkem",          "Tablet",   "Strip of 10",     "5", "H1",  8,  "B3", "TX", "109.50","78.00", 50),
                M("Alprax 0.25",           "Alprazolam 0.25 mg",              "Torrent",        "Tablet",   "Strip of 15",     "5", "H1",  6,  "G1", "AX", "38.80", "27.00", 40),
                M("Tramazac 50",           "Tramadol 50 mg",                  "Zydus",          "Capsule",  "Strip of 10",     "5", "H1",  5,  "G1", "TR", "96.00", "69.00", 30),
                M("Huminsulin 30/70",      "Human insulin 40 IU/ml",          "Eli Lilly",      "Injection","Vial 10 ml",      "0", "H",    5,  "Fridge","HI","168.50","140.00",18),
                // Low-stock lines: sold down to their Keep units, below the reorder level.
                M("Combiflam",             "Ibuprofen + Paracetamol",         "Sanofi",         "Tablet",   "Strip of 20",     "5", "OTC", 20, "A2", "CF", "49.50", "36.00", 15, "low", 7),
                M("Montair LC",            "Montelukast + Levocetirizine",    "Cipla",          "Tablet",   "Strip of 15",     "5", "H",   12, "A3", "MN", "248.00","182.00",11, "low", 5),
                M("Zincovit",              "Multivitamin + Zinc",             "Apex",           "Tablet",   "Strip of 15",     "5", "OTC", 12, "E2", "ZN", "115.00","82.00", 14, "low", 9),
                M("Rantac 150",            "Ranitidine 150 mg",               "JB Chemicals",   "Tablet",   "Strip of 30",     "5", "H",   10, "B2", "RN", "47.00", "33.00", 8,  "low", 3),
                M("Asthalin Inhaler",      "Salbutamol 100 mcg",              "Cipla",          "Inhaler",  "200 doses",       "5", "H",    4, "D4", "AS", "162.00","121.00",6,  "out"),
                M("Digene Gel Mint",       "Antacid + Simethicone",           "Abbott",         "Suspension","Bottle 200 ml",  "5", "OTC", 6,  "D2", "DG", "150.00","110.00",6,  "out"),
            };
        }

        /// <summary>
        /// Each entry is a name and a ten-digit mobile; SellRandom reads the last digit at index 9,
        /// so every mobile must keep ten characters.
        /// </summary>
        private static readonly string[][] Customers = new[]
        {
            new[]{"Rahul Bora", "9864012345"}, new[]{"Mina Kalita", "9435012346"}, new[]{"Dipankar Gogoi", "9706011223"},
            new[]{"Priya Sharma", "9954033445"}, new[]{"Abdul Rahman", "9864155667"}, new[]{"Jyoti Baruah", "9401277889"},
            new[]{"Nabanita Deka", "9859011224"}, new[]{"Rajesh Agarwal", "9435566778"}, new[]{"Sunita Devi", "9706788990"},
            new[]{"Bikash Hazarika", "9864900112"}, new[]{"Ananya Chetia", "9957022334"}, new[]{"Imran Hussain", "9854033556"},
        };

        private static readonly string[] Doctors = { "Dr. S. Sharma", "Dr. P. Baruah", "Dr. R. Ahmed" };
        private static readonly string[] Localities = { "Zoo Road", "Beltola", "Ganeshguri", "Maligaon", "Six Mile" };
        /// <summary>
        /// Columns are when to take, how often, and how; SellRandom copies them into the
        /// counselling fields of a bill line.
        /// </summary>
        private static readonly string[][] Advice = new[]
        {
            new[]{"After food", "3 times a day", "Swallow whole with a glass of water"},
            new[]{"After food", "Twice a day", "Take with water; finish the full course"},
            new[]{"Before food", "Once a day", "Take 30 minutes before breakfast"},
            new[]{"At bedtime", "Once a day", "Take with water; may cause drowsiness"},
        };

        /// <summary>
        /// Chooses a category by ordinal prefix match on the brand name; any name that matches no
        /// prefix falls through to "Medicine".
        /// </summary>
        private static string CategoryOf(string name)
        {
            if (name.StartsWith("Dettol", StringComparison.Ordinal)) return "Personal care";
            if (name.StartsWith("Accu-Chek", StringComparison.Ordinal)) return "Medical device";
            if (name.StartsWith("Shelcal", StringComparison.Ordinal) || name.StartsWith("Zincovit", StringComparison.Ordinal) ||
                name.StartsWith("Uprise", StringComparison.Ordinal)) return "Nutrition & supplements";
            return "Medicine";
        }

        /// <param name="currentTime">Anchors the trading days. Defaults to now; pass an
        /// explicit date so generated fixtures do not change when the calendar does.</param>
        public static void Seed(string dataDirectory, DateTime? currentTime = null)
        {
            // The anchor date decides every timestamp below, so two seeds with the same
            // currentTime produce the same data.
            var now = currentTime ?? DateTime.Now;
            var today = now.Date;
            // Day zero holds only the restocks; the sales loop runs from day 1 to day 45, so its
            // last day is today.
            var start = today.AddDays(-Days);
            var clock = new FixedClock(start.AddHours(9));
            var random = new Lcg(20261005UL);   // fixed seed: the demo is identical between runs
            // Disposing app at the end of the block closes the services after the final logout.
            using (var app = AppServices.Open(dataDirectory, clock))
            {
                // Creates the owner and store profile first, with the three generated images and
                // DemoPassword set as both password fields.
                app.Auth.Setup(new SetupInput
                {
                    Name = "Anita Das", Mobile = "9876543210", Email = DemoEmail, StoreName = "Das Medicos",
                    GstNumber = "18AABCU9603R1ZM", Address = "12 GS Road, Christian Basti, Guwahati, Assam 781005",
                    PciRegNumber = "AS/PCI/2014/04518", LicenceNumber = "KMP/20B-21B/2291",
                    LicencePhoto = new ImageData { Bytes = DemoImages.Licence(), FileName = "drug-licence.png" },
                    Logo = new ImageData { Bytes = DemoImages.Logo(), FileName = "logo.png" },
                    Location = new GeoLocation { Latitude = 26.1445, Longitude = 91.7362, AccuracyMeters = 25 },
                    Photo = new ImageData { Bytes = DemoImages.Portrait(), FileName = "anita.png" },
                    Password = DemoPassword, ConfirmPassword = DemoPassword, AcceptPrivacy = true,
                });

                // Each Create result is later passed as a SupplierId when restocking.
                var suppliers = new[]
                {
                    app.Suppliers.Create(new SupplierInput { Name = "Assam Pharma Distributors", ContactPerson = "Pranab Das",
                        Mobile = "9435011122", Email = "orders@assampharma.example", GstNumber = "18AAACA1234A1Z5", Address = "Fancy Bazar, Guwahati" }),
                    app.Suppliers.Create(new SupplierInput { Name = "NE Medico Agencies", ContactPerson = "Ritu Jain",
                        Mobile = "9864022233", GstNumber = "18AABCN5678B1Z3", Address = "Paltan Bazar, Guwahati" }),
                    app.Suppliers.Create(new SupplierInput { Name = "Brahmaputra Healthcare", ContactPerson = "Hemanta Nath",
                        Mobile = "9706033344", Address = "Ulubari, Guwahati" }),
                    app.Suppliers.Create(new SupplierInput { Name = "Guwahati Surgicals", Mobile = "9954044455",
                        Address = "Bhangagarh, Guwahati" }),
                };

                // --- Inventory: every item gets an opening batch from one of the suppliers.
                var catalogue = Catalogue();
                // First day of the current month; it sets the expiry of the already-expired
                // batches and the date from which those lines may sell.
                var monthStart = new DateTime(today.Year, today.Month, 1);
                // Sell-down bills for low and out lines, keyed by the day number (1 to 45) on
                // which the sales loop will ring them.
                var heavy = new List<KeyValuePair<int, BillInput>>();   // day offset, sale
                foreach (var m in catalogue)
                {
                    // Restocks are spaced four minutes apart from 09:00 on day zero; for example,
                    // the row at index 5 is stamped 09:20.
                    clock.Now = start.AddHours(9).AddMinutes(4 * catalogue.IndexOf(m));
                    // Suppliers are assigned round-robin by row index; index 5 goes to
                    // suppliers[1].
                    var supplier = suppliers[catalogue.IndexOf(m) % suppliers.Length];
                    // Uses the same index modulo 4 as the supplier, so each supplier always pairs
                    // with one invoice number from INV-4100 to INV-4103.
                    var invoice = "INV-" + (4100 + catalogue.IndexOf(m) % 4).ToString(CultureInfo.InvariantCulture);
                    // The opening batch creates the medicine itself through NewMedicine; Schedule
                    // H1 lines are kept off the online listing.
                    var stocked = app.Inventory.Restock(new RestockInput
                    {
                        NewMedicine = new MedicineInput { Name = m.Name, GenericName = m.Generic, Manufacturer = m.Maker, Form = m.Form,
                            Pack = m.Pack, GstRate = m.Gst, Schedule = m.Schedule, ReorderLevel = m.Reorder, Rack = m.Rack,
                            Category = CategoryOf(m.Name), ListOnline = m.Schedule != "H1" },
                        BatchNo = m.Prefix + "2" + (410 + catalogue.IndexOf(m)).ToString(CultureInfo.InvariantCulture),
                        Expiry = Month(today.AddMonths(14 + catalogue.IndexOf(m) % 12)), Qty = m.Qty.ToString(CultureInfo.InvariantCulture),
                        Mrp = m.Mrp, Cost = m.Cost, SupplierId = supplier, InvoiceNo = invoice,
                    });
                    // Later bills refer to the medicine only through this id.
                    m.Id = stocked.MedicineId;
                    m.SellFrom = start;
                    if (m.Kind == "expired")
                    {
                        // A short-dated batch that has already expired; the line sells only from this month on.
                        app.Inventory.Restock(new RestockInput { MedicineId = m.Id, BatchNo = m.Prefix + "1OLD", Expiry = Month(monthStart.AddMonths(-1)),
                            Qty = "14", Mrp = m.Mrp, Cost = m.Cost, SupplierId = supplier, InvoiceNo = invoice, Note = "Short-dated stock" });
                        // SellRandom skips this line on any date before the first of the current
                        // month.
                        m.SellFrom = monthStart;
                    }
                    else if (m.Kind == "near")
                    {
                        // A second batch that expires within a few months.
                        app.Inventory.Restock(new RestockInput { MedicineId = m.Id, BatchNo = m.Prefix + "1" + (880 + catalogue.IndexOf(m)).ToString(CultureInfo.InvariantCulture),
                            Expiry = Month(today.AddMonths(m.NearMonths)), Qty = "64", Mrp = m.Mrp, Cost = m.Cost, SupplierId = supplier, InvoiceNo = invoice });
                    }
                }

                // Low and out-of-stock lines are sold down to their Keep units in small bills
                // spread over the later days.
                foreach (var m in catalogue)
                {
                    // Lines without a "low" or "out" kind get no sell-down bills here.
                    if (m.Kind == "low" || m.Kind == "out")
                    {
                        // Units to sell down; for example, Combiflam has 15 − 7 = 8.
                        int remaining = m.Qty - m.Keep;
                        int n = 0;
                        while (remaining > 0)
                        {
                            // Out-of-stock lines sell in lots of up to 3 and low lines in lots of
                            // up to 4; Combiflam becomes two bills of 4, and Rantac becomes 4 then
                            // 1.
                            int qty = Math.Min(remaining, m.Kind == "out" ? 3 : 4);
                            var c = Customers[random.Next(Customers.Length)];
                            var bill = new BillInput
                            {
                                CustomerName = c[0], CustomerMobile = c[1], DoctorName = m.Schedule == "OTC" ? "" : Doctors[random.Next(Doctors.Length)],
                                PaymentMode = PaymentModes.All[random.Next(2)],
                            };
                            bill.Items.Add(new BillItemInput { MedicineId = m.Id, Qty = qty.ToString(CultureInfo.InvariantCulture) });
                            // The n-th bill lands 2 + 5n + (0..2) days before the end. With these
                            // catalogue quantities n never exceeds 1, so the bills fall on days 36
                            // to 43.
                            heavy.Add(new KeyValuePair<int, BillInput>(Days - (2 + n * 5 + random.Next(3)), bill));
                            remaining -= qty;
                            n++;
                        }
                    }
                }

                // Ordinary sales draw only on lines that are not being sold down.
                var institutional = new List<Med>(catalogue.FindAll(m => m.Kind != "low" && m.Kind != "out"));

                // --- 45 trading days: weekends run a little busier than weekdays, and
                //     today is quiet.
                for (var day = 1; day <= Days; day++)
                {
                    var date = start.AddDays(day);
                    bool weekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
                    bool explicitlyQuiet = day == Days; // today
                    // Today gets exactly 3 sales; other days get 1 to 3, plus one more on Saturday
                    // and Sunday.
                    int sales = explicitlyQuiet ? 3 : 1 + random.Next(3) + (weekend ? 1 : 0);
                    // Minutes since 09:00, carried on through the sell-down bills of the same day
                    // so that they come after the ordinary sales.
                    int minute = 0;
                    for (var i = 0; i < sales; i++)
                    {
                        // Today's sales come 12 to 36 minutes apart and other days' 20 to 169
                        // minutes apart, so a busy day can reach the cap.
                        minute += explicitlyQuiet ? 12 + random.Next(25) : 20 + random.Next(150);
                        // A cap of 660 minutes after 09:00 keeps sale times at or before 20:00,
                        // though later sales can share that same minute.
                        clock.Now = date.AddHours(9).AddMinutes(Math.Min(minute, 660)); // closes by 20:00
                        SellRandom(app, institutional, random, date);
                    }

                    // Scans every queued sell-down bill and rings only those whose key equals the
                    // current day.
                    foreach (var entry in heavy)
                    {
                        if (entry.Key != day) continue;
                        minute += 15 + random.Next(40);
                        // Sell-down bills are capped at 690 minutes after 09:00.
                        clock.Now = date.AddHours(9).AddMinutes(Math.Min(minute, 690));
                        app.Billing.CreateBill(entry.Value);
                    }
                }

                // --- Advertisement ---
                clock.Now = today.AddDays(-2).AddHours(9);
                app.Ads.Receive(new AdInput { Title = "Get found by customers near you",
                    Body = "Switch on \"Show in customer app\" for the products you want to sell online. Orders from the QuavaNex app will arrive in your Requests tab." });

                // --- Online requests: rejected, transferred, expired, converted and pending ---
                clock.Now = today.AddDays(-3).AddHours(17);
                var rejected = app.Requests.Receive(new RequestInput { CustomerName = "Bikash Hazarika", Mobile = "9864900112",
                    MedicineText = "Codeine cough syrup", Qty = "1", ExternalId = "APP-1001" });
                // The rejection is stamped two minutes after the request arrives.
                clock.Now = clock.Now.AddMinutes(2);
                app.Requests.Reject(rejected, "Cannot be supplied without a valid prescription.");

                clock.Now = today.AddDays(-2).AddHours(10);
                var transferred = app.Requests.Receive(new RequestInput { CustomerName = "Jyoti Baruah", Mobile = "9401277889",
                    MedicineText = "Thyronorm 50 mcg", Qty = "2", Note = "Regular medicine, needs it every month.",
                    Address = "Beltola, Guwahati", ExternalId = "APP-1002" });
                // The transfer is stamped three minutes after the request arrives.
                clock.Now = clock.Now.AddMinutes(3);
                app.Requests.Transfer(transferred, "Not in stock here.");

                clock.Now = today.AddDays(-1).AddHours(18);
                app.Requests.Receive(new RequestInput { CustomerName = "Rajesh Agarwal", Mobile = "9435566778",
                    MedicineText = "Montair LC", Qty = "2", Address = "Fancy Bazar, Guwahati", ExternalId = "APP-1003" });
                // ExpireOverdue runs 30 minutes after the yesterday-evening request; whatever it
                // changes depends on how the service reads this clock time.
                clock.Now = clock.Now.AddMinutes(30);
                app.Requests.ExpireOverdue();

                // These requests are stamped relative to now rather than today, so they sit just
                // before the moment the seed was anchored.
                clock.Now = now.AddMinutes(-34);
                var converted = app.Requests.Receive(new RequestInput { CustomerName = "Priya Sharma", Mobile = "9954033445",
                    MedicineText = "Dolo 650", Qty = "2", Address = "Ganeshguri, Guwahati", ExternalId = "APP-1004" });
                clock.Now = now.AddMinutes(-33);
                app.Requests.Accept(converted);
                clock.Now = now.AddMinutes(-30);
                // RequestId ties this bill to the accepted request; it is rung three minutes after
                // acceptance.
                var onlineBill = new BillInput { CustomerName = "Priya Sharma", CustomerMobile = "9954033445", PaymentMode = "upi", RequestId = converted };
                // Looks up the Dolo 650 id from the catalogue by its exact name.
                onlineBill.Items.Add(new BillItemInput { MedicineId = catalogue.Find(m => m.Name == "Dolo 650").Id, Qty = "2" });
                app.Billing.CreateBill(onlineBill);

                clock.Now = now.AddMinutes(-3);
                // This request is accepted but not billed, and the two after it are left as
                // received.
                var accepted = app.Requests.Receive(new RequestInput { CustomerName = "Mina Kalita", Mobile = "9435012346",
                    MedicineText = "Paracip 500", Qty = "5", Note = "For the whole family.", Address = "Zoo Road, Guwahati", ExternalId = "APP-1005" });
                clock.Now = now.AddMinutes(-2);
                app.Requests.Accept(accepted);
                app.Requests.Receive(new RequestInput { CustomerName = "Dipankar Gogoi", Mobile = "9706011223",
                    MedicineText = "Asthalin Inhaler", Qty = "1", Note = "Urgent if possible.", Address = "Maligaon, Guwahati", ExternalId = "APP-1006" });
                clock.Now = now.AddMinutes(-1);
                app.Requests.Receive(new RequestInput { CustomerName = "Sunita Devi", Mobile = "9706788990",
                    MedicineText = "Lantus insulin pen", Qty = "2", Address = "Six Mile, Guwahati", ExternalId = "APP-1007" });

                // Ends the owner session opened during setup, so the demo starts at the sign-in
                // screen.
                app.Auth.Logout();
            }
        }

        /// <summary>
        /// Formats an expiry as a four-digit year, a dash and a two-digit month, using the
        /// invariant culture.
        /// </summary>
        private static string Month(DateTime date)
        {
            return date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }

        /// <summary>Rings one bill of a few random medicines, never taking a line down to its reorder level.</summary>
        private static void SellRandom(AppServices app, List<Med> medicines, Lcg random, DateTime date)
        {
            // The customer is drawn before anything else, because the H1 address below depends on
            // the last digit of their mobile.
            var c = Customers[random.Next(Customers.Length)];
            var bill = new BillInput { CustomerName = c[0], CustomerMobile = c[1],
                PaymentMode = random.Next(100) < 50 ? "cash" : (random.Next(100) < 70 ? "upi" : "card"),
                BillDiscountPct = random.Next(10) == 0 ? "5" : "" };
            // Target of 1 to 3 lines; the guard below may stop short of it.
            int lines = 1 + random.Next(3);
            // A bill never holds the same medicine twice.
            bool anyPharma = false, anyH1 = false;
            // Dates.Day turns the date into the form the stock query takes.
            string day = Dates.Day(date);
            // At most 12 draws are made; skipped picks still use up attempts, so a bill can end
            // with fewer lines than planned or none.
            for (int guard = 0; guard < 12 && bill.Items.Count < lines; guard++)
            {
                Med m = medicines[random.Next(medicines.Count)];
                // Lines not yet on sale on this date are skipped.
                if (date < m.SellFrom) continue;
                if (bill.Items.Exists(i => i.MedicineId == m.Id)) continue;
                int qty = 1 + random.Next(3);
                int onHand = 0;
                // On-hand stock is the sum of Qty over the batches the query returns for this day.
                foreach (var bt in StockQueries.SellableBatches(app.Db, m.Id, day)) onHand += bt.Qty;
                // A sale is skipped when it would leave no more than reorder + 6 units. For
                // example, Paracip with reorder 20 and 28 on hand skips a sale of 3, because 25 <=
                // 26.
                if (onHand - qty <= int.Parse(m.Reorder, NumberStyles.Integer, CultureInfo.InvariantCulture) + 6)
                    continue;   // ordinary sales never take the shelf down to its reorder line
                var item = new BillItemInput
                {
                    MedicineId = m.Id, Qty = qty.ToString(CultureInfo.InvariantCulture),
                    DiscountPct = random.Next(8) == 0 ? "10" : "",
                };
                // About one line in three gets counselling text from a random Advice row.
                if (random.Next(3) == 0)
                {
                    var advice = Advice[random.Next(Advice.Length)];
                    item.Counsel = true;
                    item.CounselWhen = advice[0];
                    item.CounselTimes = advice[1];
                    item.CounselHow = advice[2];
                }
                bill.Items.Add(item);
                // Any non-OTC line needs a doctor name; H1 lines also need a patient address.
                anyPharma |= m.Schedule != "OTC";
                anyH1 |= m.Schedule == "H1";
            }
            // When no line was accepted, no bill is created.
            if (bill.Items.Count == 0) return;
            if (anyPharma) bill.DoctorName = Doctors[random.Next(Doctors.Length)];
            // The last digit of the customer's mobile, taken modulo 5, picks a locality; a mobile
            // ending in 5 maps to index 0.
            if (anyH1) bill.PatientAddress = Localities[(c[1][9] - '0') % Localities.Length] + ", Guwahati";
            app.Billing.CreateBill(bill);
        }

        /// <summary>A tiny deterministic pseudo-random generator.</summary>
        private sealed class Lcg
        {
            /// <summary>
            /// The full 64-bit state advances on every Next call, so the order of calls decides
            /// every later value.
            /// </summary>
            private ulong state;
            public Lcg(ulong seed) { state = seed; }
            public int Next(int exclusiveMax)
            {
                // Each step is a multiply-add that wraps modulo 2^64 through unsigned overflow.
                state = state * 6364136223846793005UL + 1442695040888963407UL;
                // Only the top 31 bits feed the modulo, so the result is non-negative and below
                // exclusiveMax; a zero exclusiveMax would throw a divide-by-zero exception.
                return (int)((state >> 33) % (ulong)exclusiveMax);
            }
        }
    }

    /// <summary>Hand-rolled PNG writing: demo images must not depend on a graphics library.</summary>
    internal static class DemoImages
    {
        /// <summary>A teal tile with the store "+" - the demo pharmacy's logo.</summary>
        public static byte[] Logo()
        {
            // A packed RGB buffer, three bytes per pixel in row-major order, in the layout
            // Png.Encode reads.
            var px = new byte[96 * 96 * 3];
            for (var y = 0; y < 96; y++)
                for (var x = 0; x < 96; x++)
                {
                    // Two 18-pixel bars, each 56 pixels long, meet in the middle to form the plus.
                    bool cross = ((x >= 39 && x < 57) && (y >= 20 && y < 76)) || ((y >= 39 && y < 57) && (x >= 20 && x < 76));
                    // A disc of radius 9 centred at (76, 76) is checked first, so it paints over
                    // the plus where they overlap.
                    bool inRound = (x - 76) * (x - 76) + (y - 76) * (y - 76) <= 81;
                    if (inRound) Set(px, 96, x, y, 245, 176, 65);
                    else if (cross) Set(px, 96, x, y, 255, 255, 255);
                    else Set(px, 96, x, y, 13, 122, 111);
                }
            return Png.Encode(96, 96, px);
        }

        /// <summary>A head-and-shoulders avatar: teal disc with a white figure.</summary>
        public static byte[] Portrait()
        {
            var px = new byte[96 * 96 * 3];
            for (var y = 0; y < 96; y++)
                for (var x = 0; x < 96; x++)
                {
                    // The head is a disc of radius 17 centred at (48, 38).
                    bool head = (x - 48) * (x - 48) + (y - 38) * (y - 38) <= 17 * 17;
                    // The body disc is centred below the image at y = 104, so only its top arc
                    // shows, from row 64 down.
                    bool body = (x - 48) * (x - 48) + (y - 104) * (y - 104) <= 40 * 40;
                    if (head || body) Set(px, 96, x, y, 255, 255, 255);
                    else Set(px, 96, x, y, 27, 143, 131);
                }
            return Png.Encode(96, 96, px);
        }

        /// <summary>An ink-style drug licence: border, coloured seal, header block and text lines.</summary>
        public static byte[] Licence()
        {
            // Uses a larger canvas than the square images, so the encoder writes more than one
            // stored block for it.
            const int w = 420, h = 280;
            var px = new byte[w * h * 3];
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    // A frame 6 pixels wide on every edge.
                    bool border = x < 6 || y < 6 || x >= w - 6 || y >= h - 6;
                    bool header = y >= 22 && y < 52 && x >= 60 && x < w - 60;
                    // Text stripes 6 pixels tall repeat every 22 rows from row 78. Each stripe's
                    // right end is shortened by 0, 46 or 92 pixels by (y / 22) % 3; row 78 gives 3
                    // → 0, full width, and row 100 gives 4 → 1, ending 46 pixels sooner.
                    bool lines = y >= 78 && y < h - 48 && (y - 78) % 22 < 6 && x >= 34 && x < w - 34 - ((y / 22) % 3) * 46;
                    int cx = x - 358, cy = y - 222;
                    // Only the ring between radius 21 and radius 26 is coloured, leaving the
                    // centre of the seal as background.
                    bool seal = cx * cx + cy * cy <= 26 * 26 && cx * cx + cy * cy >= 21 * 21;
                    // The order of these tests sets layering: border over header, then seal, then
                    // stripes, then background.
                    if (border) Set(px, w, x, y, 13, 122, 111);
                    else if (header) Set(px, w, x, y, 71, 89, 90);
                    else if (seal) Set(px, w, x, y, 192, 40, 45);
                    else if (lines) Set(px, w, x, y, 185, 196, 194);
                    else Set(px, w, x, y, 251, 250, 244);
                }
            return Png.Encode(w, h, px);
        }

        /// <summary>
        /// Computes the byte offset of pixel (x, y) in a buffer of the given width and writes its
        /// three colour bytes.
        /// </summary>
        private static void Set(byte[] pixels, int width, int x, int y, byte r, byte g, byte b)
        {
            int i = (y * width + x) * 3;
            pixels[i] = r; pixels[i + 1] = g; pixels[i + 2] = b;
        }
    }

    /// <summary>A minimal truecolour PNG encoder (stored-deflate blocks, real CRCs).</summary>
    internal static class Png
    {
        /// <summary>
        /// rgb must hold width × height × 3 bytes in row-major order.
        /// </summary>
        public static byte[] Encode(int width, int height, byte[] rgb)
        {
            int stride = width * 3;
            // Each scanline gets one extra leading byte; it stays zero, which is PNG filter type
            // None.
            byte[] raw = new byte[(stride + 1) * height];
            for (int y = 0; y < height; y++)
                Buffer.BlockCopy(rgb, y * stride, raw, y * (stride + 1) + 1, stride);

            byte[] data;
            using (var z = new MemoryStream())
            {
                // A two-byte zlib header, followed by uncompressed stored deflate blocks.
                z.WriteByte(0x78);
                z.WriteByte(0x01);
                int pos = 0;
                while (pos < raw.Length)
                {
                    // A stored block holds at most 65535 bytes. The 96 × 96 images give 289 × 96 =
                    // 27744 bytes in one block, and the licence gives 1261 × 280 = 353080 bytes in
                    // six blocks.
                    int n = Math.Min(65535, raw.Length - pos);
                    // The final-block flag is set only on the last block; the block type bits stay
                    // zero, which marks a stored block.
                    z.WriteByte((byte)(pos + n >= raw.Length ? 1 : 0));
                    // LEN is written low byte first, followed by its one's complement, NLEN.
                    z.WriteByte((byte)(n & 0xFF));
                    z.WriteByte((byte)(n >> 8));
                    z.WriteByte((byte)(~n & 0xFF));
                    z.WriteByte((byte)((~n >> 8) & 0xFF));
                    z.Write(raw, pos, n);
                    pos += n;
                }
                // An Adler-32 checksum over the uncompressed scanlines, written big-endian to end
                // the zlib stream.
                uint a = 1, b = 0;
                foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
                WriteUInt(z, (b << 16) | a);
                data = z.ToArray();
            }

            using (var output = new MemoryStream())
            {
                // The fixed eight-byte PNG file signature.
                output.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                var header = new MemoryStream();
                WriteUInt(header, (uint)width);
                WriteUInt(header, (uint)height);
                // Bit depth 8, colour type 2 (truecolour RGB), default compression and filter, and
                // no interlace, which matches the three-byte pixel layout.
                header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5);
                // Chunks are written in the order IHDR, IDAT, IEND.
                Chunk(output, "IHDR", header.ToArray());
                Chunk(output, "IDAT", data);
                Chunk(output, "IEND", new byte[0]);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Writes one chunk: a big-endian length, then the type, then the data, then a CRC-32 over
        /// the type and data but not the length.
        /// </summary>
        private static void Chunk(Stream output, string type, byte[] data)
        {
            WriteUInt(output, (uint)data.Length);
            // Only the first four characters of type are used, each taken as one byte.
            byte[] tag = { (byte)type[0], (byte)type[1], (byte)type[2], (byte)type[3] };
            output.Write(tag, 0, 4);
            output.Write(data, 0, data.Length);
            // Starts the CRC at all ones and inverts it before writing, as the CRC-32 of PNG
            // chunks requires.
            uint crc = 0xFFFFFFFFu;
            foreach (byte v in tag) crc = CrcTable[(crc ^ v) & 0xFF] ^ (crc >> 8);
            foreach (byte v in data) crc = CrcTable[(crc ^ v) & 0xFF] ^ (crc >> 8);
            WriteUInt(output, crc ^ 0xFFFFFFFFu);
        }

        /// <summary>
        /// Writes the four bytes most significant first, which is the big-endian order used by PNG
        /// lengths and checksums.
        /// </summary>
        private static void WriteUInt(Stream output, uint value)
        {
            output.WriteByte((byte)(value >> 24));
            output.WriteByte((byte)(value >> 16));
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        /// <summary>
        /// Built once when the type initialises and shared by every Chunk call.
        /// </summary>
        private static readonly uint[] CrcTable = BuildCrcTable();

        /// <summary>
        /// Builds the byte-wise lookup table for the reflected CRC-32 that PNG chunk checksums use,
        /// running eight shift steps for each of the 256 byte values.
        /// </summary>
        private static uint[] BuildCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}

/*
 * The hub every service is built around: one database connection, the clock, the signed-in user
 * and the settings table, with one instance of each service sharing them. Open is the desktop's
 * start (folder, database file, schema migration, starter medicine list); OpenSecondary gives the
 * browser link a connection of its own to the same file; Connect works on the main computer's
 * database over the LAN. The signed-in user lives in memory only.
 */
using System;
using System.IO;

namespace QuavaNex.Core
{
    /// <summary>
    /// One open store: its database, clock, signed-in user, settings and services.
    /// </summary>
    public sealed class AppServices : IDisposable
    {
        /// <summary>The database file's name inside the data folder.</summary>
        internal const string DatabaseFile = "quavanex.db";

        private AppServices(Db db, string dataDirectory, IClock clock)
        {
            Db = db;
            DataDirectory = dataDirectory;
            Clock = clock ?? new SystemClock();
            CurrentUser = null;
            Auth = new AuthService(this);
            Store = new StoreService(this);
            Inventory = new InventoryService(this);
            Billing = new BillingService(this);
            Customers = new CustomerService(this);
            Suppliers = new SupplierService(this);
            Purchases = new PurchaseService(this);
            Reports = new ReportService(this);
            Requests = new RequestService(this);
            Catalogue = new CatalogueService(this);
            Cloud = new CloudLinkService(this);
            Updates = new UpdateService(this);
            Backups = new BackupService(this);
            Ads = new AdService(this);
        }

        /// <summary>
        /// Opens (creating when new) the store in the folder, brings its schema up to
        /// Schema.Version and loads the starter medicine list. Failures go to the caller.
        /// </summary>
        public static AppServices Open(string dataDirectory, IClock clock = null)
        {
            Directory.CreateDirectory(dataDirectory);
            Db db = Db.Open(Path.Combine(dataDirectory, DatabaseFile));
            try
            {
                Schema.Migrate(db);
                AppServices app = new AppServices(db, dataDirectory, clock);
                app.Catalogue.EnsureStarter();
                return app;
            }
            catch
            {
                db.Dispose();
                throw;
            }
        }

        /// <summary>
        /// A second connection to a store that Open has already set up, with its own signed-in
        /// user and transactions: the browser link's.
        /// </summary>
        public static AppServices OpenSecondary(string dataDirectory, IClock clock)
        {
            return new AppServices(Db.Open(Path.Combine(dataDirectory, DatabaseFile)), dataDirectory, clock);
        }

        /// <summary>
        /// The main computer's store over the LAN; the link is disposed with the result.
        /// </summary>
        public static AppServices Connect(RemoteLink link, string dataDirectory)
        {
            return new AppServices(Db.Connect(link), dataDirectory, null);
        }

        public Db Db { get; }
        /// <summary>Read live, so a moved FixedClock moves Today and Now.</summary>
        public IClock Clock { get; }
        /// <summary>"yyyy-MM-dd" by the clock, on every read.</summary>
        public string Today { get { return Dates.Day(Clock.Now); } }
        /// <summary>"yyyy-MM-dd HH:mm:ss" by the clock, on every read.</summary>
        public string Now { get { return Dates.Stamp(Clock.Now); } }
        public bool IsRemote { get { return Db.IsRemote; } }
        /// <summary>The folder given to Open; backups live under it.</summary>
        public string DataDirectory { get; }
        /// <summary>Where customer-app requests are dropped as JSON files.</summary>
        public string InboxDirectory { get { return Path.Combine(DataDirectory, RequestService.InboxFolder); } }
        /// <summary>Where a shopkeeper drops an update file.</summary>
        public string UpdatesDirectory { get { return Path.Combine(DataDirectory, UpdateService.InboxFolder); } }
        /// <summary>In memory only; null when nobody is signed in.</summary>
        public UserInfo CurrentUser { get; set; }

        public AuthService Auth { get; }
        public StoreService Store { get; }
        public InventoryService Inventory { get; }
        public BillingService Billing { get; }
        public CustomerService Customers { get; }
        public SupplierService Suppliers { get; }
        public PurchaseService Purchases { get; }
        public ReportService Reports { get; }
        public RequestService Requests { get; }
        public CatalogueService Catalogue { get; }
        public CloudLinkService Cloud { get; }
        public UpdateService Updates { get; }
        public BackupService Backups { get; }
        public AdService Ads { get; }

        /// <summary>The signed-in user, or Unauthorized when there is none.</summary>
        public UserInfo RequireUser()
        {
            if (CurrentUser == null) throw new AppException("Please log in to continue.", null, ErrorKind.Unauthorized);
            return CurrentUser;
        }

        /// <summary>The signed-in owner, or Forbidden for a staff login.</summary>
        public UserInfo RequireOwner()
        {
            UserInfo user = RequireUser();
            if (!user.IsOwner) throw new AppException("Only the owner can do this.", null, ErrorKind.Forbidden);
            return user;
        }

        /// <summary>The stored value, or the fallback when the key has no row.</summary>
        public string Setting(string key, string fallback = "")
        {
            Row row = Db.QueryOne("SELECT value FROM settings WHERE key = ?", key);
            return row == null ? fallback : row.Text("value");
        }

        /// <summary>Stores the value under the key; null is kept as "".</summary>
        public void SetSetting(string key, string value)
        {
            Db.Execute("INSERT INTO settings (key, value) VALUES (?, ?) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                key, value ?? "");
        }

        /// <summary>Closes the database (and a LAN link with it).</summary>
        public void Dispose()
        {
            Db.Dispose();
        }
    }
}

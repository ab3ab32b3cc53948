/*
 * Opens the app's SQLite database through one lazily created shared instance and makes sure every
 * table exists before the constructor returns. The server configuration table is handled first.
 * When it is newly created, a default configuration row is inserted. Otherwise the first stored
 * row is loaded, its build date is brought up to date and any URL not starting with https is reset
 * to the default, and the row is written back only if something changed. DataFile must be set
 * before Instance is first read, since the path is read only at that moment.
 */
using SQLite;

namespace DraviLin.DataStore
{
    public class MelsaTixDatabase
    {
        private readonly SQLiteAsyncConnection database;

        public static string DataFile { get; set; } = "";

        /// <summary>
        /// Null until Instance is first read; after that, changing DataFile has no effect on the
        /// existing connection.
        /// </summary>
        private static MelsaTixDatabase instance = null;

        public static MelsaTixDatabase Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MelsaTixDatabase(DataFile);
                }

                return instance;
            }
        }

        public SQLiteAsyncConnection Database => database;
        /// <summary>
        /// Set inside the constructor's continuation. It stays null if the table already existed
        /// but had no rows, because nothing is inserted on that path.
        /// </summary>
        public ServerConfigData ServerConfigData { get; private set; }

        public MelsaTixDatabase(string dbPath)
        {
            database = new SQLiteAsyncConnection(dbPath);
            // The async lambda makes ContinueWith return a Task<Task>, so .Result yields the inner
            // task and .Wait blocks until the insert or update has finished, guaranteeing
            // ServerConfigData is assigned before the other tables are created.
            database.CreateTableAsync<ServerConfigData>().ContinueWith(async (result) =>
            {
                // The outer task has already completed here, so awaiting it just unwraps the
                // result; any value other than Created means the table already existed.
                if (await result == CreateTableResult.Created)
                {
                    // Then set defaults
                    ServerConfigData = new DraviLin.Model.ServerConfig().ToServerConfigData();
                    await database.InsertAsync(ServerConfigData);
                }
                else
                {
                    // Only the first row is used; any further rows are ignored.
                    ServerConfigData configdata = await database.Table<ServerConfigData>().FirstOrDefaultAsync();
                    if (configdata != null)
                    {
                        bool needToUpdate = false;
                        var defaultData = new DraviLin.Model.ServerConfig();

                        // Check for updated build date
                        if (configdata.BuildDate != defaultData.BuildDate)
                        {
                            configdata.BuildDate = defaultData.BuildDate;
                            needToUpdate = true;
                        }

                        // Overrite PrimaryUrl if it doesn't start with https
                        if (!configdata.PrimaryUrl.StartsWith("https", System.StringComparison.CurrentCultureIgnoreCase))
                        {
                            configdata.PrimaryUrl = defaultData.PrimaryUrl;
                            needToUpdate = true;
                        }

                        // Overrite SecondaryUrl if it doesn't start with https
                        if (!configdata.SecondaryUrl.StartsWith("https", System.StringComparison.CurrentCultureIgnoreCase))
                        {
                            configdata.SecondaryUrl = defaultData.SecondaryUrl;
                            needToUpdate = true;
                        }

                        // Skips the write when the build date matches and both URLs already use
                        // https.
                        if (needToUpdate)
                        {
                            await database.UpdateAsync(configdata);
                        }
                    }

                    ServerConfigData = configdata;
                }
            }).Result.Wait();
            // The remaining tables are created one at a time, each blocking, so all exist once the
            // constructor returns; tables already present are kept with their rows.
            database.CreateTableAsync<OrderData>().Wait();
            database.CreateTableAsync<OrderStopData>().Wait();
            database.CreateTableAsync<OrderAcceptData>().Wait();
            database.CreateTableAsync<OrderPickupData>().Wait();
            database.CreateTableAsync<OrderDeliveryData>().Wait();
            database.CreateTableAsync<OrderNoDeliveryData>().Wait();
            database.CreateTableAsync<GeoLocationData>().Wait(); 
            database.CreateTableAsync<LineItemData>().Wait();
            database.CreateTableAsync<ContractorData>().Wait();
            database.CreateTableAsync<MainMenuOptionData>().Wait();
            database.CreateTableAsync<SettingsData>().Wait();
            database.CreateTableAsync<NotificationMessageData>().Wait();
            database.CreateTableAsync<CustomerDeliveryExceptionData>().Wait();
            database.CreateTableAsync<OrderPhotoData>().Wait();
            database.CreateTableAsync<LocationPickupData>().Wait();
            database.CreateTableAsync<InspectionData>().Wait();
            database.CreateTableAsync<InspectionDetailItemData>().Wait();
            database.CreateTableAsync<AttachmentData>().Wait();
            database.CreateTableAsync<OrderNextStopData>().Wait();
            database.CreateTableAsync<CompliancePhotoData>().Wait();
        }
    }
}

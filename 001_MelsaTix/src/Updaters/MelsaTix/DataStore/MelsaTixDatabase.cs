using SQLite;

namespace DraviLin.DataStore
{
    public class MelsaTixDatabase
    {
        private readonly SQLiteAsyncConnection database;

        public static string DataFile { get; set; } = "";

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
        public ServerConfigData ServerConfigData { get; private set; }

        public MelsaTixDatabase(string dbPath)
        {
            database = new SQLiteAsyncConnection(dbPath);
            database.CreateTableAsync<ServerConfigData>().ContinueWith(async (result) =>
            {
                if (await result == CreateTableResult.Created)
                {
                    // Then set defaults
                    ServerConfigData = new DraviLin.Model.ServerConfig().ToServerConfigData();
                    await database.InsertAsync(ServerConfigData);
                }
                else
                {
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

                        if (needToUpdate)
                        {
                            await database.UpdateAsync(configdata);
                        }
                    }

                    ServerConfigData = configdata;
                }
            });
            database.CreateTableAsync<OrderData>();
            database.CreateTableAsync<OrderStopData>();
            database.CreateTableAsync<OrderAcceptData>();
            database.CreateTableAsync<OrderPickupData>();
            database.CreateTableAsync<OrderDeliveryData>();
            database.CreateTableAsync<OrderNoDeliveryData>();
            database.CreateTableAsync<GeoLocationData>(); 
            database.CreateTableAsync<LineItemData>();
            database.CreateTableAsync<ContractorData>();
            database.CreateTableAsync<MainMenuOptionData>();
            database.CreateTableAsync<SettingsData>();
            database.CreateTableAsync<NotificationMessageData>();
            database.CreateTableAsync<CustomerDeliveryExceptionData>();
            database.CreateTableAsync<OrderPhotoData>();
            database.CreateTableAsync<LocationPickupData>();
            database.CreateTableAsync<InspectionData>();
            database.CreateTableAsync<InspectionDetailItemData>();
            database.CreateTableAsync<AttachmentData>();
            database.CreateTableAsync<OrderNextStopData>();
            database.CreateTableAsync<CompliancePhotoData>();
        }
    }
}

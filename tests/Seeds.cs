/*
 * Holds JSON seed text for the test server; tests start the app and server from Basic or from a
 * variant that WithSettings derives from it.
 */
namespace MelsaTix.Tests
{
    // Seed data for the server stand-in: an active driver with an open order, one with today's pre-trip inspection,
    // and drivers the server refuses.
    public static class Seeds
    {
        /// <summary>
        /// Verbatim string, so each doubled quote is one JSON quote; its Settings object holds the
        /// one piece of text that WithSettings rewrites.
        /// </summary>
        public const string Basic = @"{
  ""Settings"": { ""Title"": ""MelsaTix"", ""CacheTimeout"": 60, ""RequireInspections"": false },
  ""Contractors"": [
    { ""Id"": ""D123"", ""Password"": ""pw"", ""FirstName"": ""Dana"", ""LastName"": ""Driver"", ""Status"": ""ACTIVE"",
      ""Orders"": [ { ""OrderNumber"": ""100000001"", ""StatusDescription"": ""OPN"", ""CustomerName"": ""ACME"", ""CustomerId"": ""C1"", ""Pieces"": 2,
        ""Origin"": { ""Id"": ""L1"", ""Name"": ""ACME Warehouse"", ""City"": ""Newark"", ""Latitude"": 40.73, ""Longitude"": -74.17 },
        ""Dest"": { ""Id"": ""L2"", ""Name"": ""City Hospital"", ""City"": ""Elizabeth"", ""Latitude"": 40.66, ""Longitude"": -74.21 },
        ""LineItems"": [ { ""Barcode"": ""BC1001"", ""Description"": ""Box"", ""Quantity"": 1 } ] } ] },
    { ""Id"": ""D200"", ""Password"": ""pw"", ""Status"": ""LOCKOUT"" },
    { ""Id"": ""D400"", ""Password"": ""pw"", ""Status"": ""ACTIVE"", ""Inspections"": [ { ""InspectionType"": ""PreTrip"", ""VehicleId"": ""V1"" } ] },
    { ""Id"": ""D300"", ""Password"": ""pw"", ""Status"": ""TERMINATED"" }
  ]
}";

        /// <summary>
        /// Swaps the exact text of that one setting for the given JSON fragment, e.g. the same key
        /// set to true; if that text is absent, Replace returns Basic unchanged.
        /// </summary>
        public static string WithSettings(string settings) => Basic.Replace(@"""RequireInspections"": false", settings);
    }
}

/*
 * Holds the primary and secondary server URLs, the formats for GET and POST calls and which server
 * is in use, and converts to and from ServerConfigData. ServerString picks the active server's
 * short name and SwitchString names the other server. BuildDate is a fixed value computed on each
 * read, so ToServerConfigData writes it out but the data constructor never reads it back.
 */
using System;
using DraviLin;
using DraviLin.DataStore;

namespace DraviLin.Model
{
    public class ServerConfig
    {
        public DateTime BuildDate { get { return new DateTime(2023,10,18); } }
        public string PrimaryUrl { get; set; }
        public string SecondaryUrl { get; set; }
        public bool UseSecondary { get; set; }
        public string WebFormatGet { get; set; }
        public string WebFormatPost { get; set; }

        public ServerConfig()
        {
            // New configurations use JSON for GET and XML for POST, and start on the primary
            // server.
            PrimaryUrl = "https://fleetserver.com.example";
            SecondaryUrl = "https://fleetserver2.com.example";
            WebFormatGet = "Json";
            WebFormatPost = "Xml";
            UseSecondary = false;
        }

        public string PrimaryUrlShort
        {
            get
            {
                string retVal = PrimaryUrl.Replace("http://www.", "").Replace("https://www.", "");

                retVal = retVal.Substring(0, retVal.IndexOf(".com"));
                return retVal;
            }
        }
        public string SecondaryUrlShort
        {
            get
            {
                string retVal = SecondaryUrl.Replace("http://www.", "").Replace("https://www.", "");
                retVal = retVal.Substring(0, retVal.IndexOf(".com"));
                return retVal;
            }
        }

        public string ServerString
        {
            get
            {
                // The spaces around Primary and Secondary follow the space after "Using", so the
                // text holds two spaces before the label.
                return "Using " + (UseSecondary ? " Secondary " + SecondaryUrlShort
                    : " Primary " + this.PrimaryUrlShort);
            }
        }
        public string SwitchString
        {
            get
            {
                return "Switch To: " + (UseSecondary ? " Primary " : " Secondary ");
            }
        }

        public ServerConfigData ToServerConfigData()
        {
            return new ServerConfigData()
            {
                PrimaryUrl = PrimaryUrl,
                SecondaryUrl = SecondaryUrl,
                UseSecondary = UseSecondary,
                WebFormatGet = WebFormatGet,
                WebFormatPost = WebFormatPost,
                BuildDate = BuildDate
            };
        }

        public ServerConfig(ServerConfigData data)
        {
            PrimaryUrl = data.PrimaryUrl;
            SecondaryUrl = data.SecondaryUrl;
            UseSecondary = data.UseSecondary;
            WebFormatGet = data.WebFormatGet;
            WebFormatPost = data.WebFormatPost;
        }

    }
}

using System;
using Obvorix.Common;
using Obvorix.Data.Enums;
using Newtonsoft.Json;

namespace PelvoTia.Models
{
    /// <summary>
    /// Settings model the views are bound to.
    /// </summary>
    public class SettingsDto
    {
        /// <summary>
        /// Impersonation Account Credentials
        /// {
        /// "isUpdated" : bool,
        /// "isCleared" : bool,
        /// "domain" : "domain",
        /// "username" : "user",
        /// "password" : "pass"
        /// }
        /// </summary>
        [JsonProperty(PropertyName = "impersonation")]
        public ImpersonationSettings Impersonation { get; set; }

        /// <summary>
        /// Lan Settings
        /// {
        /// "type" : [Master|Slave]
        /// "address" : "ipAddress"
        /// "port" : port
        /// }
        /// </summary>
        [JsonProperty(PropertyName = "lan")]
        public LanSettings Lan { get; set; }

        /// <summary>
        /// System Settings
        /// {
        /// "serverType" : [Production|Test|Development]
        /// "language" : "en-US"
        /// }
        /// </summary>
        [JsonProperty(PropertyName = "system")]
        public SystemSettings System { get; set; }

        /// <summary>
        /// Test Center Settings
        /// {
        /// "obvorixID" : "obvorixID",
        /// "customerID" : "customerID",
        /// "name" : "testCenterName"
        /// }
        /// </summary>
        [JsonProperty(PropertyName = "testCenter")]
        public TestCenterSettings TestCenter { get; set; }

        /// <summary>
        /// Update Settings
        /// {
        /// "autoUpdate" : bool,
        /// "lastUpdate" : "lastUpdateDate"
        /// "interval" : {
        /// "days" : integer,
        /// "hours" : integer,
        /// "minutes" : integer,
        /// "seconds" : integer,
        /// "milliseconds" : integer
        /// }
        /// "time" : {
        /// "days" : integer,
        /// "hours" : integer,
        /// "minutes" : integer,
        /// "seconds" : integer,
        /// "milliseconds" : integer
        /// }
        /// }
        /// </summary>
        [JsonProperty(PropertyName = "update")]
        public UpdateSettings Update { get; set; }

        /// <summary>
        /// Proxy Settings
        /// {
        ///     "useProxyServer" : bool, // if useProxyServer == false, address, port and credentials can remain null.
        ///     "address" : Address,
        ///     "port" : Port,
        ///     "credentials" : {
        ///         "isUpdated" : bool,
        ///         "isCleared" : bool,
        ///         "username" : Username,
        ///         "password" : Password
        ///     }
        /// }
        /// </summary>
        [JsonProperty(PropertyName = "proxy")]
        public ProxySettings Proxy { get; set; }

        /// <summary>
        /// The key is all lower-case, unlike the camelCase keys used elsewhere. If it is absent,
        /// the value is false.
        /// </summary>
        [JsonProperty(PropertyName = "mosonazuresetting")]
        public bool MOSOnAzureSetting { get; set; }

        [JsonProperty(PropertyName = "isCompassReskin")]
        public bool IsCompassReskin { get; set; }

        /// <summary>
        /// Impersonation Account Settings
        /// {
        ///     // defines whether or not to update the password
        ///     "isUpdated" : bool 
        ///     "isCleared" : bool
        ///     "domain" : "domain",
        ///     "username" : "user",
        ///     "password" : "pass"
        /// }
        /// </summary>
        public class ImpersonationSettings
        {
            /// <summary>
            /// If the key is absent, the value stays false.
            /// </summary>
            [JsonProperty(PropertyName = "isUpdated", Required = Required.Default)]
            public bool IsUpdated { get; set; }

            [JsonProperty(PropertyName = "isCleared", Required = Required.Default)]
            public bool IsCleared { get; set; }

            /// <summary>
            /// This has no JsonProperty, so it is serialized under its own name and is absent from
            /// the JSON shape described above.
            /// </summary>
            public bool IsPasswordUpdated { get; set; }

            [JsonProperty(PropertyName = "domain")]
            public string Domain { get; set; }

            [JsonProperty(PropertyName = "username")]
            public string Username { get; set; }

            [JsonProperty(PropertyName = "password")]
            public string Password { get; set; }
        }

        /// <summary>
        /// LAN Settings
        /// {
        ///     "type" : "lanType",
        ///     "address" : "address",
        ///     "port" : "port"
        /// }
        /// </summary>
        public class LanSettings
        {
            [JsonProperty(PropertyName = "type")]
            public LanType Type { get; set; }

            [JsonProperty(PropertyName = "address")]
            public string Address { get; set; }

            /// <summary>
            /// This is null when the key is absent or null.
            /// </summary>
            [JsonProperty(PropertyName = "port", Required = Required.Default)]
            public int? Port { get; set; }
        }

        /// <summary>
        /// System Settings
        /// {
        ///     "serverType" : "serverType",
        ///     "language" : "language",
        /// }
        /// </summary>
        public class SystemSettings
        {
            [JsonProperty(PropertyName = "serverType")]
            public ObvorixTestCenterFrameworkDefines.ObvorixServerTypes ServerType { get; set; }

            [JsonProperty(PropertyName = "language")]
            public string Language { get; set; }

            [JsonProperty(PropertyName = "isEarlyAccess")]
            public bool IsEarlyAccess { get; set; }

            [JsonProperty(PropertyName = "isEarlyAccessUpdated")]
            public bool IsEarlyAccessUpdated { get; set; }
        }

        /// <summary>
        /// Test Center Settings
        /// {
        ///     "obvorixID" : "obvorixID",
        ///     "customerID" : "customerID",
        ///     "name" : "name"
        /// }
        /// </summary>
        public class TestCenterSettings
        {
            [JsonProperty(PropertyName = "obvorixID")]
            public string ObvorixID { get; set; }

            [JsonProperty(PropertyName = "customerID")]
            public string CustomerID { get; set; }

            [JsonProperty(PropertyName = "name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// Update Settings
        /// {
        /// "autoUpdate" : bool,
        /// "lastUpdate" : "lastUpdateDate"
        /// "nextUpdate" : "nextUpdateDate"
        /// "interval" : {
        ///     "days" : integer,
        ///     "hours" : integer,
        ///     "minutes" : integer,
        ///     "seconds" : integer,
        ///     "milliseconds" : integer
        /// }
        /// "time" : {
        ///     "days" : integer,
        ///     "hours" : integer,
        ///     "minutes" : integer,
        ///     "seconds" : integer,
        ///     "milliseconds" : integer
        /// }
        /// }
        /// </summary>
        public class UpdateSettings
        {
            /// <summary>
            /// AutoUpdate and LastUpdate have no JsonProperty, so their JSON keys are the property
            /// names. Json.NET matches them case-insensitively when reading.
            /// </summary>
            public bool AutoUpdate { get; set; }
            public DateTime LastUpdate { get; set; }
            /// <summary>
            /// Written by both accessors but never read, so it does not affect NextUpdate.
            /// </summary>
            private DateTime _nextUpdate;

            public DateTime NextUpdate
            {
                // Takes the calendar day of LastUpdate, sets the clock to Time (hours, minutes,
                // seconds), then adds Interval.Days. Example: Time 03:30:00 and Interval.Days 7
                // give 03:30:00 seven days after LastUpdate's day. Interval's hours, minutes and
                // seconds are ignored, as are Time.Days and both Milliseconds values.
                get { return _nextUpdate = new DateTime(LastUpdate.Year, LastUpdate.Month, LastUpdate.Day, Time.Hours, Time.Minutes, Time.Seconds).AddDays(Interval.Days); }
                // The getter overwrites _nextUpdate on every read, so a value stored here,
                // including one read from JSON, is never returned.
                set { _nextUpdate = value; }
            }


            [JsonProperty(PropertyName = "interval")]
            public TimeSettings Interval { get; set; }

            [JsonProperty(PropertyName = "time")]
            public TimeSettings Time { get; set; }

            public class TimeSettings
            {
                [JsonProperty(PropertyName = "days")]
                public int Days { get; set; }

                [JsonProperty(PropertyName = "hours")]
                public int Hours { get; set; }
                
                [JsonProperty(PropertyName = "minutes")]
                public int Minutes { get; set; }

                [JsonProperty(PropertyName = "seconds")]
                public int Seconds { get; set; }

                [JsonProperty(PropertyName = "milliseconds")]
                public int Milliseconds { get; set; }

                public TimeSpan ToTimeSpan()
                {
                    // Milliseconds is dropped. Hours, minutes and seconds may be out of range and
                    // carry over, so Hours 25 gives 1 day 01:00:00.
                    return new TimeSpan(Days, Hours, Minutes, Seconds);
                }
            }
        }

        /// <summary>
        /// Proxy Settings
        /// {
        ///     "credentials" : {
        ///         "isUpdated" : bool,
        ///         "isCleared" : bool,
        ///         "username" : Username,
        ///         "password" : Password
        ///     }
        ///     "useProxyServer" : bool, // if useProxyServer == false, address, port and credentials can remain null.
        ///     "port" : Port,
        ///     "address" : Address
        /// }
        /// </summary>
        public class ProxySettings
        {
            [JsonProperty(PropertyName = "address", Required = Required.Default)]
            public string Address { get; set; }

            /// <summary>
            /// Address, Port and Credentials may each be absent or null without a deserialization
            /// error.
            /// </summary>
            [JsonProperty(PropertyName = "port", Required = Required.Default)]
            public int? Port { get; set; }

            [JsonProperty(PropertyName = "credentials", Required = Required.Default)]
            public CredentialSettings Credentials { get; set; }

            /// <summary>
            /// If the key is absent, the value stays false, so the proxy is off.
            /// </summary>
            [JsonProperty(PropertyName = "useProxyServer")]
            public bool UseProxyServer { get; set; }

            public class CredentialSettings
            {
                [JsonProperty(PropertyName = "isUpdated", Required = Required.Default)]
                public bool IsUpdated { get; set; }

                [JsonProperty(PropertyName = "isCleared", Required = Required.Default)]
                public bool IsCleared { get; set; }

                [JsonProperty(PropertyName = "username")]
                public string Username { get; set; }

                [JsonProperty(PropertyName = "password")]
                public string Password { get; set; }
            }
        }
    }
}

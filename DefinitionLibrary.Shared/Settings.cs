using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace DefinitionLibrary.Shared
{
    /// <summary>
    /// The plug-in's settings, saved as JSON in the application-data folder.
    /// </summary>
    [DataContract]
    public class Settings
    {
        public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DefinitionLibrary");

        [DataMember] public string DefaultDownloadDirectory { get; set; }
        [DataMember] public string LogDirectory { get; set; }
        [DataMember] public string TrackingId { get; set; }
        [DataMember] public bool TrackingConsent { get; set; }

        /// <summary>
        /// What the storage manager needs to rebuild each authentication context and its locations.
        /// </summary>
        [DataMember] public List<ConnectionGroupSettings> ConnectionGroups { get; set; }
    }

    [DataContract]
    public class ConnectionGroupSettings
    {
        [DataMember] public string ContextType { get; set; }
        [DataMember] public string ClientId { get; set; }
        [DataMember] public string TenantId { get; set; }
        [DataMember] public string Label { get; set; }
        [DataMember] public List<string> LocationIds { get; set; }
    }

    /// <summary>
    /// The part of the settings a user can pass to a colleague (connections and tracking ID), plus
    /// the Rhino Compute values that Hops uses. Folders and consent stay with each user.
    /// </summary>
    [DataContract]
    public class SettingsForShareableCode : Settings
    {
        [DataMember] public List<string> RhinoComputeUrls { get; set; }
        [DataMember] public string RhinoComputeApiKey { get; set; }
        [DataMember] public int RhinoComputeTimeoutSeconds { get; set; }
        [DataMember] public int RhinoComputeMaxConcurrentRequests { get; set; }

        public SettingsForShareableCode(Settings settings)
        {
            ConnectionGroups = settings.ConnectionGroups;
            TrackingId = settings.TrackingId;
        }

        public void ApplyTo(Settings settings)
        {
            settings.ConnectionGroups = ConnectionGroups;
            settings.TrackingId = TrackingId;
        }
    }
}

/*
 * Data contracts for server_status.json: ServerStatusFeed holds the update time and the list of
 * servers, each a ServerStatusItem.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Updater.DataContractModels
{
    /// <summary>
    /// server_status.json: { "updatedAt", "servers": [ { "code", "name", "online", "max",
    /// "status" } ] }.
    /// </summary>
    [DataContract]
    public class ServerStatusFeed
    {
        /// <summary>
        /// UpdatedAt stays the text the feed sends, and nothing here parses it.
        /// </summary>
        [DataMember(Name = "updatedAt")]
        public string UpdatedAt { get; set; }

        [DataMember(Name = "servers")]
        public List<ServerStatusItem> Servers { get; set; }
    }

    [DataContract]
    public class ServerStatusItem
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Online and Max must be JSON numbers, and they stay 0 when the feed leaves them out.
        /// </summary>
        [DataMember(Name = "online")]
        public int Online { get; set; }

        [DataMember(Name = "max")]
        public int Max { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }
    }
}

/*
 * XmlSerializer maps UpdateConfig.xml onto these public properties by their own names, because
 * none carries an attribute. An element missing from the file leaves its property null, false or
 * 0.
 */
using System.Xml.Serialization;

namespace Updater.DataContractModels
{
    /// <summary>
    /// The launcher's live settings, served as UpdateConfig.xml and cached locally between runs.
    /// </summary>
    [XmlRoot("UpdateConfig")]
    public class UpdateConfig
    {
        public string UpdaterTitle { get; set; }
        public string SelfUpdatePath { get; set; }
        public string SelfUpdateFile { get; set; }
        public bool SelfUpdateRequired { get; set; }
        public string SelfUpdateSha256 { get; set; }
        /// <summary>
        /// UpdaterVersion is a plain integer, separate from the display text in
        /// UpdaterDisplayVersion.
        /// </summary>
        public int UpdaterVersion { get; set; }
        public string UpdaterDisplayVersion { get; set; }
        public string GameStartPathRu { get; set; }
        public string GameStartPathEng { get; set; }
        public string GameStartPathThai { get; set; }
        public string PatchPath { get; set; }
        /// <summary>
        /// The link members are plain strings, and nothing here checks that they are well-formed
        /// URLs.
        /// </summary>
        public string SiteLink { get; set; }
        public string TelegramLink { get; set; }
        public string RegLink { get; set; }
        public string AboutServerLink { get; set; }
        public string ForumLink { get; set; }
        public string HelpLink { get; set; }
        public string BonusLink { get; set; }
        public string SupportLink { get; set; }
        public string CabinetLink { get; set; }
        public string DonationLink { get; set; }
        public string DiscordLink { get; set; }
        public string YouTubeLink { get; set; }
        public string NewsUrl { get; set; }
        public string NewsJsonUrl { get; set; }
        public string ServerStatusJsonUrl { get; set; }
        /// <summary>
        /// As an XML boolean, this flag accepts only true, false, 1 or 0 as text.
        /// </summary>
        public bool IsUnderMaintenance { get; set; }
    }
}

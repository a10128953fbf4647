using System.Collections.Generic;
using System.Xml.Serialization;

namespace Updater.DataContractModels
{
    /// <summary>
    /// The patch manifest, served as UpdateInfo.xml. Folder is the client root; its own name is
    /// not part of any install path.
    /// </summary>
    [XmlRoot("UpdateInfo")]
    public class UpdateInfoModel
    {
        public int Version { get; set; }
        public string PatchBaseUrl { get; set; }
        public FolderModel Folder { get; set; }
    }

    public class FolderModel
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlElement("Folder")]
        public List<FolderModel> Folders { get; set; } = new List<FolderModel>();

        [XmlElement("File")]
        public List<FileModel> Files { get; set; } = new List<FileModel>();
    }

    public class FileModel
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Bytes of the unpacked file.
        /// </summary>
        [XmlAttribute]
        public long Size { get; set; }

        /// <summary>
        /// xxHash64 of the unpacked file as 16 hex digits.
        /// </summary>
        [XmlAttribute]
        public string Hash { get; set; }

        [XmlAttribute]
        public bool CheckHash { get; set; }

        [XmlAttribute]
        public bool QuickUpdate { get; set; }

        /// <summary>
        /// The file's folder relative to the client root, filled in when the manifest is
        /// flattened.
        /// </summary>
        [XmlIgnore]
        public string SavePath { get; set; }
    }
}

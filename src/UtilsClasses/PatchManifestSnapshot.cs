using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using Updater.DataContractModels;

namespace Updater.UtilsClasses
{
    /// <summary>
    /// A manifest together with the exact bytes it was read from. The hash of those bytes, not of
    /// the parsed model, identifies the installed baseline in LocalPatchState.
    /// </summary>
    public sealed class PatchManifestSnapshot
    {
        private readonly byte[] _bytes;

        private PatchManifestSnapshot(byte[] bytes, UpdateInfoModel model, string sha256)
        {
            _bytes = bytes;
            Model = model;
            Sha256 = sha256;
        }

        public UpdateInfoModel Model { get; }

        /// <summary>
        /// Lower-case hex SHA-256 of the manifest bytes.
        /// </summary>
        public string Sha256 { get; }

        /// <summary>
        /// The bytes are copied first, so a caller that reuses its buffer cannot change the
        /// snapshot. The reader has the same limits as LocalPatchState.ReadXml.
        /// </summary>
        public static PatchManifestSnapshot Parse(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            if (bytes.LongLength > 25165824L) throw new InvalidDataException("Patch manifest is too large.");
            var copy = (byte[])bytes.Clone();
            UpdateInfoModel model;
            using (var stream = new MemoryStream(copy, false))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null, MaxCharactersInDocument = 25165824L }))
            {
                model = (UpdateInfoModel)new XmlSerializer(typeof(UpdateInfoModel)).Deserialize(reader);
            }
            using (var sha = SHA256.Create())
            {
                return new PatchManifestSnapshot(copy, model,
                    BitConverter.ToString(sha.ComputeHash(copy)).Replace("-", string.Empty).ToLowerInvariant());
            }
        }

        public byte[] CopyBytes()
        {
            return (byte[])_bytes.Clone();
        }
    }
}

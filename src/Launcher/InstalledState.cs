/*
 * Defines InstalledState, the record persisted for a completed install: its content folder, the
 * manifest, and that manifest's hash. Version reads straight from the stored manifest.
 */
namespace HunterAcademy.Update.Launcher
{
    [System.Runtime.Serialization.DataContract]
    internal sealed class InstalledState
    {
        // The folder name under game\ holding this install's content.
        [System.Runtime.Serialization.DataMember(Name = "folder")]
        public string Folder;
        // Hash of the manifest JSON, so corruption in an old file is caught
        // rather than trusted just because it still parses.
        [System.Runtime.Serialization.DataMember(Name = "manifestHash")]
        public string ManifestHash;
        [System.Runtime.Serialization.DataMember(Name = "manifest")]
        public UpdateManifest Manifest;

        /// <summary>
        /// Throws NullReferenceException when Manifest is null, so callers read it only after a
        /// check like the one LocalInstall.Load makes.
        /// </summary>
        public string Version { get { return Manifest.Version; } }
    }
}

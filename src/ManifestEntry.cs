namespace ChronicleLauncher
{
    /// <summary>
    /// One manifest line: "sha256|size|relative path".
    /// </summary>
    internal sealed class ManifestEntry
    {
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string RelativePath { get; set; }
    }
}

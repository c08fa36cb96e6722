namespace JumpCommon
{
    /// <summary>
    /// The parsed download meta of a VNC server; each IVncServer reads back its own kind.
    /// </summary>
    public interface IVncServerDownloadMeta
    {
    }
}

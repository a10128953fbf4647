namespace Updater.Models
{
    /// <summary>
    /// Full lists and checks every manifest file; Incremental is planned against the installed
    /// baseline.
    /// </summary>
    public enum UpdateTypes
    {
        Full,
        Incremental
    }
}

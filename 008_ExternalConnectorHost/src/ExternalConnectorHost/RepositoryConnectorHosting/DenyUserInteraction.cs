using CyviRel.Extensibility.ExternalRepositories;

namespace CyviRel.ExternalConnectorHost.RepositoryConnectorHosting
{
    /// <summary>
    /// Denotes whether user interaction may be shown (DenyUserInteraction.No)
    /// or not (DenyUserInteraction.Yes).
    /// </summary>
    public enum DenyUserInteraction
    {
        /// <summary>
        /// No is the zero value, so default(DenyUserInteraction) allows user interaction.
        /// </summary>
        No,
        Yes,
    }

}

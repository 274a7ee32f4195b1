namespace PRIVITOR.RestHandlers
{
    /// <summary>
    /// The handler of the vault's metadata structure. The session handler makes one to share its contexts; none of
    /// its REST methods is among these files.
    /// </summary>
    public class StructureHandler : RestHandler
    {
    }
}

/*
 * Kinds of pinboard item, numbered from 1, so the enum's default value 0 matches no named member.
 */
namespace CyviRel.Web.Service.Structs
{
    public enum PinboardItemType
    {
        PinboardItemTypeObjectVersion = 1,
        PinboardItemTypeUnmanagedObjectVersion = 2,
        PinboardItemTypeFolder = 3
    }
}

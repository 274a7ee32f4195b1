/*
 * Grouping options as bit flags: OR-ing 1 and 2 gives 3, which turns on both groupings.
 */
using System;

namespace CyviRel.Web.Service.Structs
{
    [Flags]
    public enum GroupingInfo
    {
        GroupingInfoNone = 0,
        GroupingInfoGroupObjectsByObjectType = 1,
        GroupingInfoGroupViewsAndFolders = 2,
    }
}

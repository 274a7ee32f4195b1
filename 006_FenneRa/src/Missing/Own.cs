using System;
using System.Collections.Generic;

namespace PRIVITOR.Utils
{
    public partial class CheckOutScope { }
    public partial class TemplateDialogState { }
    public partial class UIDataForMetadatacard { }
    public partial class UIDataForUserSetting { }
    public partial class UIDataForAnnotations { }
    public partial class ObjectComparer { }
    public partial class FolderUIState { }
    public partial class FolderUIStateProvider { }
    public partial class Mappings { }
    public partial class DataTypeCharMapping { }
}

namespace PRIVITOR
{
    public partial class ESignException { }
}

namespace PRIVITOR.RestHandlers
{
    public partial class StructureHandler : RestHandler { }
}



namespace CyviRel.Web.Resources
{
    public partial class I18n { }
    public partial class LocalizedResources { }
}

namespace CyviRel.Web.Service.Utils
{
    public partial class MimeMapping { }
}

namespace ParserTree
{
    public partial class Tree { }
    public partial class Node { }
    public partial class SequentialNode { }
    public partial class ReverseNode { }
    public partial class MatchNode { }
    public partial class CharNode { }
    public partial class ValueNode { }
    public partial class WhileNode { }
    public partial class DictionaryNode { }
    public partial class IntegerNode { }
    public partial class StringBuilderNode { }
    public partial class Leaf { }
}

namespace CyviRel.Web.Service.Structs
{
    /// <summary>
    /// Zero is Template, so an unassigned value defaults to Template.
    /// </summary>
    public enum ObjectTemplateSelectorItemType
    {
        Template = 0, // A normal template that creates an object when selected.
        BlankFile = 1, // Blank file template.
        BlankObject = 2 // Blank object template.
    }
}

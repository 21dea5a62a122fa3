namespace Draretix.Rules
{
    /// <summary>
    /// The long description of an action type, shown next to it in the rule editor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class ActionMetadataAttribute : Attribute
    {
        public ActionMetadataAttribute(string longDescription)
        {
            LongDescription = longDescription;
        }

        public string LongDescription { get; }
    }
}

namespace DORRIBEX.Shared.WPF.Helpers
{
    /// <summary>
    /// Names a class for the local (diagnostic) information it reports, e.g. "Audio Player".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class LocalInfoClassAttribute : Attribute
    {
        public string Name { get; }

        public LocalInfoClassAttribute(string name)
        {
            Name = name;
        }
    }
}

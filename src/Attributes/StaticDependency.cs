namespace Forms.Attributes
{
    /// <summary>
    /// A related path kept by a binder under a name: the path it points at and whether that path
    /// is visible.
    /// </summary>
    public class StaticDependency
    {
        public string Path { get; set; }

        public bool IsVisible { get; set; }
    }
}

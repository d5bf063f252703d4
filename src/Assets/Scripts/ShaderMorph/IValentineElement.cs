namespace Assets.Scripts.ShaderMorph
{
    /// <summary>
    /// An element shown by name in the editor's lists.
    /// </summary>
    public interface IValentineElement
    {
        string Name { get; }
    }
}

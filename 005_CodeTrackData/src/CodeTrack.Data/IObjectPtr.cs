namespace CodeTrack.Data
{
    /// <summary>
    /// The non-generic side of <see cref="ObjectPtr{T}"/>.
    /// </summary>
    public interface IObjectPtr
    {
    }
}

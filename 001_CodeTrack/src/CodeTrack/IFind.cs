namespace CodeTrack
{
    /// <summary>
    /// A view of the main window that can search (Ctrl+F).
    /// </summary>
    public interface IFind
    {
        void OnFind();
    }
}

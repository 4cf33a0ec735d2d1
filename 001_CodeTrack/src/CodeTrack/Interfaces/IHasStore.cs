using CodeTrack.Data;

namespace CodeTrack.Interfaces
{
    /// <summary>
    /// A view that shows a store (the info tree, the sampling tree).
    /// </summary>
    public interface IHasStore
    {
        /// <summary>
        /// The store the view shows; several views can share one store.
        /// </summary>
        Store Store { get; }
    }
}

namespace CodeTrack.Interface
{
    /// <summary>
    /// Basic implementation of the <see cref="IPlugin"/> interface.
    /// You can simply extend this class and all you have to do is implement the missing forementioned functionality.
    /// </summary>
    public abstract class ViewPluginBase : IViewPlugin
    {
        /// <summary>
        /// See interface.
        /// </summary>
        public abstract string UniqueId { get; }

        /// <summary>
        /// See interface.
        /// </summary>
        /// <param name="rulesets"> The rule set to use. </param>
        /// <returns> A value indicating whether this spec implementation can work with the given rule set. </returns>
        public abstract bool IsCompatibleWith(IMethodRuleSet rulesets);

        /// <summary>
        /// See interface.
        /// </summary>
        public virtual string Title { get { return ""; } }

        /// <summary>
        /// See interface.
        /// </summary>
        public virtual string Description { get { return ""; } }

        /// <summary>
        /// See interface.
        /// </summary>
        public virtual string Author { get { return ""; } }

        /// <summary>
        /// See interface.
        /// </summary>
        public virtual string AuthorContactInfo { get { return ""; } }

        /// <summary>
        /// See interface.
        /// </summary>
        public virtual string IconUri { get { return null; } }

        /// <summary>
        /// Set or get the view model for the view.
        /// You don't have to do anything with this object just save it and CodeTrack will pass you the same object for
        /// selection changed notifications and repeated new view requests.
        /// </summary>
        public object DataContext { get; set; }
    }
}

namespace CodeTrack.Interface
{
    public interface IViewPlugin : IPlugin
    {
        /// <summary>
        /// Takes a single IMethodRuleSet even though the parameter name is plural.
        /// </summary>
        bool IsCompatibleWith(IMethodRuleSet rulesets);

        /// <summary>
        /// Set or get the view model for the view.
        /// You don't have to do anything with this object just save it and CodeTrack will pass you the same object for
        /// selection changed notifications and repeated new view requests.
        /// </summary>
        object DataContext { get; set; }
    }
}

/*
 * Describes a method rule set through read-only string metadata such as title, category, Guid and
 * version.
 */
using System;

namespace CodeTrack.Interface
{
    public interface IMethodRuleSet
    {
        string Description { get; }
        string Title { get; }
        string Category { get; }
        string Guid { get; }
        string Author { get; }
        string AuthorContact { get; }
        string Version { get; }
    }
}

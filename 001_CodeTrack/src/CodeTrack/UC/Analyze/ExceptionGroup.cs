/*
 * Tree nodes for grouped exception lists. ExceptionGroup pairs a key, either a thread or an
 * ExceptionClass, with its children. ExceptionClass wraps a class name so it can act as a key.
 */
using CodeTrack.Commands;
using CodeTrack.Data;
using System.Collections.Generic;

namespace CodeTrack.UC.Analyze
{
  public class ExceptionGroup
  {
    public ExceptionGroup(object key, IEnumerable<object> items)
    {
      this.Key = key;
      this.Items = items;
    }

    public object Key { get; set; }

    public IEnumerable<object> Items { get; set; }
  }

  public class ExceptionClass
  {
    public ExceptionClass(string name)
    {
      this.Name = name;
    }

    public string Name { get; set; }
  }
}

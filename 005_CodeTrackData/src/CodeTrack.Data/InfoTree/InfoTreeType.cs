/*
 * Represents one type, located by an offset and a Token, and builds its displayed children from
 * its methods. Assigning Methods splits them. Ordinary methods are grouped by Token, and each
 * generic group collapses into an InfoTreeGenericMethodDefinition. Methods whose full name starts
 * with "get_" or "set_" are grouped by the rest of the name into InfoTreeProperty nodes. Children
 * are sorted by display text and their figures summed into this node. IsGeneric and GenericName
 * let InfoTreeNamespace merge variants of one generic type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeType : InfoTreeItem
    {
        public readonly long _offset;
        private string _name;
        private InfoTreeMethod[] _methods;
        private InfoTreeItem[] _subItems;

        public InfoTreeNamespace Namespace { get; private set; }

        public InfoTreeType(long offset, InfoTreeNamespace ns) : base(ns)
        {
            _offset = offset;
            Namespace = ns;
        }

        public InfoTreeType(InfoTreeType other, InfoTreeNamespace parent) : base(parent)
        {
            _SourceItem = other;
            // Namespace is taken from the source, while the base parent is the namespace passed
            // in.
            _offset = other._offset;
            _name = other._name;
            Namespace = other.Namespace;

            Methods = other.Methods.Select(n => new InfoTreeMethod(n, this)).ToArray();
        }

        /// <summary>
        /// A '&lt;' counts only when not directly followed by '&gt;', so "Foo&lt;&gt;" is generic
        /// only if it also contains a backtick, while "Foo&lt;int&gt;" and "Foo`1" are generic.
        /// </summary>
        public bool IsGeneric => Name != null && (Regex.Match(Name, "<(?!>)").Success || Name.Contains("`"));

        public string GenericName
        {
            get
            {
                if (!IsGeneric)
                {
                    return Name;
                }
                // Example: "Foo<int,string>" splits into "Foo" and "int,string>", one comma gives
                // "Foo`2". A nested name such as "A<B<int>>" splits into three parts, and "Foo`1"
                // into one, so both are returned unchanged.
                var split = Name.Split(new[]{'<'});
                if (split.Length == 2)
                {
                    return $"{split[0]}`{split[1].Count(n => n==',')+1}";
                }
                return Name;
            }
        }

        public string Name { get => _name; set => _name = value; }
        public uint Token { get; set; }

        public InfoTreeMethod[] Methods
        {
            get => _methods;
            set
            {
                _methods = value;
                _subItems = _methods
                    .Where(n => !n.MethodFullName.StartsWith("set_") && !n.MethodFullName.StartsWith("get_"))
                    .GroupBy(q => q.Token)
                    .SelectMany(q =>
                    {
                        if (!q.First().IsGeneric)
                        {
                            return q.ToArray();
                        }
                        else
                        {
                            return new InfoTreeItem[] { new InfoTreeGenericMethodDefinition(q.Cast<InfoTreeItem>().ToArray(), q.First().GenericName, this) };
                        }
                    })
                    .Concat(_methods.Where(n => n.MethodFullName.StartsWith("set_") || n.MethodFullName.StartsWith("get_"))
                        .GroupBy(n=>n.MethodFullName.Substring(4))
                        .Select(n=>new InfoTreeProperty(n.Cast<InfoTreeItem>().ToArray(), n.Key, this)))
                    .OrderBy(n => n.ToString()).ToArray();

                // This node's figures are the sums over its children, including property and
                // generic-definition nodes.
                _Count = _subItems.Sum(n => n._Count);
                _InnerDuration = _subItems.Sum(n => n._InnerDuration);
                _OuterDuration = _subItems.Sum(n => n._OuterDuration);
                _Cycles = _subItems.Sum(n => n._Cycles);

                _OwnInnerDuration = _subItems.Sum(n => n._OwnInnerDuration);
                _OwnOuterDuration = _subItems.Sum(n => n._OwnOuterDuration);
                _OwnCycles = _subItems.Sum(n => n._OwnCycles);
            }
        }

        public override IEnumerable<InfoTreeItem> SubItems => _subItems;

        public override string ToString()
        {
            return _name;
        }
    }
}

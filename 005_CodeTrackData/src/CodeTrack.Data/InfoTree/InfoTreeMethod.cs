/*
 * InfoTreeMethod is the leaf node for one profiled method. It is tied to its type node and to an
 * offset of the method's raw record. The copy constructor clones statistics, name and token under
 * a new parent and keeps a link to the original. Namespace, type and assembly details come from
 * walking Type, then Namespace, then Module. The generic helpers turn a full name such as
 * "Map<K,V>" into a grouping key.
 */
using System.Linq;
using System.Text.RegularExpressions;
using CodeTrack.Common;
using processedData;

namespace CodeTrack.Data.InfoTree
{
    public class InfoTreeMethod : InfoTreeItem
    {
        /// <summary>
        /// CodeHelper reads the method record at this offset to get its metadata token.
        /// </summary>
        public readonly long _offset;
        public InfoTreeType Type { get; private set; }
        public uint Token { get; set; }

        public ulong[] RuleSetIds { get; set; }

        /// <summary>
        /// This is true only when at least one rule set id is present.
        /// </summary>
        public bool HasStartStop { get { return RuleSetIds != null && RuleSetIds.Length != 0; } }

        public InfoTreeMethod(long offset, InfoTreeType type) : base(type)
        {
            _offset = offset;
            this.Type = type;
        }

        /// <summary>
        /// The new parent becomes Parent, but Type still points to the original node's type.
        /// </summary>
        public InfoTreeMethod(InfoTreeMethod other, InfoTreeType parent) : base(parent)
        {
            _SourceItem = other;
            _offset = other._offset;
            _Count = other._Count;
            _InnerDuration = other._InnerDuration;
            _OuterDuration = other._OuterDuration;
            _Cycles = other._Cycles;
            _OwnInnerDuration = other._OwnInnerDuration;
            _OwnOuterDuration = other._OwnOuterDuration;
            _OwnCycles = other._OwnCycles;

            _methodFullName = other._methodFullName;
            this.Parameters = other.Parameters;
            this.Type = other.Type;
            this.Token = other.Token;
            this.RuleSetIds = other.RuleSetIds;
        }

        public bool IsGeneric
        {
            get
            {
                // A '<' that is not directly followed by '>' marks a generic name. "Map<K,V>"
                // matches, while "Foo<>" does not.
                return MethodFullName != null && Regex.Match(MethodFullName, "<(?!>)").Success;
            }
        }
        public string GenericName
        {
            get
            {
                if (!IsGeneric) return "";
                var sp = MethodFullName.Split('<');
                // For "Map<K,V>", the split gives "Map" and "K,V>". One comma means two arguments,
                // so the result is "Map<`2>".
                return $"{sp[0]}<`{sp[1].Count(n => n == ',') + 1}>";
            }
        } 
        public string Name
        {
            get
            {
                return MethodFullName + Parameters;
            }
        }
        private string _methodFullName;
        public string MethodFullName { get { return _methodFullName; } set { _methodFullName = value; } }
        public string Parameters { get; set; }
        public string NameSpace
        {
            get
            {
                return Type?.Namespace?.Name;
            }
        }
        public string TypeName
        {
            get
            {
                return Type?.Name;
            }
        }
        public string FullTypeName
        {
            get
            {
                // string.Join treats a null part as empty, so a type with no namespace becomes
                // ".Name".
                return string.Join(".", NameSpace, TypeName);
            }
        }
        public string Assembly
        {
            get
            {
                return Type?.Namespace?.Module?.AssemblyName;
            }
        }
        public string NS
        {
            get
            {
                var  name = Type?.Namespace?.Name;
                if (string.IsNullOrEmpty(name))
                {
                    // An empty or null namespace is shown as "{}".
                    return "{}";
                }
                return name;
            }
        }
        public InfoTreeNamespace NameSpaceObject {
            get { return Type?.Namespace;  }
        }
        public InfoTreeModule AssemblyObject {
            get { return Type?.Namespace?.Module; }
        }


        public override string ToString()
        {
            return _methodFullName;
        }
    }
}

/*
 * Turns a selected info tree node into a small object of display strings, choosing the class by
 * the node's runtime type: method, type, namespace or module. The checks run in that order and the
 * first match wins; any other object, or null, gives null. Each class copies its names when it is
 * constructed and walks the parent chain toward the module, so later changes to the node do not
 * show up in it.
 */
using CodeTrack.Data.InfoTree;
using System;

namespace CodeTrack.Converters
{
    public class CallToPropertiesConverter : BaseConverter<CallToPropertiesConverter>
    {
        public static object GetInfoTreeItem(object item)
        {
            if (item is InfoTreeMethod infoTreeMethod)
            {
                return new Method(infoTreeMethod);
            }
            if (item is InfoTreeType infoTreeType)
            {
                return new PropType(infoTreeType);
            }
            if (item is InfoTreeNamespace infoTreeNamespace)
            {
                return new Namespace(infoTreeNamespace);
            }
            if (item is InfoTreeModule infoTreeModule)
            {
                return new Module(infoTreeModule);
            }
            return null;
        }
    }

    public class Module
    {
        public Module(InfoTreeModule original)
        {
            this.Name = original.AssemblyName;
            this.Path = original.FileName;
        }

        public string Name { get; internal set; }
        public string Path { get; internal set; }
    }

    public class Namespace
    {
        public Namespace(InfoTreeNamespace original)
        {
            this.Name = original.Name;
            // A namespace without a module gets a null ModuleName instead of throwing.
            this.ModuleName = original.Module?.AssemblyName;
        }

        public string Name { get; internal set; }
        public string ModuleName { get; internal set; }
    }

    public class PropType
    {
        public PropType(InfoTreeType original)
        {
            this.Name = original.Name;
            // The null-conditional walk stops at the first missing parent, which leaves Assembly
            // or Namespace null.
            this.Assembly = original?.Namespace?.Module?.AssemblyName;
            this.Namespace = original?.Namespace?.Name;
        }

        public string Name { get; internal set; }
        public string Assembly { get; internal set; }
        public string Namespace { get; internal set; }
    }


    public class Method
    {
        public Method(InfoTreeMethod original)
        {
            this.Name = original.MethodFullName;
            // The chain runs from method to type to namespace to module; any missing link leaves
            // the later fields null, while Name holds the full method name.
            this.Assembly = original?.Type?.Namespace?.Module?.AssemblyName;
            this.Namespace = original?.Type?.Namespace?.Name;
            this.Type = original?.Type?.Name;
        }

        public string Name { get; internal set; }
        public string Assembly { get; internal set; }
        public string Namespace { get; internal set; }
        public string Type { get; internal set; }
    }

}

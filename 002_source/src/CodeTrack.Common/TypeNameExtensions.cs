using System.Linq;
using Mono.Cecil;

namespace CodeTrack.Common
{
	public static class TypeNameExtensions
	{
		/// <summary>
		/// The name of a type as C# writes it: generic arguments in angle brackets, without the arity suffix.
		/// </summary>
		public static string GetTypeName(this System.Type type)
		{
			if (!type.IsGenericType)
				return type.Name;
			// For example, Dictionary`2 of String and Int32 gives Dictionary<String,Int32>;
			// arguments that are themselves generic recurse.
			return type.Name.Split('`')[0] + "<" + string.Join(",", type.GetGenericArguments().Select(n => n.GetTypeName())) + ">";
		}

		public static string GetTypeName(this TypeReference type)
		{
			var generic = type as GenericInstanceType;
			if (generic != null)
				return type.Name.Split('`')[0] + "<" + string.Join(",", generic.GenericArguments.Select(n => n.GetTypeName())) + ">";
			// An open generic definition lists its parameter names, e.g. List`1 gives List<T>.
			if (type.HasGenericParameters)
				return type.Name.Split('`')[0] + "<" + string.Join(",", type.GenericParameters.Select(n => n.Name)) + ">";
			return type.Name;
		}
	}
}

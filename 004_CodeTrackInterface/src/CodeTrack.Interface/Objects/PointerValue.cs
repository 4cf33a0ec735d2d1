/*
 * Holds one captured value: its type, fields, array sizes, object id and any presentation built by
 * a plugin. ToString builds a text form and recurses into each field. PropertyDisplay prefers a
 * plugin presentation over that text.
 */
using System;
using System.Linq;

namespace CodeTrack.Interface.Objects
{
    public class PointerValue
    {
        /// <summary>
        /// the parent method call object.
        /// </summary>
        public MethodCallInfo MethodCall
        {
            get;
            set;
        }

        public bool IsNull { get; set; }

        public object Value { get; set; }
	
        public Type ValueType 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Var Name.
        /// </summary>
        public string Name { get; set; }
	
        public string TypeName 
        { 
            get; 
            set; 
        }

        public int[] ArrayDimensions { get; set; }
	
        public PointerValue[] Fields { get; set; }

        public long ObjectOffset { get; set; }

        public long ClassInfoOffset { get; set; }

        public string[] EnumValue { get; set; }

        /// <summary>
        /// the value representation of a parsed plugin
        /// </summary>
        public object ValuePresentation { get; set; }

        public object PropertyDisplay
        {
            get
            {
                // This is a reference comparison, so a presentation that is the same object as
                // Value falls back to ToString.
                if (ValuePresentation != null && ValuePresentation != Value)
                    return ValuePresentation;
                else
                    return ToString();
            }
        }
        public override string ToString()
        {
            string printValue = "";
            // Enum names take priority even over IsNull. For example, names { "A", "B" } with
            // Value 3 give "A | B (3)".
            if (EnumValue != null && EnumValue.Length > 0)
            {
                printValue += String.Join(" | ", EnumValue) + String.Format(" ({0})", Value);
                return printValue;
            }
            else if (IsNull)
            {
                printValue += "null";
                return printValue;
            }
            else if (Value != null)
            {
                printValue += String.Format("{0}", Value);
            }
            else 
            {
                // When there is no value and the value is not null, the type name is shown, or
                // "Untracked Object" if that is missing too.
                printValue = TypeName ?? "Untracked Object";
            }
            // Array dimensions end the text, so no id or fields are added. For example, dimensions
            // { 2, 3 } append "[2,3]".
            if (ArrayDimensions != null && ArrayDimensions.Length > 0)
            {
                printValue += String.Format("[{0}]", String.Join(",", ArrayDimensions));
                return printValue;
            }

            // A positive offset is printed as an id and -1 prints as untracked. Zero or any other
            // negative offset adds nothing.
            if (ObjectOffset > 0)
                printValue += String.Format("[id:{0}]", ObjectOffset);
            else if (ObjectOffset == -1)
                printValue += "[id:Untracked]";

            if (Fields!=null && Fields.Any())
            {
                foreach (var field in Fields)
                {
                    // Each field goes on a new tab-indented line. Nested fields also get only a
                    // single tab, so deeper levels are not indented further.
                    printValue += String.Format("\n\t{0} = {1}", field.Name, field.ToString());
                }
            }
            return printValue;
        }
    }
}

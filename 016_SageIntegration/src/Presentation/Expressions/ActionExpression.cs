/*
 * The text of a presentation action attribute (label, value, image, description): literal text
 * with "{Property}" bindings to the source object ("{{" and "}}" stand for braces). Parse turns it
 * into a String.Format pattern and the bound properties; PushValue emits the code that formats it
 * with the source's values.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;

using Sage.Common.Actions;
using Sage.Common.Metadata.Model;
using Sage.Utilities.DynamicCode;

namespace Sage.Integration.Presentation.Expressions
{
    public class ActionExpressionDetails
    {
        /// <summary>
        /// The String.Format pattern; {n} is the n-th of Properties.
        /// </summary>
        public string Formatted { get; set; }

        public string[] Properties { get; set; }

        /// <summary>
        /// The metadata of each of Properties (null where there is none).
        /// </summary>
        public ISMEProperty[] PropertyMetaData { get; set; }
    }

    public static class ActionExpression
    {
        public static ActionExpressionDetails Parse(string text, ISMERuntimeObjectProperty metaData)
        {
            StringBuilder formatted = new StringBuilder();
            List<string> properties = new List<string>();
            List<ISMEProperty> metadata = new List<ISMEProperty>();

            text = text ?? String.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c == '{' || c == '}') && i + 1 < text.Length && text[i + 1] == c)
                {
                    formatted.Append(c, 2);
                    i++;
                }
                else if (c == '{' && text.IndexOf('}', i) > i)
                {
                    int end = text.IndexOf('}', i);
                    string name = text.Substring(i + 1, end - i - 1);
                    formatted.Append('{').Append(properties.Count).Append('}');
                    properties.Add(name);
                    metadata.Add(metaData == null ? null : metaData[name]);
                    i = end;
                }
                else if (c == '{' || c == '}')
                    formatted.Append(c, 2);
                else
                    formatted.Append(c);
            }

            return new ActionExpressionDetails { Formatted = formatted.ToString(), Properties = properties.ToArray(), PropertyMetaData = metadata.ToArray() };
        }

        /// <summary>
        /// Emits code that leaves the formatted string on the stack.
        /// </summary>
        public static void PushValue(ISourceObjectActionBuilder source, ITargetPresentationActionBuilder target, ActionExpressionDetails details)
        {
            IILGenerator IL = target.IL;

            IL.Emit(OpCodes.Ldstr, details.Formatted);
            IL.Emit(OpCodes.Ldc_I4, details.Properties.Length);
            IL.Emit(OpCodes.Newarr, typeof(object));
            for (int i = 0; i < details.Properties.Length; i++)
            {
                IL.Emit(OpCodes.Dup);
                IL.Emit(OpCodes.Ldc_I4, i);
                Type type = source.PushValue(details.Properties[i]);
                if (type.IsValueType)
                    IL.Emit(OpCodes.Box, type);
                IL.Emit(OpCodes.Stelem_Ref);
            }
            IL.Emit(OpCodes.Call, typeof(String).GetMethod("Format", new Type[] { typeof(string), typeof(object[]) }));
        }
    }
}

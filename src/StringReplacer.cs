using System.Collections.Generic;
using System.Linq;

namespace TypeExtensions
{
    public static class StringReplacer
    {
        /// <summary>
        /// The Danish letters with their plain spellings.
        /// </summary>
        public static readonly IDictionary<string, string> DanishChars = new Dictionary<string, string>
        {
            { "æ", "ae" }, { "ø", "oe" }, { "å", "aa" }, { "Æ", "Ae" }, { "Ø", "Oe" }, { "Å", "Aa" }
        };

        /// <summary>
        /// Replaces each key with its value in every readable and writable string property of the
        /// object that isn't null.
        /// </summary>
        public static void ReplaceAllStringsInObject(object obj, IDictionary<string, string> replacements)
        {
            foreach (var property in obj.GetType().GetProperties()
                .Where(p => p.PropertyType == typeof(string) && p.CanRead && p.CanWrite))
            {
                var value = (string)property.GetValue(obj);
                if (value != null)
                {
                    property.SetValue(obj, replacements.Aggregate(value, (s, r) => s.Replace(r.Key, r.Value)));
                }
            }
        }
    }
}

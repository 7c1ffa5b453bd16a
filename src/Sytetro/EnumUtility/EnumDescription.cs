using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;


namespace Sytetro.EnumUtility
{
    /// <summary>
    /// Enum values can be looked up by Description text, and each value maps to its text in either
    /// direction.
    /// </summary>
    public class EnumDescription
    {
        /// <summary>
        /// Get enum value from its Description or Name.
        /// </summary>
        /// <typeparam name="T">Enum type.</typeparam>
        /// <param name="description">
        ///     Description to find corresponding enum value.
        ///     If not found Description attribute, we use Name property.
        /// </param>
        public static T GetValueFromDescription<T>(String description)
        {
            var type = typeof(T);
            if (!type.IsEnum) throw new InvalidOperationException();
            foreach (var fieldInfo in type.GetFields())
            {
                // A member with a Description is matched only by that text, never by its name.
                // Comparison is ordinal and case-sensitive, and the first matching field wins.
                if (Attribute.GetCustomAttribute(fieldInfo, typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
                {
                    if (attribute.Description == description)
                        return (T)fieldInfo.GetValue(null);
                }
                else
                {
                    if (fieldInfo.Name == description)
                        return (T)fieldInfo.GetValue(null);
                }
            }
            throw new ArgumentException("Not found.", nameof(description));
        }

        /// <summary>
        /// Get description text from the attribute of the given attribute type.
        /// </summary>
        /// <typeparam name="T">Type of attribute.</typeparam>
        public static String GetDescription<T>(Enum enumSubitem)
        {
            Type type = typeof(T);
            // Expects a single defined member: for a combined or undefined value, ToString gives
            // digits or a comma list, no member has that name, and memInfo[0] throws.
            var memInfo = enumSubitem.GetType().GetMember(enumSubitem.ToString());
            object[] attributes = memInfo[0].GetCustomAttributes(type, false);
            if (attributes.Length == 0)
                return enumSubitem.ToString();
            Object attribute = attributes[0];
            // Any other attribute type falls back to its ToString, which by default is the type
            // name.
            if (attribute is DescriptionAttribute)
            {
                return ((DescriptionAttribute)attribute).Description;
            }
            else
                return attribute.ToString();
        }

        // Get Dictionary<int,object> matching attribute Description and EnumValue
        public static Dictionary<int, object> getDictionary(Type type)
        {
            // ToDictionary throws ArgumentException when two members share the same number.
            Dictionary<int, object> dictionary = Enum.GetValues(type).Cast<dynamic>().ToDictionary(t => (int)t, t => GetDescription<DescriptionAttribute>(t));
            return dictionary;
        }

        // Get Dictionary<object,int> by reflection. matching attribute Description and EnumValue
        public static Dictionary<object, int> getReversedDictionary(Type type)
        {
            // Throws ArgumentException when two members resolve to the same description text.
            Dictionary<object, int> dictionary = Enum.GetValues(type).Cast<dynamic>().ToDictionary(t => GetDescription<DescriptionAttribute>(t), t => (int)t);
            return dictionary;
        }
    }
}

/*
 * Reads attributes attached to enum members by reflection; GetDescription uses it to turn an
 * APIEnvironment member into its base URL.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Rallero.SDK.DCS2.Core.Utils
{
    internal static class EnumExtensions
    {


        internal static TAttribute GetAttribute<TAttribute>(this Enum value)
            where TAttribute : Attribute
        {
            var type = value.GetType();
            var name = Enum.GetName(type, value);
            // SingleOrDefault gives null when the attribute is absent and throws if it is
            // repeated; a value naming no member leaves name null, so GetField throws.
            return type.GetField(name)
                .GetCustomAttributes(false)
                .OfType<TAttribute>()
                .SingleOrDefault();
        }

        internal static string GetDescription(this Enum value)
        {

            var descriptionAttribute = value.GetAttribute<DescriptionAttribute>();

            // Null when the member has no Description attribute.
            return descriptionAttribute?.Description;

        }
    }

}

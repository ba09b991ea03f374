namespace Lantedex.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Serialization;

    /// <summary>
    /// Shared helpers of the Lantedex libraries: letters, member setting, and extensions on
    /// types, enums, sequences, paths and XML files.
    /// </summary>
    public static class Common
    {
        public const string ATOZ = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        public const string atoz = "abcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// Sets a property or field on target (a static one when target is null). An array member
        /// gets all values, each converted to the element type; any other member gets the first.
        /// </summary>
        public static void InvokeSetMember(MemberInfo member, object target, object[] values)
        {
            var type = member is PropertyInfo ? (member as PropertyInfo).PropertyType : (member as FieldInfo).FieldType;

            object value;
            if (type.IsArray)
            {
                var array = Array.CreateInstance(type.GetElementType(), values.Length);
                for (int i = 0; i < values.Length; i++)
                {
                    array.SetValue(ConvertValue(values[i], type.GetElementType()), i);
                }
                value = array;
            }
            else
            {
                value = ConvertValue(values.First(), type);
            }

            if (member is PropertyInfo)
            {
                (member as PropertyInfo).SetValue(target, value, null);
            }
            else
            {
                (member as FieldInfo).SetValue(target, value);
            }
        }

        /// <summary>
        /// A value already of the type is kept (a Default given on the mark); text is converted to
        /// an enum, a bool or a number.
        /// </summary>
        static object ConvertValue(object value, Type type)
        {
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, value.ToString());
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Null for a reference type, the boxed zero value for a value type.
        /// </summary>
        public static object Default(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        /// <summary>
        /// True when the type is the given type or derives from or implements it.
        /// </summary>
        public static bool IsType(this Type type, Type other)
        {
            return other.IsAssignableFrom(type);
        }

        /// <summary>
        /// A readable type name: String, Int32, String[].
        /// </summary>
        public static string Pretty(this Type type)
        {
            return type.Name;
        }

        /// <summary>
        /// Each defined flag that is set in the value, skipping 0.
        /// </summary>
        public static IEnumerable<Enum> GetFlags(this Enum value)
        {
            return Enum.GetValues(value.GetType()).Cast<Enum>()
                        .Where(flag => Convert.ToUInt64(flag) != 0 && value.HasFlag(flag));
        }

        /// <summary>
        /// True for null or no items; a string counts as its characters.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        /// <summary>
        /// The items joined with the separator; a null sequence gives "".
        /// </summary>
        public static string Flatten<T>(this IEnumerable<T> items, string separator)
        {
            return items == null ? "" : string.Join(separator, items);
        }

        public static T[] Plus<T>(this T[] first, T[] second)
        {
            return first.Concat(second).ToArray();
        }

        /// <summary>
        /// Every item but the first.
        /// </summary>
        public static T[] Tail<T>(this T[] items)
        {
            return items.Skip(1).ToArray();
        }

        public static T[] MakeArray<T>(this T item)
        {
            return new T[] { item };
        }

        public static bool FileExists(this string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Reads the file at path as a T; a file that is not a T throws.
        /// </summary>
        public static T Deserialize<T>(this string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        /// <summary>
        /// Writes the object to path as XML.
        /// </summary>
        public static void Serialize<T>(this T item, string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, item);
            }
        }
    }
}

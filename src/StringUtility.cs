/*
 * Formats strings with a reusable StringBuilder kept per thread, and builds dotted names from a
 * type's full name.
 */
using System;
using System.Text;
using System.Threading;

public class StringUtility
{
    private static readonly ThreadLocal<StringBuilder> s_CachedStringBuilder = new ThreadLocal<StringBuilder>(() => new StringBuilder(1024));

    public static string Format(string format, params object[] args)
    {
        // Each thread gets its own builder with a capacity of 1024; setting Length to zero reuses
        // its buffer instead of allocating a new one.
        s_CachedStringBuilder.Value.Length = 0;
        s_CachedStringBuilder.Value.AppendFormat(format, args);
        string result = s_CachedStringBuilder.ToString();
        return result;
    }

    public static string GetFullName<T>(string name)
    {
        return GetFullName(typeof(T), name);
    }

    public static string GetFullName(Type type, string name)
    {
        if (type == null)
        {
            throw new ArgumentException("type");
        }

        string fullName = type.FullName;
        // A null or empty name returns the type's FullName alone; otherwise type N.Foo with "Bar"
        // gives "N.Foo.Bar".
        if (!string.IsNullOrEmpty(name))
        {
            return Format("{0}.{1}", fullName, name);
        }
        else
        {
            return fullName;
        }
    }
}

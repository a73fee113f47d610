/*
 * Holds the default priority value, zero, for internal download code.
 */
namespace Framework.Download
{
    static class Constant
    {
        internal const int DefaultPriority = 0;
    }
}

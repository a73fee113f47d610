using System;

namespace CommonFrameWork
{
    /// <summary>
    /// One shared instance of T, created on first use. Lazy makes the first use safe when two
    /// threads ask at once.
    /// </summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> s_Instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get
            {
                return s_Instance.Value;
            }
        }
    }
}

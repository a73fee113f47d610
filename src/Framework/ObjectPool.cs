/*
 * Keeps reusable instances of T in two sets: one per pool instance, and one static set shared by
 * every pool of the same T. Acquire takes from the instance set first, then the shared set, and
 * creates a new object only when both are empty. Release clears the object and puts it in the
 * instance set, or in the shared set once the instance set is above its limit. Objects leave the
 * sets only through Acquire or ReleasePool, never by simply being unreferenced, and each set is
 * guarded by a lock on itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Framework
{
    /// <summary>
    /// 非C#自带垃圾回收机制，必需显式释放才可清除(不是类似lua一样非引用即释放)
    /// </summary>
    [Obfuscation]
    public class ObjectPool<T> where T : class, new()
    {
        private readonly HashSet<T> m_Objects;

        /// <summary>
        /// Release checks this limit; it stays 128 unless the two-argument constructor sets it.
        /// </summary>
        private readonly int m_MaxEmptyCapacity = 128;

        /// <summary>
        /// This is the target size for PreAlloc only; the set itself is not presized.
        /// </summary>
        private readonly int m_DefaultCapacity;

        public ObjectPool(int defaultCapacity, int maxEmptyCapacity) : this(defaultCapacity)
        {
            this.m_MaxEmptyCapacity = maxEmptyCapacity;
        }

        public ObjectPool(int defaultCapacity)
        {
            this.m_DefaultCapacity = defaultCapacity;
            this.m_Objects = new HashSet<T>();
        }

        public T Acquire()
        {
            lock (m_Objects)
            {
                // Removing and then returning at once ends the enumeration, so the set is not
                // enumerated after it changes; which stored object comes first is not defined.
                foreach (T obj in m_Objects)
                {
                    m_Objects.Remove(obj);

                    return obj;
                }
            }

            // This runs after the instance lock is released, so the two locks are not held
            // together here.
            return AcquireGlobal();
        }

        public TH AcquireInherit<TH>() where TH : T, new()
        {
            lock (m_Objects)
            {
                foreach (T obj in m_Objects)
                {
                    if (obj is TH o)
                    {
                        m_Objects.Remove(o);
                        return o;
                    }
                    // Only the first enumerated object is examined; if it is not a TH, the TH
                    // comes from the shared set or is newly created.
                    break;
                }
            }

            return AcquireGlobalInherit<TH>();
        }

        public void PreAlloc()
        {
            lock (m_Objects)
            {
                // Count is read once because Add grows it: with a target of 10 and 4 stored, 6
                // objects are added, and none are added if 10 or more are already stored.
                var count = m_Objects.Count;
                for (int i = 0; i < m_DefaultCapacity - count; i++)
                {
                    m_Objects.Add(Activator.CreateInstance<T>());
                }
            }
        }

        /// <summary>
        /// This set is static per closed type T, so every pool of the same T shares it.
        /// </summary>
        private static readonly HashSet<T> m_GlobalObjects = new HashSet<T>();

        public static T AcquireGlobal()
        {
            lock (m_GlobalObjects)
            {
                foreach (T obj in m_GlobalObjects)
                {
                    m_GlobalObjects.Remove(obj);

                    return obj;
                }
            }

            return Activator.CreateInstance<T>();
        }

        public static TH AcquireGlobalInherit<TH>() where TH : T, new()
        {
            lock (m_GlobalObjects)
            {
                foreach (T obj in m_GlobalObjects)
                {
                    if (obj is TH s)
                    {
                        m_GlobalObjects.Remove(s);
                        return s;
                    }
                    break;
                }
            }

            return Activator.CreateInstance<TH>();
        }

        static Dictionary<Type, MethodInfo> s_ClearFunc = new Dictionary<Type, MethodInfo>();

        public void Release(T obj)
        {
            lock (m_Objects)
            {
                // With a limit of 128, the set accepts releases while it holds up to 128 objects,
                // so it can reach 129; later releases go to the shared set. The instance lock is
                // still held while ReleaseGlobal takes the shared lock.
                if (m_Objects.Count > m_MaxEmptyCapacity)
                {
                    ReleaseGlobal(obj);
                    return;
                }
                Release(m_Objects, obj);
            }
        }

        public static void ReleaseGlobal(T obj)
        {
            lock (m_GlobalObjects)
            {
                Release(m_GlobalObjects, obj);
            }
        }

        private static void Release(ICollection<T> queue, T obj)
        {
            // Cases are tried in order, so a list or dictionary that is also IRecyclable is
            // cleared only through IRecyclable.
            switch (obj)
            {
                case IRecyclable recyclable:
                    recyclable.Clear();
                    break;
                case IList list:
                {
                    list.Clear();
                    break;
                }
                case IDictionary dictionary:
                {
                    dictionary.Clear();
                    break;
                }
                case HashSet<T> hashSet:
                    hashSet.Clear();
                    break;
                default:
                {
                    // Lookup uses T, not the runtime type of obj. A missing parameterless Clear is
                    // cached as null, so reflection runs once per T. The cache is shared by every
                    // pool of T and the global store, so it has a lock of its own.
                    var type = typeof(T);
                    MethodInfo method;
                    lock (s_ClearFunc)
                    {
                        if (!s_ClearFunc.TryGetValue(type, out method))
                        {
                            method = type.GetMethod("Clear");
                            if (method != null && method.GetParameters().Length != 0) method = null;
                            s_ClearFunc.Add(type, method);
                        }
                    }

                    method?.Invoke(obj, null);
                    break;
                }
            }

            // Adding an object that the set already holds, under the set's equality, leaves the
            // set unchanged.
            queue.Add(obj);
        }

        public void ReleasePool(int remaining)
        {
            lock (m_Objects)
            {
                ReleasePool(m_Objects, remaining);
            }
        }

        private static void ReleasePool(HashSet<T> queue, int remaining)
        {
            // A remaining count of zero empties the set directly, without evaluating any
            // predicate.
            if (remaining == 0)
            {
                queue.Clear();
                return;
            }

            queue.RemoveWhere(_ => queue.Count > remaining);
        }

        public static void ReleaseGlobalPool(int remaining)
        {
            lock (m_GlobalObjects)
            {
                ReleasePool(m_GlobalObjects, remaining);
            }
        }
    }
}

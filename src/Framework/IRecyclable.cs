using System.Reflection;

namespace Framework
{
    /// <summary>
    /// 可回收接口。
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IRecyclable
    {
        /// <summary>
        /// 清理可回收对象。
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        void Clear();
    }
}

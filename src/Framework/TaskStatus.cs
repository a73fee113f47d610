namespace Framework
{
    /// <summary>
    /// 任务状态
    /// </summary>
    public enum TaskStatus : byte
    {
        /// <summary>
        /// 未开始
        /// </summary>
        Todo = 0,

        /// <summary>
        /// 进行中
        /// </summary>
        Doing,

        /// <summary>
        /// 已完成
        /// </summary>
        Done
    }
}

/*
 * Lists the byte-sized outcomes of starting a task, from done to unknown error.
 */
namespace Framework
{
    public enum StartTaskStatus : byte
    {
        Done = 0,
        CanResume = 1,
        HasToWait = 2,
        UnknownError = 3
    }
}

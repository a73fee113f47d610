/*
 * Downloads files over HTTP for a caller that keeps calling SysUpdate. AddDownload files a task in
 * a priority-ordered waiting list. Each SysUpdate frees agents whose task has ended, starts
 * waiting tasks on free agents, samples the speed and raises the events queued so far.
 * DownloadAsync runs on a pool thread and streams the response body to a side file before moving
 * it into place. Tasks, agents and the event queue are shared between the caller's thread and
 * those threads, and one rate cap and one pause switch apply to every agent at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Framework.Download
{
    /// <summary>
    /// 下载管理器。Tasks wait in a queue until SysUpdate hands them to a free agent, and an agent
    /// downloads one file at a time over HTTP on a background thread. The agents only queue their
    /// events: they are raised inside SysUpdate, on the caller's thread, Start first for every task.
    /// </summary>
    public class DownloadManager
    {
        /// <summary>
        /// SysInitial creates this many agents, so at most four files download at the same time
        /// unless AddAgent is called.
        /// </summary>
        private const int DefaultAgentCount = 4;
        /// <summary>
        /// Size of each agent's read buffer, and the largest single read when no cap is set.
        /// </summary>
        private const int BufferSize = 16 * 1024;
        /// <summary>
        /// A single read must complete within 30 seconds, or the linked token cancels it and the
        /// task fails.
        /// </summary>
        private const int ReadTimeoutMilliseconds = 30000;
        // Not .tmp or .PendingOverwrite: the unpacker's start-up sweep deletes those.
        private const string DownloadExtension = ".download";

        private enum DownloadEventType : byte
        {
            Start,
            GotContentSize,
            Update,
            Success,
            Failure
        }

        private static readonly HttpClient s_HttpClient = new HttpClient();
        /// <summary>
        /// Static, so serial ids are unique across every manager in the process; the first id
        /// handed out is 1.
        /// </summary>
        private static int s_Serial;

        /// <summary>
        /// Guards m_Agents, m_WaitingTasks and m_Tasks, which the caller's thread and event
        /// handlers both touch.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// Guards only m_NextReadTime, which every agent's thread updates in LimitSpeed.
        /// </summary>
        private readonly object m_SpeedLock = new object();
        private readonly List<DownloadAgent> m_Agents = new List<DownloadAgent>();
        private readonly List<DownloadTask> m_WaitingTasks = new List<DownloadTask>();
        /// <summary>
        /// Holds each task until its Success or Failure is raised or it is removed; RaiseEvent and
        /// RemoveDownload take entries out.
        /// </summary>
        private readonly Dictionary<int, DownloadTask> m_Tasks = new Dictionary<int, DownloadTask>();
        /// <summary>
        /// Filled by the agents' threads and drained only by SysUpdate.
        /// </summary>
        private readonly ConcurrentQueue<DownloadEvent> m_Events = new ConcurrentQueue<DownloadEvent>();
        /// <summary>
        /// Set means running; Pause resets it, and every download blocks at its next Wait until
        /// Resume.
        /// </summary>
        private readonly ManualResetEventSlim m_Running = new ManualResetEventSlim(true);
        private readonly Stopwatch m_Clock = Stopwatch.StartNew();
        private long m_DownloadSpeed = long.MaxValue;
        /// <summary>
        /// Time on m_Clock, in seconds, up to which the cap's bandwidth is already booked.
        /// </summary>
        private double m_NextReadTime;
        /// <summary>
        /// Bytes read since the last speed sample; agents add to it and SysUpdate swaps it back to
        /// zero.
        /// </summary>
        private long m_SpeedBytes;
        /// <summary>
        /// Real seconds gathered towards the next speed sample.
        /// </summary>
        private float m_SpeedTime;

        public event EventHandler<DownloadStartEventArgs> DownloadStart;
        public event EventHandler<DownloadUpdateEventArgs> DownloadUpdate;
        public event EventHandler<DownloadSuccessEventArgs> DownloadSuccess;
        public event EventHandler<DownloadFailureEventArgs> DownloadFailure;
        public event EventHandler<DownloadGotContentSizeEventArgs> DownloadGotContentSize;

        /// <summary>
        /// Bytes per second over about the last second.
        /// </summary>
        public float CurrentSpeed { get; private set; }

        /// <summary>
        /// Must run before any download can start: with no agents, SysUpdate finds no free agent
        /// and every task keeps waiting.
        /// </summary>
        public void SysInitial()
        {
            for (int i = 0; i < DefaultAgentCount; i++)
            {
                AddAgent();
            }
        }

        public void AddAgent()
        {
            lock (m_Lock)
            {
                m_Agents.Add(new DownloadAgent(this));
            }
        }

        /// <summary>
        /// Tasks are cancelled before the agents are dropped, so events still queued by ending
        /// threads belong to removed tasks and are never raised.
        /// </summary>
        public void SysFinalize()
        {
            RemoveAllDownloads();
            lock (m_Lock)
            {
                m_Agents.Clear();
            }
        }

        /// <summary>
        /// Queues a download and returns its serial id; no event is raised in here.
        /// </summary>
        public int AddDownload(string downloadPath, string downloadUri)
        {
            lock (m_Lock)
            {
                // Every task added here gets Constant.DefaultPriority, so FindIndex finds no lower
                // priority and the task goes to the end; equal priorities keep the order they were
                // added in.
                DownloadTask task = new DownloadTask(Interlocked.Increment(ref s_Serial), downloadPath, downloadUri, Constant.DefaultPriority);
                int index = m_WaitingTasks.FindIndex(waitingTask => waitingTask.Priority < task.Priority);
                m_WaitingTasks.Insert(index < 0 ? m_WaitingTasks.Count : index, task);
                m_Tasks.Add(task.SerialId, task);
                return task.SerialId;
            }
        }

        /// <summary>
        /// Cancels a queued or running download and drops its pending events.
        /// </summary>
        public void RemoveDownload(int serialId)
        {
            // An unknown id does nothing. A waiting task stays in the list marked Removed until
            // SysUpdate drops it; a running one ends in its catch, whose Failure event is skipped.
            lock (m_Lock)
            {
                DownloadTask task;
                if (m_Tasks.TryGetValue(serialId, out task))
                {
                    m_Tasks.Remove(serialId);
                    task.Cancel();
                }
            }
        }

        public void RemoveAllDownloads()
        {
            lock (m_Lock)
            {
                foreach (DownloadTask task in m_Tasks.Values)
                {
                    task.Cancel();
                }
                m_Tasks.Clear();
                m_WaitingTasks.Clear();
            }
        }

        /// <summary>
        /// Caps the total rate of all agents in bytes per second; long.MaxValue means no cap.
        /// </summary>
        public void SetDownloadSpeed(long bytesPerSecond)
        {
            // Exchanged atomically because agent threads read it through Interlocked.Read while
            // the caller sets it.
            Interlocked.Exchange(ref m_DownloadSpeed, bytesPerSecond);
        }

        /// <summary>
        /// Waiting tasks are not started while paused, and running ones stop before their next
        /// request or read.
        /// </summary>
        public void Pause()
        {
            m_Running.Reset();
        }

        public void Resume()
        {
            m_Running.Set();
        }

        /// <summary>
        /// Agents are freed before tasks are handed out, so a download that ended since the last
        /// call makes room for a waiting task in the same call.
        /// </summary>
        public void SysUpdate(float elapseSeconds, float realElapseSeconds)
        {
            lock (m_Lock)
            {
                foreach (DownloadAgent agent in m_Agents)
                {
                    agent.Update();
                }
                // While paused, no task is started and the waiting list stays as it is.
                for (int i = 0; i < m_WaitingTasks.Count && m_Running.IsSet; i++)
                {
                    DownloadTask task = m_WaitingTasks[i];
                    // Removed tasks skip the start step and fall through to being taken off the
                    // list.
                    if (!task.Removed)
                    {
                        DownloadAgent agent = m_Agents.Find(freeAgent => freeAgent.Current == null);
                        if (agent == null)
                        {
                            // With no free agent, no later task could start either, so the scan
                            // stops.
                            break;
                        }
                        // A cancelled download of the same file may still be ending.
                        if (m_Agents.Exists(busyAgent => busyAgent.Current != null && busyAgent.Current.DownloadPath == task.DownloadPath)
                            || agent.Start(task) != StartTaskStatus.CanResume)
                        {
                            // The task stays in the list for a later call; i is not lowered, so
                            // the scan moves on to the next task.
                            continue;
                        }
                    }
                    // Lowering i makes the next pass look at the task that moved up into this
                    // slot.
                    m_WaitingTasks.RemoveAt(i--);
                }
            }

            // With calls every 0.1 s, the tenth call reaches 1 s; 500000 bytes read in that time
            // give CurrentSpeed 500000. A single 1.5 s call with 300000 bytes gives 200000.
            m_SpeedTime += realElapseSeconds;
            if (m_SpeedTime >= 1f)
            {
                CurrentSpeed = Interlocked.Exchange(ref m_SpeedBytes, 0) / m_SpeedTime;
                m_SpeedTime = 0f;
            }

            // Only the events queued so far: a handler's exception leaves the rest for next time.
            int count = m_Events.Count;
            DownloadEvent downloadEvent;
            while (count-- > 0 && m_Events.TryDequeue(out downloadEvent))
            {
                // Events of a cancelled task are dropped, so after RemoveDownload its handlers
                // hear nothing more from it.
                if (!downloadEvent.Task.Removed)
                {
                    RaiseEvent(downloadEvent);
                }
            }
        }

        /// <summary>
        /// Handlers run without m_Lock held. Success and Failure are final: the task leaves m_Tasks
        /// before their handler runs, so a RemoveDownload of that id from the handler does nothing.
        /// </summary>
        private void RaiseEvent(DownloadEvent downloadEvent)
        {
            int serialId = downloadEvent.Task.SerialId;
            switch (downloadEvent.Type)
            {
                case DownloadEventType.Start:
                    DownloadStart?.Invoke(this, new DownloadStartEventArgs(serialId));
                    break;
                case DownloadEventType.GotContentSize:
                    // The length comes from Content-Length, which is never negative, so the cast
                    // keeps its value.
                    DownloadGotContentSize?.Invoke(this, new DownloadGotContentSizeEventArgs(serialId, (ulong)downloadEvent.Length));
                    break;
                case DownloadEventType.Update:
                    DownloadUpdate?.Invoke(this, new DownloadUpdateEventArgs(serialId, downloadEvent.Length, downloadEvent.Percent));
                    break;
                default:
                    lock (m_Lock)
                    {
                        m_Tasks.Remove(serialId);
                    }
                    if (downloadEvent.Type == DownloadEventType.Success)
                    {
                        DownloadSuccess?.Invoke(this, new DownloadSuccessEventArgs(serialId));
                    }
                    else
                    {
                        DownloadFailure?.Invoke(this, new DownloadFailureEventArgs(serialId, downloadEvent.ErrorMessage));
                    }
                    break;
            }
        }

        /// <summary>
        /// Safe to call from any thread, because the queue is a ConcurrentQueue.
        /// </summary>
        private void AddEvent(DownloadTask task, DownloadEventType type, long length = 0, float percent = 0f, string errorMessage = null)
        {
            m_Events.Enqueue(new DownloadEvent(task, type, length, percent, errorMessage));
        }

        /// <summary>
        /// Bytes go to downloadPath + ".download", which is moved over downloadPath once whole. A
        /// status other than 2xx leaves downloadPath as it was.
        /// </summary>
        private async Task DownloadAsync(DownloadTask task)
        {
            CancellationToken cancellationToken = task.Cancellation.Token;
            string tempPath = task.DownloadPath + DownloadExtension;
            try
            {
                // Blocks here while paused; a cancel throws OperationCanceledException into the
                // catch below.
                m_Running.Wait(cancellationToken);
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in chunks instead of being buffered whole in memory.
                using (HttpResponseMessage response = await s_HttpClient.GetAsync(task.DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        // The message is the numeric code followed by the enum name, and nothing
                        // is written to disk.
                        AddEvent(task, DownloadEventType.Failure, errorMessage: (int)response.StatusCode + " " + response.StatusCode);
                        return;
                    }
                    // Null when the server sends no length; then no GotContentSize is raised and
                    // every Update reports 0 percent.
                    long? contentLength = response.Content.Headers.ContentLength;
                    if (contentLength.HasValue)
                    {
                        AddEvent(task, DownloadEventType.GotContentSize, contentLength.Value);
                    }
                    // Creates the target's folder, because FileStream cannot create missing
                    // folders.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(tempPath)));
                    using (Stream source = await response.Content.ReadAsStreamAsync(cancellationToken))
                    using (FileStream target = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    using (CancellationTokenSource readTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        byte[] buffer = new byte[BufferSize];
                        long currentLength = 0;
                        while (true)
                        {
                            // The read time-out runs only while not paused.
                            m_Running.Wait(cancellationToken);
                            // Re-armed before every read and disarmed right after, so time spent
                            // writing or in LimitSpeed never counts against the 30 seconds.
                            readTimeout.CancelAfter(ReadTimeoutMilliseconds);
                            int count = await source.ReadAsync(buffer, 0, GetReadSize(), readTimeout.Token);
                            readTimeout.CancelAfter(Timeout.Infinite);
                            // A read of zero bytes means the body has ended.
                            if (count == 0)
                            {
                                break;
                            }
                            target.Write(buffer, 0, count);
                            currentLength += count;
                            Interlocked.Add(ref m_SpeedBytes, count);
                            // With a Content-Length of 200000 and 50000 bytes received, Percent is
                            // 25. A missing or zero length makes the comparison false, which also
                            // keeps the division from running.
                            AddEvent(task, DownloadEventType.Update, currentLength, contentLength > 0 ? currentLength * 100f / contentLength.Value : 0f);
                            await LimitSpeed(count, cancellationToken);
                        }
                    }
                    // A cancel that lands after the last read still ends here, before the side
                    // file replaces the target.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Passing true lets the move replace a file already at the download path.
                    File.Move(tempPath, task.DownloadPath, true);
                    AddEvent(task, DownloadEventType.Success);
                }
            }
            catch (Exception exception)
            {
                try
                {
                    // A missing side file does not make File.Delete throw, and any other error
                    // here is ignored so that the Failure event is still queued.
                    File.Delete(tempPath);
                }
                catch (Exception)
                {
                }
                AddEvent(task, DownloadEventType.Failure, errorMessage: exception.Message);
            }
            finally
            {
                // Runs on every path, including the early return for a non-2xx status, so the
                // agent is freed on the next SysUpdate.
                task.Status = TaskStatus.Done;
            }
        }

        private int GetReadSize()
        {
            // Under a cap, reads are small enough that each waits about a tenth of a second.
            long speed = Interlocked.Read(ref m_DownloadSpeed);
            // A cap of 50000 B/s gives 5000-byte reads, a cap of 500000 gives the full 16384, and
            // a cap of 5 gives 0, raised to 1.
            return speed == long.MaxValue ? BufferSize : (int)Math.Max(1, Math.Min(BufferSize, speed / 10));
        }

        private Task LimitSpeed(int count, CancellationToken cancellationToken)
        {
            long speed = Interlocked.Read(ref m_DownloadSpeed);
            if (speed == long.MaxValue)
            {
                return Task.CompletedTask;
            }
            double delay;
            lock (m_SpeedLock)
            {
                // Every byte read books 1/speed seconds on one clock shared by all agents; time
                // left unused is not saved up for later.
                double now = m_Clock.Elapsed.TotalSeconds;
                // Two agents each reading 5000 bytes at once under a 50000 B/s cap get delays of
                // 0.1 s and 0.2 s, which keeps their total near 50000 B/s.
                m_NextReadTime = Math.Max(m_NextReadTime, now) + (double)count / speed;
                delay = m_NextReadTime - now;
            }
            return Task.Delay(TimeSpan.FromSeconds(delay), cancellationToken);
        }

        /// <summary>
        /// Shared between the manager's thread and the task's download thread, which is why Status
        /// and Removed are volatile.
        /// </summary>
        private sealed class DownloadTask
        {
            public readonly int SerialId;
            public readonly string DownloadPath;
            public readonly string DownloadUri;
            public readonly int Priority;
            public readonly CancellationTokenSource Cancellation = new CancellationTokenSource();
            public volatile TaskStatus Status = TaskStatus.Todo;
            public volatile bool Removed;

            public DownloadTask(int serialId, string downloadPath, string downloadUri, int priority)
            {
                SerialId = serialId;
                DownloadPath = downloadPath;
                DownloadUri = downloadUri;
                Priority = priority;
            }

            public void Cancel()
            {
                // Set before the cancel, so every event the ending thread queues afterwards is
                // already seen as removed.
                Removed = true;
                Cancellation.Cancel();
            }
        }

        /// <summary>
        /// A single download slot: Current stays set from Start until SysUpdate sees that its task
        /// is Done.
        /// </summary>
        private sealed class DownloadAgent
        {
            private readonly DownloadManager m_Owner;

            public DownloadAgent(DownloadManager owner)
            {
                m_Owner = owner;
            }

            public DownloadTask Current { get; private set; }

            public StartTaskStatus Start(DownloadTask task)
            {
                if (Current != null)
                {
                    return StartTaskStatus.HasToWait;
                }
                Current = task;
                task.Status = TaskStatus.Doing;
                m_Owner.AddEvent(task, DownloadEventType.Start);
                // The returned task is not awaited; DownloadAsync's catch turns errors into
                // Failure events.
                Task.Run(() => m_Owner.DownloadAsync(task));
                return StartTaskStatus.CanResume;
            }

            /// <summary>
            /// The agent is free again once its task's thread has ended, cancelled or not.
            /// </summary>
            public void Update()
            {
                if (Current != null && Current.Status == TaskStatus.Done)
                {
                    Current = null;
                }
            }
        }

        /// <summary>
        /// Holds every kind of event: Length is used by GotContentSize and Update, Percent by
        /// Update, and ErrorMessage by Failure.
        /// </summary>
        private struct DownloadEvent
        {
            public readonly DownloadTask Task;
            public readonly DownloadEventType Type;
            public readonly long Length;
            public readonly float Percent;
            public readonly string ErrorMessage;

            public DownloadEvent(DownloadTask task, DownloadEventType type, long length, float percent, string errorMessage)
            {
                Task = task;
                Type = type;
                Length = length;
                Percent = percent;
                ErrorMessage = errorMessage;
            }
        }
    }
}

/*
 * Runs an action repeatedly on a long-running task. Start wraps the action with a cancellation
 * check and launches MainPeriodicTaskAction, which sleeps the initial delay and then loops: it
 * starts the action as a child task attached to the outer task and then waits the interval. The
 * loop stops after one run when the interval is infinite, when maxIterations is reached, or once
 * the stopwatch passes duration. The stopwatch counts only the interval waits and, when
 * synchronous, the action's run time, never the initial delay.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Pridavan.Utility
{
    /// <summary>
    /// 周期性任务
    /// </summary>
    public static class PeriodicTask
    {
        /// <summary>
        /// 周期性任务开始
        /// </summary>
        /// <param name="action">周期内执行的内容</param>
        /// <param name="intervalInMilliseconds">执行周期</param>
        /// <param name="delayInMilliseconds">第一次执行时延迟</param>
        /// <param name="duration">任务有效时间</param>
        /// <param name="maxIterations">最大执行次数</param>
        /// <param name="synchronous">周期时间任务的执行是否和周期内容任务并发执行</param>
        /// <param name="cancelToken">取消周期任务</param>
        /// <param name="periodicTaskCreationOptions">周期任务相关参数</param>
        /// <returns></returns>
        public static Task Start(
                          Action action,
                          int intervalInMilliseconds = Timeout.Infinite,
                          int delayInMilliseconds = 0,
                          int duration = Timeout.Infinite,
                          int maxIterations = -1,
                          bool synchronous = false,
                          CancellationToken cancelToken = new CancellationToken(),
                          TaskCreationOptions periodicTaskCreationOptions = TaskCreationOptions.None)
        {
            // One stopwatch is shared across all passes and accumulates over every Start and Stop
            // pair.
            Stopwatch stopWatch = new Stopwatch();
            Action wrapperAction = () =>
            {
                // Checking inside the wrapper makes a child queued before cancellation throw
                // instead of running the action.
                CheckIfCancelled(cancelToken);
                action();
            };
            var t = new Action(() => MainPeriodicTaskAction(intervalInMilliseconds, delayInMilliseconds, duration, maxIterations, cancelToken, stopWatch, synchronous, wrapperAction, periodicTaskCreationOptions));

            // LongRunning suits this loop because it blocks its thread with Sleep and Wait for its
            // whole life.
            return Task.Factory.StartNew(t, cancelToken, TaskCreationOptions.LongRunning, TaskScheduler.Current);
        }

        static void MainPeriodicTaskAction(int intervalInMilliseconds, int delayInMilliseconds, int duration, int maxIterations, CancellationToken cancelToken, Stopwatch stopWatch, bool synchronous, Action wrapperAction, TaskCreationOptions periodicTaskCreationOptions)
        {
            // Attaching children makes the returned task finish only after every run completes,
            // and it carries their exceptions.
            TaskCreationOptions childTaskCreationOptions = TaskCreationOptions.AttachedToParent | periodicTaskCreationOptions;

            CheckIfCancelled(cancelToken);

            if (delayInMilliseconds > 0)
            {
                Thread.Sleep(delayInMilliseconds);
            }

            // Zero means run nothing; a negative value means no iteration limit.
            if (maxIterations == 0)
            {
                return;
            }

            var iterations = 0;

            using (var manualResetEvent = new ManualResetEventSlim())
            {
                do
                {
                    CheckIfCancelled(cancelToken);

                    // Without synchronous, the loop does not wait for the child, so runs overlap
                    // when the action outlasts the interval.
                    var child = Task.Factory.StartNew(wrapperAction, cancelToken, childTaskCreationOptions, TaskScheduler.Current);
                    if (synchronous)
                    {
                        stopWatch.Start();
                        try
                        {
                            // Exceptions from the child or from cancelling the wait are swallowed
                            // so the loop continues; they still reach the returned task through
                            // the attached child.
                            child.Wait(cancelToken);
                        }
                        catch { }
                        stopWatch.Stop();
                    }

                    // An interval of Timeout.Infinite (-1) gives exactly one run.
                    if (intervalInMilliseconds == Timeout.Infinite)
                        break;

                    iterations++;
                    // With maxIterations 3, the count reaches 3 after the third launch and the
                    // loop ends without a final wait.
                    if (maxIterations > 0 && iterations >= maxIterations)
                        break;
                    try
                    {
                        stopWatch.Start();
                        // The event is never set, so this works as a cancellable sleep of one
                        // interval that throws OperationCanceledException on cancellation.
                        manualResetEvent.Wait(intervalInMilliseconds, cancelToken);
                        stopWatch.Stop();
                    }
                    finally
                    {
                        manualResetEvent.Reset();
                    }

                    // A duration of zero or less, including Timeout.Infinite, means no time limit.
                    // For example, with interval 1000, duration 3500 and synchronous false, about
                    // four runs happen: the elapsed waits reach 1000, 2000 and 3000, and the loop
                    // stops at 4000.
                    CheckIfCancelled(cancelToken);
                }
                while (duration <= 0 || stopWatch.ElapsedMilliseconds < duration);
            }
        }
        static void CheckIfCancelled(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}

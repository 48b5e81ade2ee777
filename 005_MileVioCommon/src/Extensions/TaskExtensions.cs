namespace ZentaNor.MileVio.Common.Extensions;

/// <summary>
/// Extension methods for tasks
/// </summary>
public static class TaskExtensions
{
    /// <summary>
    /// Gets task results synchronously
    /// </summary>
    /// <typeparam name="T">task result type</typeparam>
    /// <param name="task">task</param>
    /// <param name="continueOnCurrentThread">Continue work on current thread</param>
    /// <returns>Task result</returns>
    public static T GetSyncResult<T>(this Task<T> task, bool continueOnCurrentThread = false)
    {
        // Blocks until the task finishes; GetResult rethrows the task's own exception rather than
        // an AggregateException.
        return task.ConfigureAwait(continueOnCurrentThread).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Gets task results synchronously
    /// </summary>
    /// <param name="task">task</param>
    /// <param name="continueOnCurrentThread">Continue work on current thread</param>
    public static void GetSyncResult(this Task task, bool continueOnCurrentThread = false)
    {
        // A faulted or cancelled task throws here, as with the generic overload.
        task.ConfigureAwait(continueOnCurrentThread).GetAwaiter().GetResult();
    }
}

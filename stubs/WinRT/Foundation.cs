// Stand-in for the WinRT Windows.Foundation types the code uses (asynchronous operations and
// typed event handlers), and for the awaiter extensions that .NET Framework code normally gets
// from System.Runtime.WindowsRuntime.dll (System.WindowsRuntimeSystemExtensions). That assembly is
// not referenced: it binds to the real Windows.Foundation types, not to these.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    public delegate void AsyncActionCompletedHandler(IAsyncAction asyncInfo, AsyncStatus asyncStatus);
    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
    }

    public interface IAsyncAction : IAsyncInfo
    {
        AsyncActionCompletedHandler Completed { get; set; }
        void GetResults();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    /// <summary>An operation carried out by a Task; Completed fires once, when the task ends.</summary>
    internal class TaskAsyncInfo
    {
        private readonly object FLock = new object();
        private readonly Task FTask;
        private Action FCompleted;
        private bool FCanceled;
        private bool FDone;

        protected TaskAsyncInfo(Task Task)
        {
            FTask = Task;
            Task.ContinueWith(_ =>
            {
                Action handler;
                lock (FLock)
                {
                    FDone = true;
                    handler = FCompleted;
                }
                handler?.Invoke();
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        public AsyncStatus Status
        {
            get
            {
                lock (FLock)
                {
                    if (!FDone)
                        return AsyncStatus.Started;
                    if (FCanceled || FTask.IsCanceled)
                        return AsyncStatus.Canceled;
                    return FTask.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed;
                }
            }
        }

        public Exception ErrorCode
        {
            get { return FTask.IsFaulted ? FTask.Exception.InnerException : null; }
        }

        public void Cancel()
        {
            lock (FLock)
                if (!FDone)
                    FCanceled = true;
        }

        protected void SetCompleted(Action Handler)
        {
            bool now;
            lock (FLock)
            {
                if (FCompleted != null)
                    throw new InvalidOperationException("Completed is already set.");
                FCompleted = Handler;
                now = FDone;
            }
            if (now)
                Handler();
        }
    }

    internal sealed class TaskAsyncAction : TaskAsyncInfo, IAsyncAction
    {
        private readonly Task FTask;
        private AsyncActionCompletedHandler FHandler;

        internal TaskAsyncAction(Task Task) : base(Task)
        {
            FTask = Task;
        }

        public AsyncActionCompletedHandler Completed
        {
            get { return FHandler; }
            set { FHandler = value; SetCompleted(() => value(this, Status)); }
        }

        public void GetResults()
        {
            FTask.GetAwaiter().GetResult();
        }
    }

    internal sealed class TaskAsyncOperation<TResult> : TaskAsyncInfo, IAsyncOperation<TResult>
    {
        private readonly Task<TResult> FTask;
        private AsyncOperationCompletedHandler<TResult> FHandler;

        internal TaskAsyncOperation(Task<TResult> Task) : base(Task)
        {
            FTask = Task;
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return FHandler; }
            set { FHandler = value; SetCompleted(() => value(this, Status)); }
        }

        public TResult GetResults()
        {
            return FTask.GetAwaiter().GetResult();
        }
    }

    /// <summary>Runs the stand-in's device work on the thread pool, as WinRT completes it.</summary>
    internal static class AsyncInfo
    {
        internal static IAsyncOperation<TResult> Run<TResult>(Func<TResult> Work)
        {
            return new TaskAsyncOperation<TResult>(Task.Run(Work));
        }

        internal static IAsyncAction Run(Action Work)
        {
            return new TaskAsyncAction(Task.Run(Work));
        }
    }
}

namespace System
{
    using global::Windows.Foundation;

    /// <summary>Lets code await WinRT operations and turn them into Tasks.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source)
        {
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            source.Completed = (info, status) =>
            {
                if (status == AsyncStatus.Canceled)
                    done.TrySetCanceled();
                else if (status == AsyncStatus.Error)
                    done.TrySetException(info.ErrorCode);
                else
                    done.TrySetResult(true);
            };
            return done.Task;
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            TaskCompletionSource<TResult> done = new TaskCompletionSource<TResult>();
            source.Completed = (info, status) =>
            {
                if (status == AsyncStatus.Canceled)
                    done.TrySetCanceled();
                else if (status == AsyncStatus.Error)
                    done.TrySetException(info.ErrorCode);
                else
                    done.TrySetResult(info.GetResults());
            };
            return done.Task;
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}

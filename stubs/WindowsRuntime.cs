// Stand-in for the Windows Runtime APIs that the plug-in calls (App Service connection, async operations,
// ValueSet, the app's local folder); only the called members. A message sent on the stand-in connection
// reaches its own RequestReceived handlers, as the app's message would, and every operation is finished
// before it is handed back.
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus
    {
        Completed
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TResult GetResults();
    }

    internal sealed class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult _result;
        private AsyncOperationCompletedHandler<TResult> _completed;

        public CompletedOperation(TResult result)
        {
            _result = result;
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return _completed; }
            set
            {
                _completed = value;
                value?.Invoke(this, AsyncStatus.Completed);
            }
        }

        public TResult GetResults()
        {
            return _result;
        }
    }
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder();
    }

    public sealed class StorageFolder
    {
        /// <summary>
        /// Every read creates and returns a CommonHelper folder under local application data,
        /// whereas Windows gives the app package's own local data folder.
        /// </summary>
        public string Path => Directory.CreateDirectory(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CommonHelper")).FullName;
    }
}

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppServiceUnavailable
    }

    public enum AppServiceResponseStatus
    {
        Success
    }

    public sealed class AppServiceConnection : IDisposable
    {
        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            var request = new AppServiceRequest(message);
            RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(request));
            return new CompletedOperation<AppServiceResponse>(new AppServiceResponse(request.Response));
        }

        public void Dispose()
        {
            // Disposing raises this connection's own ServiceClosed, whereas Windows raises
            // ServiceClosed when the other end closes the connection.
            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }

    public sealed class AppServiceRequest
    {
        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }

        internal ValueSet Response { get; private set; }

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            Response = message;
            return new CompletedOperation<AppServiceResponseStatus>(AppServiceResponseStatus.Success);
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }
    }

    public sealed class AppServiceResponse
    {
        internal AppServiceResponse(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }
    }

    public sealed class AppServiceClosedEventArgs
    {
    }
}

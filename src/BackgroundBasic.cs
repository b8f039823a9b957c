/*
 * Wraps an AppServiceConnection together with the RSA key pair, and gives entries a base class
 * that copies both keys from it. Handlers are attached straight to the wrapped connection's
 * events, so they live as long as that connection does.
 */
using System;
using Windows.ApplicationModel.AppService;
using Windows.Foundation;

namespace MIRIVO.Bg.BackgroundBasic
{
    public class BgAppServiceConnection
    {
        private readonly AppServiceConnection _connection;

        public BgAppServiceConnection(AppServiceConnection connection, string publicKey, string privateKey)
        {
            _connection = connection;
            PublicKey = publicKey;
            PrivateKey = privateKey;
        }

        public string PublicKey { get; }

        public string PrivateKey { get; }

        public void AddRequestHandler(TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> handler)
        {
            _connection.RequestReceived += handler;
        }

        public void AddCloseConnectionHandler(Action<AppServiceConnectionStatus> handler)
        {
            // The status carried in args is dropped, and every close is reported as
            // AppServiceUnavailable.
            _connection.ServiceClosed += (sender, args) => handler(AppServiceConnectionStatus.AppServiceUnavailable);
        }
    }

    public class BaseEntry
    {
        protected BgAppServiceConnection _connection;
        protected AppServiceConnectionStatus _connectionStatus;
        protected string _publicKey;
        protected string _privateKey;

        public BaseEntry(object initObj)
        {
            // Any object that is not a BgAppServiceConnection throws InvalidCastException here.
            // Null passes the cast and then throws on the next line.
            _connection = (BgAppServiceConnection)initObj;
            _publicKey = _connection.PublicKey;
            _privateKey = _connection.PrivateKey;
        }
    }
}

// Stands in for the phone's Xamarin.Forms platform renderer (Xamarin.Forms.Platform.Android): the
// services Forms asks the platform for (Device.PlatformServices, Device.Info, the system resources,
// the animation ticker). The platform reports itself as Android, the phone it stands in for.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Text
{
    internal sealed class TextPlatformServices : IPlatformServices
    {
        private static readonly HttpClient s_http = new HttpClient();
        private readonly MainThread _main;

        public TextPlatformServices(MainThread main)
        {
            _main = main;
        }

        public bool IsInvokeRequired => !_main.IsCurrent;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => _main.Post(_ => action(), null);

        public Ticker CreateTicker() => new TextTicker(_main);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: case NamedSize.Subtitle: return 16;
                case NamedSize.Large: case NamedSize.Header: return 20;
                case NamedSize.Title: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => s_http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the text platform");

        /// <summary>
        /// On Android the URI is opened in another app; here only a note is printed.
        /// </summary>
        public void OpenUriAction(Uri uri) => TextPlatform.Note("would open " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => _main.StartTimer(interval, callback);

        public void QuitApplication() => TextPlatform.Quit = true;

        /// <summary>
        /// Every native size is a fixed 100 by 20, whereas Android measures the real native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 20));
    }

    internal sealed class TextDeviceInfo : DeviceInfo
    {
        /// <summary>
        /// These screen figures are fixed, while on Android they come from the device's display
        /// metrics.
        /// </summary>
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }

    internal sealed class TextResourcesProvider : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary is returned, so the Device.Styles system styles that Android
        /// provides are absent here.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Drives Forms animations from the main thread, about 60 times a second.</summary>
    internal sealed class TextTicker : Ticker
    {
        private readonly MainThread _main;
        private Timer _timer;
        private int _posted;

        public TextTicker(MainThread main)
        {
            _main = main;
        }

        protected override void EnableTimer()
        {
            _timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref _posted, 1) == 0)
                    _main.Post(__ => { _posted = 0; SendSignals(); }, null);
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Counts the HTTP requests in flight (HttpClient's diagnostic events), so the terminal
    /// waits for them to settle before it prints the page again.</summary>
    internal sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        private static int s_active;

        public static int Active => Volatile.Read(ref s_active);

        public static void Start() => DiagnosticListener.AllListeners.Subscribe(new HttpWatch());

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener")
                listener.Subscribe(this, name => true);
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                Interlocked.Increment(ref s_active);
            else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                Interlocked.Decrement(ref s_active);
        }

        public void OnCompleted() { }

        public void OnError(Exception error) { }
    }
}

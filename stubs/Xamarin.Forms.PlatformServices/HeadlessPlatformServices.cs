// Stand-in for the platform half of Xamarin.Forms (what Forms.Init sets up on a device), so that
// pages and their bindings run in a plain .NET process; the members nothing calls throw.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.PlatformServices
{
    /// <summary>Platform services without a device: the caller's thread is the main thread.</summary>
    public class HeadlessPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => false;

        public OSAppTheme RequestedTheme => throw new NotSupportedException();

        public string RuntimePlatform => "Headless";

        /// <summary>Puts the headless services in Device.PlatformServices.</summary>
        public static void Init()
        {
            Device.PlatformServices = new HeadlessPlatformServices();
        }

        public void BeginInvokeOnMainThread(Action action) => action();

        public Ticker CreateTicker() => throw new NotSupportedException();

        public Assembly[] GetAssemblies() => new Assembly[0];

        public string GetHash(string input) => throw new NotSupportedException();

        public string GetMD5Hash(string input) => throw new NotSupportedException();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotSupportedException();

        public Color GetNamedColor(string name) => throw new NotSupportedException();

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        public void OpenUriAction(Uri uri) => throw new NotSupportedException();

        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();

        public void QuitApplication() => throw new NotSupportedException();

        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();
    }
}

// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, the device's main thread with its timers, and where Application.Properties are kept.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        internal static global::Android.Content.Context Aktivitaet;

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Aktivitaet = activity;
            Device.PlatformServices = new Plattform();
            // The idiom is always Phone in this stub, whereas Xamarin.Forms chooses Phone or
            // Tablet from the device's screen size.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, Systemressourcen>();
            DependencyService.Register<IDeserializer, Eigenschaften>();
            Dialoge.Abonnieren();
            // Exported renderers and [assembly: Dependency] classes of every loaded assembly.
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    // The device's one main thread: runs queued actions in turn, is the SynchronizationContext of
    // the code it runs (so awaits come back to it) and counts the async void methods still running.
    static class Hauptthread
    {
        static readonly BlockingCollection<Action> Warteschlange = new BlockingCollection<Action>();
        static readonly List<Timer> Zeitgeber = new List<Timer>();
        static Thread thread;
        internal static int Generation, Laufend, Ausstehend;

        internal static bool IstHauptthread => Thread.CurrentThread == thread;

        internal static void Post(Action aktion)
        {
            lock (Warteschlange)
                if (thread == null)
                {
                    thread = new Thread(Schleife) { IsBackground = true, Name = "Geraet-Hauptthread" };
                    thread.Start();
                }
            Interlocked.Increment(ref Ausstehend);
            Warteschlange.Add(aktion);
        }

        // A new app session: what the old one queued or timed is dropped.
        internal static void Neustart()
        {
            Interlocked.Increment(ref Generation);
            while (Warteschlange.TryTake(out _))
                Interlocked.Decrement(ref Ausstehend);
            Laufend = 0;
            Post(() => SynchronizationContext.SetSynchronizationContext(new Kontext()));
        }

        static void Schleife()
        {
            SynchronizationContext.SetSynchronizationContext(new Kontext());
            while (true)
            {
                if (Warteschlange.TryTake(out Action aktion, 100))
                {
                    Ausfuehren(aktion);
                    Interlocked.Decrement(ref Ausstehend);
                }
                if (Ausstehend == 0)
                    Ausfuehren(Geraet.Abgleich);
            }
        }

        static void Ausfuehren(Action aktion)
        {
            try { aktion(); }
            catch (Exception e)
            {
                Console.WriteLine("[Crash] " + e);
                DeviceScreen.Errors.Add(e);
            }
        }

        internal static void StartTimer(TimeSpan intervall, Func<bool> rueckruf)
        {
            int generation = Generation;
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (generation == Generation && rueckruf())
                    timer.Change(intervall, Timeout.InfiniteTimeSpan);
                else
                    lock (Zeitgeber) { Zeitgeber.Remove(timer); timer.Dispose(); }
            }));
            lock (Zeitgeber) Zeitgeber.Add(timer);
            timer.Change(intervall, Timeout.InfiniteTimeSpan);
        }

        // The context of one app session: awaits of an earlier session no longer come back.
        class Kontext : SynchronizationContext
        {
            readonly int generation = Generation;

            public override void Post(SendOrPostCallback d, object state)
            {
                if (generation == Generation)
                    Hauptthread.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state) => DeviceScreen.Invoke(() => d(state));

            public override void OperationStarted()
            {
                if (generation == Generation)
                    Interlocked.Increment(ref Laufend);
            }

            public override void OperationCompleted()
            {
                if (generation == Generation)
                    Interlocked.Decrement(ref Laufend);
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    class Plattform : IPlatformServices
    {
        public bool IsInvokeRequired => !Hauptthread.IstHauptthread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Light in this stub; Xamarin.Forms reads the device's night mode setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Hauptthread.Post(action);
        public void StartTimer(TimeSpan interval, Func<bool> callback) => Hauptthread.StartTimer(interval, callback);
        public Ticker CreateTicker() => new Takt();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        public Color GetNamedColor(string name) => Color.Default;
        /// <summary>
        /// Gives a zero size in this stub, whereas Xamarin.Forms measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));

        // Android's text sizes in sp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Caption: return 12;
                case NamedSize.Body:
                case NamedSize.Subtitle: return 16;
                case NamedSize.Title: return 24;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        /// <summary>
        /// These four throw in this stub. In Xamarin.Forms they download the stream, give the app's
        /// isolated storage, open the URI with an intent and finish the activity.
        /// </summary>
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();

        // Animation frames every 16 ms on the main thread.
        class Takt : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => Hauptthread.Post(() => SendSignals()), null, 0, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }

    class Systemressourcen : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    // Application.Properties live in PropertyStore.forms in the device's data folder.
    class Eigenschaften : IDeserializer
    {
        static string Datei => Path.Combine(Environment.GetEnvironmentVariable("GISAPP_DATA"), "PropertyStore.forms");
        static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(Dictionary<string, object>));

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            if (!File.Exists(Datei))
                return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>());
            using (var stream = File.OpenRead(Datei))
                return Task.FromResult((IDictionary<string, object>)Serializer.ReadObject(stream));
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            lock (Serializer)
            {
                using (var stream = File.Create(Datei + ".tmp"))
                    Serializer.WriteObject(stream, new Dictionary<string, object>(properties));
                File.Move(Datei + ".tmp", Datei, true);
            }
            return Task.CompletedTask;
        }
    }
}

/*
 * Runs a Bluetooth LE GATT peripheral on Linux through BlueZ over the system D-Bus. It publishes
 * one service with three characteristics and an LE advertisement, so a client can connect, write
 * text messages and receive notifications. StartAsync finds an adapter and powers it, builds the
 * GattApplication → GattService → GattCharacteristic object tree, exports each object on the
 * connection, then asks BlueZ to register the application and an advertisement, trying several
 * advertisement shapes in turn. Writes from BlueZ reach OnWriteAsync, which raises PayloadReceived
 * with a shared ClientPipe; that pipe's sends come back through SendNotify. Shared state sits
 * behind one lock, a timer pushes keepalives on the Session characteristic, and Stop unregisters
 * everything and drops the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tmds.DBus;
using VGamepad.Core.Net;

namespace VGamepad.Server.Bluetooth
{
    /// <summary>
    /// BLE peripheral that the iOS app scans for (CoreBluetooth) and connects to.
    /// Exposes one GATT Service with:
    ///   Session      - WRITE (phone -> server)
    ///                - NOTIFY (server -> phone): session reply on subscribe, then status payloads
    ///   Input        - WRITE / WRITE-WITHOUT-RESPONSE (phone -> server): controller frames
    ///   Feedback     - READ + NOTIFY (server -> phone): "Shock" feedback payloads when subscribed
    /// </summary>
    public sealed class BluetoothBleGattHost : IDisposable
    {
        /// <summary>
        /// All four UUIDs go to BlueZ as lowercase hyphenated strings ("D" format), both in
        /// characteristic properties and in the advertisement.
        /// </summary>
        public static readonly Guid ServiceUuid  = Guid.Parse("a8f1c2d3-4b5e-6789-abcd-ef0123456790");
        public static readonly Guid SessionUuid  = Guid.Parse("a8f1c2d3-4b5e-6789-abcd-ef0123456791");
        public static readonly Guid InputUuid    = Guid.Parse("a8f1c2d3-4b5e-6789-abcd-ef0123456792");
        public static readonly Guid FeedbackUuid = Guid.Parse("a8f1c2d3-4b5e-6789-abcd-ef0123456793");

        /// <summary>
        /// Raised after a client subscribes to Session notifications, once the session reply has
        /// been sent; exceptions thrown by handlers are swallowed.
        /// </summary>
        public event Action<ClientPipe> ClientReady;
        /// <summary>
        /// Receives the NUL-trimmed ASCII text of every non-empty write to Session or Input, along
        /// with the single shared pipe; the handler cannot tell which characteristic was written.
        /// </summary>
        public event Action<string, ClientPipe> PayloadReceived;
        /// <summary>
        /// Optional sink for progress messages; when null nothing is logged.
        /// </summary>
        public Action<string> Log { get; set; }

        /// <summary>
        /// True only from the end of a successful StartAsync until Stop.
        /// </summary>
        public bool IsRunning { get { lock (_gate) return _started; } }

        /// <summary>
        /// getPassword is not called here; it is called each time a client subscribes to Session
        /// notifications. A call while already started returns without doing anything.
        /// </summary>
        public async Task StartAsync(Func<string> getPassword, CancellationToken ct = default)
        {
            if (getPassword == null) throw new ArgumentNullException(nameof(getPassword));
            if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("BLE GATT host requires Linux BlueZ.");
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(BluetoothBleGattHost));
                if (_started) return;
            }
            _getPassword = getPassword;

            // bluetoothd lives on the system bus, so the session bus would not reach it.
            var conn = new Connection(Address.System);
            try
            {
                await conn.ConnectAsync().ConfigureAwait(false);

                var adapterPath = await FindAdapterAsync(conn).ConfigureAwait(false);
                await EnsureAdapterPoweredAsync(conn, adapterPath).ConfigureAwait(false);

                // Unique object paths per host instance.
                string appId = Guid.NewGuid().ToString("N")[..8];
                var appPath = new ObjectPath("/garvarix/vgamepad/" + appId);
                var app = new GattApplication(appPath);

                // The first service gets the path appPath + "/service0", and its characteristics
                // get "/char0", "/char1" and "/char2" in the order they are added below.
                var service = app.AddService(new GattService1Properties
                {
                    UUID = ServiceUuid.ToString("D").ToLowerInvariant(),
                    Primary = true
                });

                // Session uses OnWriteAsync for writes and OnSessionStartNotifyAsync for
                // subscriptions. Its stop-notify callback does nothing, but StopNotifyAsync still
                // clears the Notifying flag.
                var session = service.AddCharacteristic(
                    new GattCharacteristic1Properties
                    {
                        UUID = SessionUuid.ToString("D").ToLowerInvariant(),
                        Flags = new[] { "read", "write", "write-without-response", "notify" }
                    },
                    OnWriteAsync,
                    OnSessionStartNotifyAsync,
                    () => Task.CompletedTask);

                // Input has no notify callbacks. If BlueZ calls StartNotify or StopNotify anyway,
                // only the flag changes.
                var input = service.AddCharacteristic(
                    new GattCharacteristic1Properties
                    {
                        UUID = InputUuid.ToString("D").ToLowerInvariant(),
                        Flags = new[] { "write", "write-without-response" }
                    },
                    OnWriteAsync,
                    onStartNotify: null,
                    onStopNotify: null);

                // Feedback has no write callback. Its subscribe callbacks do nothing; SendNotify
                // reads its IsNotifying flag instead.
                var feedback = service.AddCharacteristic(
                    new GattCharacteristic1Properties
                    {
                        UUID = FeedbackUuid.ToString("D").ToLowerInvariant(),
                        Flags = new[] { "read", "notify" }
                    },
                    onWrite: null,
                    onStartNotify: () => Task.CompletedTask,
                    onStopNotify: () => Task.CompletedTask);

                // Every object must be exported before RegisterApplicationAsync. BlueZ then calls
                // GetManagedObjects on appPath and talks to each path listed there.
                await conn.RegisterObjectAsync(app).ConfigureAwait(false);
                await conn.RegisterObjectAsync(service).ConfigureAwait(false);
                await conn.RegisterObjectAsync(session).ConfigureAwait(false);
                await conn.RegisterObjectAsync(input).ConfigureAwait(false);
                await conn.RegisterObjectAsync(feedback).ConfigureAwait(false);

                Log?.Invoke($"BLE: using adapter {adapterPath}");
                // BlueZ's GattManager1 lives on the adapter object, so the proxy targets
                // adapterPath.
                var gattManager = conn.CreateProxy<IGattManager1>("org.bluez", adapterPath);
                await gattManager.RegisterApplicationAsync(appPath, new Dictionary<string, object>()).ConfigureAwait(false);
                Log?.Invoke($"BLE: GATT application registered at {appPath} (service {ServiceUuid})");

                // The advertisement sits under the same per-instance segment as the application,
                // so a matching call in Stop can remove it.
                var advPath = new ObjectPath("/garvarix/vgamepad/" + appId + "/advertisement");

                ILEAdvertisingManager1 advManager = conn.CreateProxy<ILEAdvertisingManager1>("org.bluez", adapterPath);
                await RegisterAdvertisementWithFallbackAsync(conn, advManager, advPath, ServiceUuid.ToString("D").ToLowerInvariant()).ConfigureAwait(false);
                // CountActiveInstancesAsync returns 1 when the property cannot be read, so this
                // count is not proof that an instance is on air.
                Log?.Invoke("BLE: advertisement on air (" + await CountActiveInstancesAsync(advManager).ConfigureAwait(false) + " active instance(s))");


                // State is published only after every BlueZ call above has succeeded. Until then,
                // OnWriteAsync and OnSessionStartNotifyAsync see _pipe as null and ignore incoming
                // traffic.
                lock (_gate)
                {
                    _connection = conn;
                    _adapterPath = adapterPath;
                    _appPath = appPath;
                    _advPath = advPath;
                    _sessionChar = session;
                    _inputChar = input;
                    _feedbackChar = feedback;
                    // The pipe is given SendNotify as its send path, so anything a consumer sends
                    // is routed to Feedback or Session.
                    _pipe = new ClientPipe(SendNotify);
                    _started = true;
                    _keepaliveTimer?.Dispose();
                    // The keepalive fires every 1500 ms, starting 1500 ms after start.
                    _keepaliveTimer = new Timer(SendKeepalive, null, dueTime: 1500, period: 1500);
                }
            }
            catch
            {
                // Disposing the connection drops every object exported on it. The fields were
                // never set, so IsRunning stays false and StartAsync can be called again.
                conn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Tries a few shapes of the advertisement, falling back to the next when BlueZ rejects one
        /// or puts no instance on air. Manufacturer data uses Company ID 0xFFFF.
        /// </summary>
        private static async Task RegisterAdvertisementWithFallbackAsync(Connection connection,
            ILEAdvertisingManager1 advManager, ObjectPath advPath, string serviceUuid)
        {
            // The three shapes are tried in order: service UUID plus manufacturer data, then
            // service UUID alone, then manufacturer data alone. The first shape that BlueZ accepts
            // and puts on air wins.
            var attempts = new[]
            {
                new AdvertisementSpec
                {
                    Type = "peripheral",
                    ServiceUUIDs = new[] { serviceUuid },
                    ManufacturerData = new Dictionary<ushort, object>
                        { { LeAdvertisement.VGamepadMfrId, LeAdvertisement.VGamepadMfrPayload } }
                },
                new AdvertisementSpec
                {
                    Type = "peripheral",
                    ServiceUUIDs = new[] { serviceUuid }
                },
                new AdvertisementSpec
                {
                    Type = "peripheral",
                    ManufacturerData = new Dictionary<ushort, object>
                        { { LeAdvertisement.VGamepadMfrId, LeAdvertisement.VGamepadMfrPayload } }
                },
            };

            // Keeps the most recent failure so the final error can carry its message and inner
            // exception.
            Exception last = null;
            foreach (var spec in attempts)
            {
                // Stays null if construction throws, so the cleanup below only unexports an object
                // that was actually created.
                LeAdvertisement adv = null;
                try
                {
                    // Every attempt reuses advPath, so the object from a failed attempt must be
                    // unexported in the catch before the next attempt can export at the same path.
                    adv = new LeAdvertisement(advPath, spec);
                    await connection.RegisterObjectAsync(adv).ConfigureAwait(false);
                    await advManager.RegisterAdvertisementAsync(advPath, new Dictionary<string, object>()).ConfigureAwait(false);

                    // Some bluetoothd builds return success but never put an instance on the air.
                    int active = await CountActiveInstancesAsync(advManager).ConfigureAwait(false);
                    // An explicit zero is turned into an exception so that the catch below tears
                    // this shape down and the loop moves on.
                    if (active == 0)
                    {
                        throw new InvalidOperationException(
                            "BlueZ accepted the advertisement but ActiveInstances is 0.");
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Cleanup runs in reverse order: first unregister from BlueZ, which fails
                    // harmlessly if registration never happened, then unexport the object. Each
                    // step ignores its own failure.
                    last = ex;
                    try
                    {
                        await advManager.UnregisterAdvertisementAsync(advPath).ConfigureAwait(false);
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        if (adv != null) connection.UnregisterObject(adv);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            // Reached only after all three shapes have failed; the message ends with the last
            // failure's text.
            throw new InvalidOperationException(
                "BlueZ would not put the VGamepad advertisement on air. " +
                "Check: bluetoothctl show (Powered/Discoverable), and that the adapter supports LE peripheral mode. " +
                last?.Message, last);
        }

        /// <summary>
        /// Reads BlueZ's ActiveInstances property. A byte, int or uint value is returned as an int;
        /// any other type, or a failed read, counts as 1. As a result, only an explicit zero makes
        /// the fallback loop reject a shape.
        /// </summary>
        private static async Task<int> CountActiveInstancesAsync(ILEAdvertisingManager1 advManager)
        {
            try
            {
                var v = await advManager.GetAsync("ActiveInstances").ConfigureAwait(false);
                return v switch
                {
                    byte b => b,
                    int i => i,
                    uint u => (int)u,
                    _ => 1,
                };
            }
            catch
            {
                return 1; // Property missing on older bluetoothd builds; success of RegisterAdvertisement is the best signal we have.
            }
        }

        /// <summary>
        /// Routes outgoing bytes. Null or empty data is dropped. Data whose ASCII text starts with
        /// "Shock" goes to Feedback if Feedback is subscribed; all other data goes to Session. For
        /// example, "Shock:5" goes to Feedback while Feedback is subscribed, and to Session
        /// otherwise. Notify on Session does nothing if no client is subscribed.
        /// </summary>
        private void SendNotify(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            GattCharacteristic sessionChar, feedbackChar;
            // The characteristics are copied under the lock and notified outside it, so the D-Bus
            // signal is not emitted while _gate is held.
            lock (_gate) { sessionChar = _sessionChar; feedbackChar = _feedbackChar; }
            bool shock = false;
            try
            {
                // ASCII decoding replaces non-ASCII bytes instead of throwing, so binary data
                // simply fails the prefix test.
                string s = Encoding.ASCII.GetString(data);
                shock = s.StartsWith("Shock", StringComparison.Ordinal);
            }
            catch
            {
            }
            if (shock && feedbackChar != null && feedbackChar.IsNotifying)
            {
                feedbackChar.Notify(data);
            }
            else
            {
                sessionChar?.Notify(data);
            }
        }

        /// <summary>
        /// Light traffic while connected so the link is not dropped when idle.
        /// </summary>
        private void SendKeepalive(object state)
        {
            // Runs on a thread-pool timer thread. It sends one space byte on Session only while
            // the host is started and Session is subscribed. Every exception is swallowed, because
            // an unhandled exception in a timer callback would end the process.
            try
            {
                GattCharacteristic sessionChar;
                lock (_gate)
                {
                    // Stop clears _started before it disposes the timer, so a callback that is
                    // already running exits here.
                    if (!_started) return;
                    sessionChar = _sessionChar;
                }
                if (sessionChar == null || !sessionChar.IsNotifying) return;
                sessionChar.Notify(KeepaliveBytes);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after StartNotifyAsync has set Notifying, so this Notify is not dropped. The
        /// session reply is the ASCII bytes of getPassword's result (empty if that result is null),
        /// and ClientReady is raised only after the reply has been sent.
        /// </summary>
        private Task OnSessionStartNotifyAsync()
        {
            ClientPipe pipe;
            lock (_gate) pipe = _pipe;
            if (pipe == null) return Task.CompletedTask;

            string pass = _getPassword?.Invoke() ?? "";
            var payload = Encoding.ASCII.GetBytes(pass);
            // An empty password still emits an empty Value notification, whereas SendNotify drops
            // empty data.
            _sessionChar?.Notify(payload.Length == 0 ? Array.Empty<byte>() : payload);
            try { ClientReady?.Invoke(pipe); } catch { }
            return Task.CompletedTask;
        }

        private Task OnWriteAsync(byte[] value, IDictionary<string, object> options)
        {
            ClientPipe pipe;
            lock (_gate) pipe = _pipe;
            // Writes that arrive before StartAsync finishes, or after Stop, are dropped because
            // _pipe is null.
            if (pipe == null || value == null || value.Length == 0) return Task.CompletedTask;

            // Trailing NUL padding is removed; for example, bytes 'A','B',0,0 become "AB". A write
            // made only of NULs becomes empty and is dropped on the next line.
            string msg = Encoding.ASCII.GetString(value).TrimEnd('\0');
            if (string.IsNullOrEmpty(msg)) return Task.CompletedTask;

            // Handler exceptions are swallowed so that BlueZ's WriteValue call still completes
            // normally.
            try { PayloadReceived?.Invoke(msg, pipe); } catch { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the first managed object that exposes both GATT and LE advertising manager
        /// interfaces. With several adapters, the dictionary's enumeration order decides which one
        /// is used.
        /// </summary>
        private static async Task<ObjectPath> FindAdapterAsync(Connection connection)
        {
            var objectManager = connection.CreateProxy<IObjectManager>("org.bluez", ObjectPath.Root);
            var objects = await objectManager.GetManagedObjectsAsync().ConfigureAwait(false);
            foreach (var kv in objects)
            {
                var ifaces = kv.Value;
                if (ifaces.ContainsKey("org.bluez.GattManager1") && ifaces.ContainsKey("org.bluez.LEAdvertisingManager1"))
                {
                    return kv.Key;
                }
            }
            throw new InvalidOperationException(
                "No BlueZ adapter with GattManager1 + LEAdvertisingManager1 found. Is bluetoothd running?");
        }

        /// <summary>
        /// Always (best-effort) enable Powered / Discoverable / Pairable.
        /// A headless setup may come up with the adapter Powered=false; BlueZ then rejects
        /// RegisterAdvertisement.
        /// </summary>
        private static async Task EnsureAdapterPoweredAsync(Connection connection, ObjectPath adapterPath)
        {
            var adapter = connection.CreateProxy<IAdapter1>("org.bluez", adapterPath);
            try
            {
                // Powered is set only when it reads false. If the read itself fails, the catch
                // sets it without checking.
                var current = await adapter.GetAsync("Powered").ConfigureAwait(false);
                if (current is bool on && !on)
                {
                    await adapter.SetAsync("Powered", true).ConfigureAwait(false);
                }
            }
            catch
            {
                try { await adapter.SetAsync("Powered", true).ConfigureAwait(false); } catch { }
            }
            // Discoverable and Pairable are each attempted separately, and failures are ignored,
            // so a refusal of one still leaves the other attempted.
            try { await adapter.SetAsync("Discoverable", true).ConfigureAwait(false); } catch { }
            try { await adapter.SetAsync("Pairable", true).ConfigureAwait(false); } catch { }
        }

        public void Stop()
        {
            Connection connection;
            ObjectPath adapterPath, appPath, advPath;
            Timer keepTimer;
            // All references are cleared under the lock before any teardown. A second Stop returns
            // at the check, and callbacks that run after this point find _pipe null or _started
            // false.
            lock (_gate)
            {
                if (!_started) return;
                _started = false;
                connection = _connection;
                adapterPath = _adapterPath;
                appPath = _appPath;
                advPath = _advPath;
                keepTimer = _keepaliveTimer;
                _keepaliveTimer = null;
                _connection = null;
                _sessionChar = _inputChar = _feedbackChar = null;
                _pipe = null;
            }

            // A timer callback that is already in flight may still run, but it exits on _started.
            try { keepTimer?.Dispose(); } catch { }
            if (connection == null) return;
            try
            {
                // These are blocking waits on async D-Bus calls. The advertisement is removed
                // before the application, and each step ignores its own failure so the later steps
                // still run.
                connection.CreateProxy<ILEAdvertisingManager1>("org.bluez", adapterPath)
                    .UnregisterAdvertisementAsync(advPath).GetAwaiter().GetResult();
            }
            catch { }
            try
            {
                connection.CreateProxy<IGattManager1>("org.bluez", adapterPath)
                    .UnregisterApplicationAsync(appPath).GetAwaiter().GetResult();
            }
            catch { }
            // Disposing the connection also unexports the application, service, characteristic and
            // advertisement objects.
            try { connection.Dispose(); } catch { }
        }

        public void Dispose()
        {
            // _disposed is set under the lock before teardown, so any later StartAsync throws
            // ObjectDisposedException.
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            Stop();
        }

        /// <summary>
        /// Guards the _started and _disposed flags and every reference that StartAsync publishes
        /// and Stop clears.
        /// </summary>
        private readonly object _gate = new object();
        private Connection _connection;
        private ObjectPath _adapterPath;
        private ObjectPath _appPath;
        private ObjectPath _advPath;
        private GattCharacteristic _sessionChar;
        private GattCharacteristic _inputChar;
        private GattCharacteristic _feedbackChar;
        private ClientPipe _pipe;
        private Timer _keepaliveTimer;
        private Func<string> _getPassword;
        private bool _started;
        private bool _disposed;

        /// <summary>
        /// The keepalive payload is a single ASCII space byte.
        /// </summary>
        private static readonly byte[] KeepaliveBytes = Encoding.ASCII.GetBytes(" ");
    }

    /// <summary>
    /// Client proxy for the adapter; Tmds.DBus maps GetAsync and SetAsync to the standard D-Bus
    /// properties calls for org.bluez.Adapter1.
    /// </summary>
    [DBusInterface("org.bluez.Adapter1")]
    interface IAdapter1 : IDBusObject
    {
        Task<object> GetAsync(string prop);
        Task<Adapter1Properties> GetAllAsync();
        Task SetAsync(string prop, object val);
        Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
    }

    /// <summary>
    /// [Dictionary] makes Tmds.DBus marshal the class as a string-to-variant map keyed by property
    /// name.
    /// </summary>
    [Dictionary]
    class Adapter1Properties
    {
        public bool Powered { get; set; }
        public bool Discoverable { get; set; }
        public string Address { get; set; } = "";
        public string Alias { get; set; } = "";
    }

    /// <summary>
    /// AddCharacteristic rewrites Characteristics each time, so GetAllAsync reports the current
    /// child paths.
    /// </summary>
    [Dictionary]
    class GattService1Properties
    {
        public string UUID { get; set; } = "";
        public bool Primary { get; set; } = true;
        public ObjectPath[] Characteristics { get; set; } = Array.Empty<ObjectPath>();
    }

    /// <summary>
    /// Besides describing a characteristic, this object holds its live Value and Notifying state,
    /// which GattCharacteristic reads and mutates.
    /// </summary>
    [Dictionary]
    class GattCharacteristic1Properties
    {
        public ObjectPath Service { get; set; }
        public string UUID { get; set; } = "";
        public byte[] Value { get; set; } = Array.Empty<byte>();
        public bool Notifying { get; set; }
        public string[] Flags { get; set; } = Array.Empty<string>();
        public ObjectPath[] Descriptors { get; set; } = Array.Empty<ObjectPath>();
    }

    /// <summary>
    /// A null or empty ServiceUUIDs or ManufacturerData is left out of the advertisement entirely.
    /// </summary>
    sealed class AdvertisementSpec
    {
        public string Type { get; init; } = "peripheral";
        public string[] ServiceUUIDs { get; init; }
        public IDictionary<ushort, object> ManufacturerData { get; init; }
    }

    /// <summary>
    /// Exported at the application path as an object manager; BlueZ uses GetManagedObjectsAsync to
    /// discover the service and characteristics it must serve.
    /// </summary>
    sealed class GattApplication : IObjectManager, IDBusObject
    {
        public GattApplication(ObjectPath objectPath) { ObjectPath = objectPath; }
        public ObjectPath ObjectPath { get; }

        public GattService AddService(GattService1Properties props)
        {
            // Paths are numbered by the current count, so the first service is ".../service0".
            var path = new ObjectPath(ObjectPath + "/service" + _services.Count);
            var svc = new GattService(path, props);
            _services.Add(svc);
            return svc;
        }

        /// <summary>
        /// Builds a fresh flat map on each call, from every service path and every characteristic
        /// path to their interface-to-properties maps. The application's own path is not included.
        /// </summary>
        public Task<IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>> GetManagedObjectsAsync()
        {
            var result = new Dictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>();
            foreach (var svc in _services)
            {
                result[svc.ObjectPath] = svc.GetManagedProperties();
                foreach (var ch in svc.Characteristics)
                    result[ch.ObjectPath] = ch.GetManagedProperties();
            }
            return Task.FromResult<IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>>(result);
        }

        private readonly List<GattService> _services = new List<GattService>();
    }

    /// <summary>
    /// Exported service object; it answers property reads from _props and its current
    /// characteristic list.
    /// </summary>
    sealed class GattService : IGattService1, IDBusObject
    {
        private readonly GattService1Properties _props;

        public GattService(ObjectPath objectPath, GattService1Properties props) { ObjectPath = objectPath; _props = props; }
        public ObjectPath ObjectPath { get; }
        public List<GattCharacteristic> Characteristics { get; } = new List<GattCharacteristic>();

        public GattCharacteristic AddCharacteristic(GattCharacteristic1Properties props, Func<byte[], IDictionary<string, object>, Task> onWrite, Func<Task> onStartNotify, Func<Task> onStopNotify)
        {
            // The back-reference to the service is set before the characteristic captures props,
            // so its managed properties name the right parent.
            props.Service = ObjectPath;
            var path = new ObjectPath(ObjectPath + "/char" + Characteristics.Count);
            var ch = new GattCharacteristic(path, props, onWrite, onStartNotify, onStopNotify);
            Characteristics.Add(ch);
            // Keeps the stored property in step with the list that GetManagedProperties and
            // ReadProp compute on the fly.
            _props.Characteristics = Characteristics.Select(c => c.ObjectPath).ToArray();
            return ch;
        }

        public IDictionary<string, IDictionary<string, object>> GetManagedProperties()
        {
            return new Dictionary<string, IDictionary<string, object>>
            {
                ["org.bluez.GattService1"] = new Dictionary<string, object>
                {
                    ["UUID"] = _props.UUID,
                    ["Primary"] = _props.Primary,
                    ["Characteristics"] = Characteristics.Select(c => c.ObjectPath).ToArray()
                }
            };
        }

        public Task<object> GetAsync(string prop) => Task.FromResult(ReadProp(prop));
        public Task<GattService1Properties> GetAllAsync() => Task.FromResult(_props);
        /// <summary>
        /// Property writes are accepted and ignored.
        /// </summary>
        public Task SetAsync(string prop, object val) => Task.CompletedTask;
        public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler) => SignalWatcher.AddAsync(this, nameof(OnPropertiesChanged), handler);
        public event Action<PropertyChanges> OnPropertiesChanged;

        /// <summary>
        /// Throws ArgumentException for any property name not listed.
        /// </summary>
        private object ReadProp(string prop) => prop switch
        {
            "UUID" => _props.UUID,
            "Primary" => _props.Primary,
            "Characteristics" => Characteristics.Select(c => c.ObjectPath).ToArray(),
            _ => throw new ArgumentException(prop)
        };
    }

    /// <summary>
    /// Exported characteristic. Writes from BlueZ are stored and forwarded to a callback, and
    /// outgoing data goes out as PropertiesChanged signals on Value.
    /// </summary>
    sealed class GattCharacteristic : IGattCharacteristic1, IDBusObject
    {
        private readonly GattCharacteristic1Properties _props;
        private readonly Func<byte[], IDictionary<string, object>, Task> _onWrite;
        private readonly Func<Task> _onStartNotify;
        private readonly Func<Task> _onStopNotify;

        public GattCharacteristic(ObjectPath objectPath, GattCharacteristic1Properties props, Func<byte[], IDictionary<string, object>, Task> onWrite, Func<Task> onStartNotify, Func<Task> onStopNotify)
        {
            ObjectPath = objectPath; _props = props; _onWrite = onWrite; _onStartNotify = onStartNotify; _onStopNotify = onStopNotify;
        }
        public ObjectPath ObjectPath { get; }
        /// <summary>
        /// Reflects the last StartNotify or StopNotify call from BlueZ.
        /// </summary>
        public bool IsNotifying => _props.Notifying;

        /// <summary>
        /// Value and Notifying are left out of this map; they are served through GetAsync and
        /// GetAllAsync and announced by Emit.
        /// </summary>
        public IDictionary<string, IDictionary<string, object>> GetManagedProperties()
        {
            return new Dictionary<string, IDictionary<string, object>>
            {
                ["org.bluez.GattCharacteristic1"] = new Dictionary<string, object>
                {
                    ["UUID"] = _props.UUID,
                    ["Service"] = _props.Service,
                    ["Flags"] = _props.Flags,
                    ["Descriptors"] = _props.Descriptors
                }
            };
        }

        /// <summary>
        /// Returns the last written or notified value, or an empty array if there is none.
        /// </summary>
        public Task<byte[]> ReadValueAsync(IDictionary<string, object> options) => Task.FromResult(_props.Value ?? Array.Empty<byte>());

        public async Task WriteValueAsync(byte[] value, IDictionary<string, object> options)
        {
            // The value is stored before the callback runs, so a later read returns it; a null
            // write is stored as an empty array.
            _props.Value = value ?? Array.Empty<byte>();
            if (_onWrite != null)
                await _onWrite(_props.Value, options ?? new Dictionary<string, object>()).ConfigureAwait(false);
        }

        public async Task StartNotifyAsync()
        {
            // The flag is set before the callback, so a Notify issued inside the callback passes
            // the subscription check.
            _props.Notifying = true;
            Emit(nameof(GattCharacteristic1Properties.Notifying), true);
            if (_onStartNotify != null) await _onStartNotify().ConfigureAwait(false);
        }

        public async Task StopNotifyAsync()
        {
            _props.Notifying = false;
            Emit(nameof(GattCharacteristic1Properties.Notifying), false);
            if (_onStopNotify != null) await _onStopNotify().ConfigureAwait(false);
        }

        public void Notify(byte[] data)
        {
            // Nothing is sent unless a client is subscribed. Otherwise the value is stored and a
            // Value change is emitted, which BlueZ forwards as a notification.
            if (!_props.Notifying || data == null) return;
            _props.Value = data;
            Emit(nameof(GattCharacteristic1Properties.Value), data);
        }

        public Task<object> GetAsync(string prop) => Task.FromResult(ReadProp(prop));
        public Task<GattCharacteristic1Properties> GetAllAsync() => Task.FromResult(_props);
        public Task SetAsync(string prop, object val) => Task.CompletedTask;
        public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler) => SignalWatcher.AddAsync(this, nameof(OnPropertiesChanged), handler);
        public event Action<PropertyChanges> OnPropertiesChanged;

        /// <summary>
        /// Each emission carries exactly one changed property.
        /// </summary>
        private void Emit(string name, object value) => OnPropertiesChanged?.Invoke(PropertyChanges.ForProperty(name, value));

        private object ReadProp(string prop) => prop switch
        {
            "UUID" => _props.UUID,
            "Service" => _props.Service,
            "Value" => _props.Value ?? Array.Empty<byte>(),
            "Notifying" => _props.Notifying,
            "Flags" => _props.Flags,
            "Descriptors" => _props.Descriptors,
            _ => throw new ArgumentException(prop)
        };
    }

    sealed class LeAdvertisement : ILEAdvertisement1, IDBusObject
    {
        /// <summary>
        /// Used as the ManufacturerData key in the first and third advertisement attempts.
        /// </summary>
        public const ushort VGamepadMfrId = 0xFFFF;
        public static readonly byte[] VGamepadMfrPayload = new byte[] { (byte)'V', (byte)'G', (byte)'P', (byte)'D' };

        private readonly AdvertisementSpec _spec;
        private readonly IDictionary<string, object> _all;

        public LeAdvertisement(ObjectPath objectPath, AdvertisementSpec spec)
        {
            ObjectPath = objectPath;
            _spec = spec;
            // The map always holds Type; optional keys are added only when non-empty, so BlueZ
            // never receives an empty array or map.
            _all = new Dictionary<string, object>
            {
                ["Type"] = spec.Type,
            };
            if (spec.ServiceUUIDs != null && spec.ServiceUUIDs.Length > 0)
                _all["ServiceUUIDs"] = spec.ServiceUUIDs;
            if (spec.ManufacturerData != null && spec.ManufacturerData.Count > 0)
                _all["ManufacturerData"] = spec.ManufacturerData;
        }

        public ObjectPath ObjectPath { get; }
        /// <summary>
        /// BlueZ calls Release when it drops the advertisement; nothing needs freeing here.
        /// </summary>
        public Task ReleaseAsync() => Task.CompletedTask;
        /// <summary>
        /// A property that this shape omits, such as ServiceUUIDs in the third attempt, makes the
        /// lookup throw KeyNotFoundException.
        /// </summary>
        public Task<object> GetAsync(string prop) => Task.FromResult(_all[prop]);
        public Task<IDictionary<string, object>> GetAllAsync() => Task.FromResult(_all);
        public Task SetAsync(string prop, object val) => Task.CompletedTask;
        public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler) => SignalWatcher.AddAsync(this, nameof(OnPropertiesChanged), handler);
        public event Action<PropertyChanges> OnPropertiesChanged;
    }
}

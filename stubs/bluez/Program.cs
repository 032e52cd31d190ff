// Stands in for BlueZ (bluetoothd with one LE adapter, hci0) and for the phone that connects to the
// server's GATT service, where no Bluetooth can run. It owns org.bluez on the bus named by
// DBUS_SYSTEM_BUS_ADDRESS (a private one from `dbus-daemon --session --print-address`). Once an
// application and an advertisement are registered it plays the phone: it turns on notifications of
// the Session and Feedback characteristics, prints every notified value, and writes each line read
// on standard input to the Input characteristic.
using System.Collections;
using System.Text;
using Tmds.DBus;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo(Connection.DynamicAssemblyName)]

var conn = new Connection(Address.System);
var info = await conn.ConnectAsync();
var adapter = new Adapter(conn, info.LocalName);
await conn.RegisterObjectsAsync(new IDBusObject[] { new Root(adapter), adapter });
await conn.RegisterServiceAsync("org.bluez");
Console.WriteLine("org.bluez ready: adapter /org/bluez/hci0");

var input = await adapter.PhoneInput.Task;
// Replies resume on the connection's reader, so standard input is read elsewhere.
while (await Task.Run(Console.ReadLine) is { } line)
    await input.WriteValueAsync(Encoding.ASCII.GetBytes(line), new Dictionary<string, object>());
await Task.Delay(-1);

[DBusInterface("org.freedesktop.DBus.ObjectManager")]
interface IObjectManager : IDBusObject
{
    Task<IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>> GetManagedObjectsAsync();
}

[DBusInterface("org.bluez.Adapter1")]
interface IAdapter1 : IDBusObject
{
    Task<object> GetAsync(string prop);
    Task SetAsync(string prop, object val);
}

[DBusInterface("org.bluez.GattManager1")]
interface IGattManager1 : IDBusObject
{
    Task RegisterApplicationAsync(ObjectPath application, IDictionary<string, object> options);
    Task UnregisterApplicationAsync(ObjectPath application);
}

[DBusInterface("org.bluez.LEAdvertisingManager1")]
interface ILEAdvertisingManager1 : IDBusObject
{
    Task RegisterAdvertisementAsync(ObjectPath advertisement, IDictionary<string, object> options);
    Task UnregisterAdvertisementAsync(ObjectPath advertisement);
    Task<object> GetAsync(string prop);
}

[DBusInterface("org.bluez.LEAdvertisement1")]
interface ILEAdvertisement1 : IDBusObject
{
    Task<IDictionary<string, object>> GetAllAsync();
}

[DBusInterface("org.bluez.GattCharacteristic1")]
interface IGattCharacteristic1 : IDBusObject
{
    Task WriteValueAsync(byte[] value, IDictionary<string, object> options);
    Task StartNotifyAsync();
    Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

sealed class Root(Adapter adapter) : IObjectManager
{
    public ObjectPath ObjectPath => ObjectPath.Root;

    public Task<IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>> GetManagedObjectsAsync() =>
        Task.FromResult<IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>>(
            new Dictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>
            {
                [adapter.ObjectPath] = new Dictionary<string, IDictionary<string, object>>
                {
                    ["org.bluez.Adapter1"] = adapter.Props,
                    ["org.bluez.GattManager1"] = new Dictionary<string, object>(),
                    ["org.bluez.LEAdvertisingManager1"] = adapter.AdvertisingProps(),
                }
            });
}

sealed class Adapter(Connection conn, string? self) : IAdapter1, IGattManager1, ILEAdvertisingManager1
{
    public ObjectPath ObjectPath => new("/org/bluez/hci0");
    public readonly Dictionary<string, object> Props = new()
    {
        ["Address"] = "00:00:00:00:00:01", ["Powered"] = false, ["Discoverable"] = false, ["Pairable"] = false,
    };
    public readonly TaskCompletionSource<IGattCharacteristic1> PhoneInput = new();
    readonly HashSet<ObjectPath> _apps = new(), _ads = new();
    IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>? _gatt;

    public Task<object> GetAsync(string prop)
    {
        var all = prop == "ActiveInstances" ? AdvertisingProps() : Props;
        return all.TryGetValue(prop, out var v) ? Task.FromResult(v) : throw new DBusException("org.bluez.Error.InvalidArguments", prop);
    }

    public Task SetAsync(string prop, object val)
    {
        if (prop is not ("Powered" or "Discoverable" or "Pairable"))
            throw new DBusException("org.bluez.Error.InvalidArguments", prop);
        Props[prop] = val;
        Console.WriteLine($"Adapter1.{prop} = {val}");
        return Task.CompletedTask;
    }

    public Dictionary<string, object> AdvertisingProps() => new() { ["ActiveInstances"] = (byte)_ads.Count };

    public async Task RegisterApplicationAsync(ObjectPath application, IDictionary<string, object> options)
    {
        var (owner, objects) = await FindOwnerAsync<IObjectManager, IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>>(
            application, p => p.GetManagedObjectsAsync());
        _apps.Add(application);
        Console.WriteLine($"GATT application {application} from {owner}");
        foreach (var (path, ifaces) in objects.OrderBy(o => o.Key.ToString()))
            foreach (var (iface, props) in ifaces)
                Console.WriteLine($"  {iface} {path}: UUID {props["UUID"]}" + (props.TryGetValue("Flags", out var f) ? $" Flags {Show(f)}" : ""));
        StartPhone(owner, objects);
    }

    public Task UnregisterApplicationAsync(ObjectPath application)
    {
        if (!_apps.Remove(application))
            throw new DBusException("org.bluez.Error.DoesNotExist", application.ToString());
        Console.WriteLine($"GATT application {application} unregistered");
        return Task.CompletedTask;
    }

    public async Task RegisterAdvertisementAsync(ObjectPath advertisement, IDictionary<string, object> options)
    {
        if (!(bool)Props["Powered"])
            throw new DBusException("org.bluez.Error.NotReady", "Resource Not Ready");
        var (owner, props) = await FindOwnerAsync<ILEAdvertisement1, IDictionary<string, object>>(advertisement, p => p.GetAllAsync());
        _ads.Add(advertisement);
        Console.WriteLine($"Advertisement {advertisement}: " + string.Join(", ", props.Select(p => $"{p.Key} {Show(p.Value)}")));
        StartPhone(owner, null);
    }

    public Task UnregisterAdvertisementAsync(ObjectPath advertisement)
    {
        if (!_ads.Remove(advertisement))
            throw new DBusException("org.bluez.Error.DoesNotExist", advertisement.ToString());
        Console.WriteLine($"Advertisement {advertisement} unregistered");
        return Task.CompletedTask;
    }

    /// <summary>BlueZ calls back whoever registered; the sender is not given here, so ask each client on the bus.</summary>
    async Task<(string, T)> FindOwnerAsync<TProxy, T>(ObjectPath path, Func<TProxy, Task<T>> read) where TProxy : IDBusObject
    {
        foreach (var name in await conn.ListServicesAsync())
        {
            if (!name.StartsWith(':') || name == self)
                continue;
            try { return (name, await read(conn.CreateProxy<TProxy>(name, path))); }
            catch (DBusException) { }
        }
        throw new DBusException("org.bluez.Error.InvalidArguments", $"nobody exports {path}");
    }

    /// <summary>The phone connects once the application is registered and its advertisement is on air.</summary>
    void StartPhone(string owner, IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>? gatt)
    {
        _gatt ??= gatt;
        if (_gatt == null || _ads.Count == 0 || PhoneInput.Task.IsCompleted)
            return;
        var chars = _gatt.Where(o => o.Value.ContainsKey("org.bluez.GattCharacteristic1"))
            .ToDictionary(o => o.Key, o => (string[])o.Value["org.bluez.GattCharacteristic1"]["Flags"]);
        IGattCharacteristic1 Char(Func<string[], bool> match) =>
            conn.CreateProxy<IGattCharacteristic1>(owner, chars.First(c => match(c.Value)).Key);
        var session = Char(f => f.Contains("notify") && f.Contains("write"));
        var feedback = Char(f => f.Contains("notify") && !f.Contains("write"));
        var input = Char(f => !f.Contains("notify") && f.Contains("write"));
        _ = Task.Run(async () =>
        {
            await Task.Delay(1000); // a phone takes a moment to scan and connect
            foreach (var (name, ch) in new[] { ("Session", session), ("Feedback", feedback) })
            {
                await ch.WatchPropertiesAsync(c =>
                {
                    foreach (var (key, value) in c.Changed)
                        if (key == "Value")
                            Console.WriteLine($"{name}: {Encoding.ASCII.GetString((byte[])value)}");
                });
                await ch.StartNotifyAsync();
            }
            Console.WriteLine("Phone connected; lines typed here go to Input.");
            PhoneInput.SetResult(input);
        });
    }

    static string Show(object o) => o switch
    {
        string s => s,
        IDictionary d => "{" + string.Join(", ", d.Keys.Cast<object>().Select(k => $"{k}: {Show(d[k]!)}")) + "}",
        IEnumerable e => "[" + string.Join(" ", e.Cast<object>().Select(Show)) + "]",
        _ => o.ToString() ?? "",
    };
}

/*
 * Declares Tmds.DBus proxy contracts for the BlueZ Bluetooth stack over D-Bus. They cover finding
 * managed objects, registering a GATT application and an LE advertisement, and reading, writing or
 * watching the properties of advertisements, services and characteristics.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Tmds.DBus;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo(Connection.DynamicAssemblyName)]

namespace VGamepad.Server.Bluetooth;

[DBusInterface("org.freedesktop.DBus.ObjectManager")]
interface IObjectManager : IDBusObject
{
    /// <summary>
    /// Result is nested by object path, then interface name, then property name.
    /// </summary>
    public Task<IDictionary<ObjectPath, IDictionary<string, IDictionary<string, object>>>> GetManagedObjectsAsync();
}

[DBusInterface("org.bluez.GattManager1")]
interface IGattManager1 : IDBusObject
{
    public Task RegisterApplicationAsync(ObjectPath application, IDictionary<string, object> options);
    public Task UnregisterApplicationAsync(ObjectPath application);
}

[DBusInterface("org.bluez.LEAdvertisingManager1")]
interface ILEAdvertisingManager1 : IDBusObject
{
    public Task RegisterAdvertisementAsync(ObjectPath advertisement, IDictionary<string, object> options);
    public Task UnregisterAdvertisementAsync(ObjectPath advertisement);
    /// <summary>
    /// Get, GetAll, Set and WatchProperties members map to the standard D-Bus Properties interface
    /// rather than to methods of the named interface.
    /// </summary>
    public Task<object?> GetAsync(string prop);
}

[DBusInterface("org.bluez.LEAdvertisement1")]
interface ILEAdvertisement1 : IDBusObject
{
    public Task ReleaseAsync();
    public Task<object?> GetAsync(string prop);
    public Task<IDictionary<string, object?>> GetAllAsync();
    public Task SetAsync(string prop, object? val);
    public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

[DBusInterface("org.bluez.GattService1")]
interface IGattService1 : IDBusObject
{
    public Task<object?> GetAsync(string prop);
    /// <summary>
    /// Returns typed property bags instead of a raw dictionary.
    /// </summary>
    public Task<GattService1Properties> GetAllAsync();
    public Task SetAsync(string prop, object? val);
    public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

[DBusInterface("org.bluez.GattCharacteristic1")]
interface IGattCharacteristic1 : IDBusObject
{
    /// <summary>
    /// Options go out as a D-Bus string-to-variant dictionary.
    /// </summary>
    public Task<byte[]> ReadValueAsync(IDictionary<string, object> options);
    public Task WriteValueAsync(byte[] value, IDictionary<string, object> options);
    public Task StartNotifyAsync();
    public Task StopNotifyAsync();
    public Task<object?> GetAsync(string prop);
    public Task<GattCharacteristic1Properties> GetAllAsync();
    public Task SetAsync(string prop, object? val);
    public Task<IDisposable> WatchPropertiesAsync(Action<PropertyChanges> handler);
}

// Stand-in for Unity.Netcode: a NetworkManager that can start as the host, network behaviours
// with ids and owners, and network variables and lists that hold their values locally.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public class NetworkManager : MonoBehaviour
{
    private static ulong _lastObjectId;

    public static NetworkManager Singleton { get; private set; }
    public bool IsServer { get; private set; }
    public bool IsListening { get; private set; }
    public ulong LocalClientId => 0;

    public bool StartHost()
    {
        Singleton = this;
        IsServer = IsListening = true;
        return true;
    }

    internal static ulong NextObjectId() => ++_lastObjectId;
}

public class NetworkBehaviour : MonoBehaviour
{
    public ulong NetworkObjectId { get; internal set; }
    public ulong OwnerClientId { get; set; }
    public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;
}

/// <summary>
/// In this stub the value only lives in this object, with no syncing and no write check, unlike
/// Netcode, which syncs it and rejects writes without permission.
/// </summary>
public class NetworkVariable<T>
{
    public NetworkVariable(T value = default) => Value = value;
    public T Value { get; set; }
}

public class NetworkList<T> : IEnumerable<T>
{
    private readonly List<T> _items = new();

    public int Count => _items.Count;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(T item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

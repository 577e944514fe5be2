// Stand-in for the game's Utils namespace: its serializable guid and the server's clock.
using System;
using UnityEngine;

namespace Utils;

[Serializable]
public struct SerializableGuid
{
    private Guid _guid;
    public SerializableGuid(Guid guid) => _guid = guid;
    public override string ToString() => _guid.ToString();
}

public static class TimeUtils
{
    // This machine is the host, so the server's clock is the engine's.
    public static double CurrentTimeOnServerSec => Time.timeAsDouble;
}

// Stand-in for UnityEngine.Events: UnityAction and UnityEvent<T0>, calling listeners in order.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events;

public delegate void UnityAction<T0>(T0 arg0);

/// <summary>
/// Holds only runtime listeners; Unity's also has persistent ones.
/// </summary>
public class UnityEvent<T0>
{
    private readonly List<UnityAction<T0>> _listeners = new();

    public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
    public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);

    public void Invoke(T0 arg0)
    {
        foreach (var listener in _listeners.ToList()) listener(arg0);
    }
}

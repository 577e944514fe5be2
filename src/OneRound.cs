using System;
using Game;
using UnityEngine;

namespace EvenMoreCards;

// The lifecycle a one-round world card wants: arm from Play, go true the moment the round starts, go false and fire Ended once the race ends or the round aborts. It hooks the game manager on arm, since the instance may not exist before then.
internal class OneRound
{
    private bool _armed;
    private GameManager _hookedTo;

    public bool Active { get; private set; }
    public float StartTime { get; private set; }
    public event Action Ended;
    public void Arm()
    {
        _armed = true;
        // Arming again on the same manager only sets the flag, so the listener is never added
        // twice.
        if (_hookedTo == GameManager.instance)
        {
            return;
        }
        _hookedTo = GameManager.instance;
        _hookedTo.onStateChange.AddListener(OnStateChange); // a fresh game manager instance gets a fresh hook
    }

    private void OnStateChange(GameManager.GameState state)
    {
        // Arming while a round is already Playing takes effect at the next Playing state, not the
        // current one.
        if (state == GameManager.GameState.Playing && _armed)
        {
            _armed = false;
            Active = true;
            StartTime = Time.time;
        }
        else if (Active && (state == GameManager.GameState.End || state == GameManager.GameState.Menu || state == GameManager.GameState.Initializing))
        {
            Active = false;
            Ended?.Invoke();
        }
    }
}

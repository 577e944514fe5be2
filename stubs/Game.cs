// Stand-in for the game's Game namespace: the game manager with its states, players and draft.
// A slot goes to the first player who picks it; once every player holds one, the game's own
// frame waits a moment and moves on to placing, once a draft.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Player;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace Game;

public class GameManager : MonoBehaviour
{
    public enum GameState { Initializing, Menu, Lobby, GameSetup, ObstacleSelection, PlacingObstacles, Playing, End, GameOver }

    public static GameManager instance;
    public static PlayerData[] Players = new PlayerData[0];
    public GameNetworkVariables networkVariables = new();
    public UnityEvent<GameState> onStateChange = new();
    private PlayerData[] _playerObstaclesSelection = new PlayerData[0];
    private (int, ObstacleDescription)[] _obstaclesToSelect = new (int, ObstacleDescription)[0];
    private (int, ObstacleAffixDescription)[] _obstacleAffixDescriptions = new (int, ObstacleAffixDescription)[0];
    private bool _movingOn;

    public GameState state { get; private set; }

    private void Awake() => instance = this;

    private void Update()
    {
        if (_movingOn || state != GameState.ObstacleSelection || !Players.All(p => p.selectedObstacleIndex.Value >= 0)) return;
        _movingOn = true;
        StartCoroutine(WaitAndGoToPlacingObstacles());
    }

    // A round starts with every player alive.
    public void SetState(GameState newState)
    {
        state = newState;
        if (newState == GameState.Playing)
            foreach (var player in Players) player.killedBy.Value = -1;
        onStateChange.Invoke(newState);
    }

    // Deals a draw onto the draft: the server's arrays, the network indices, no picks yet.
    public void DealObstacles((int, ObstacleDescription)[] obstacles, (int, ObstacleAffixDescription)[] affixes)
    {
        _obstaclesToSelect = obstacles;
        _obstacleAffixDescriptions = affixes;
        _playerObstaclesSelection = new PlayerData[obstacles.Length];
        _movingOn = false;
        networkVariables.obstaclesToSelectIndices.Clear();
        networkVariables.obstaclesModifiersIndices.Clear();
        foreach (var (index, _) in obstacles) networkVariables.obstaclesToSelectIndices.Add(index);
        foreach (var (index, _) in affixes) networkVariables.obstaclesModifiersIndices.Add(index);
        foreach (var player in Players) player.selectedObstacleIndex.Value = -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectObstacleDescription(PlayerData player, int obstacleDescriptionIndex)
    {
        if (obstacleDescriptionIndex < 0 || obstacleDescriptionIndex >= _playerObstaclesSelection.Length ||
            _playerObstaclesSelection[obstacleDescriptionIndex] != null || player.selectedObstacleIndex.Value >= 0) return;
        _playerObstaclesSelection[obstacleDescriptionIndex] = player;
        player.selectedObstacleIndex.Value = obstacleDescriptionIndex;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitAndGoToPlacingObstacles()
    {
        yield return new WaitForSeconds(1f);
        SetState(GameState.PlacingObstacles);
    }
}

public class GameNetworkVariables
{
    public NetworkList<int> obstaclesToSelectIndices = new();
    public NetworkList<int> obstaclesModifiersIndices = new();
}

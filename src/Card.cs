/*
 * Holds one card's data and hooks as plain public fields with no logic of its own.
 */
using Obstacles;
using Player;
using UnityEngine;

namespace EvenMoreCards;

// A card's content, look and hooks.
internal class Card
{
    public string Id;
    public string Name;
    public string Text;
    public string Art;
    public string Background;
    public string StyleFrom;
    public bool Giant;
    /// <summary>
    /// Nullable, so a card can leave the rarity unset.
    /// </summary>
    public ObstacleDescription.ObstacleRarity? Rarity;
    public Action Apply;
    public Action<PlayerData> ApplyToOwner;
    public Func<World.Surface, World.Surface> MakeSurface;
    /// <summary>
    /// Bumper.Build and Buzzsaw.Build fit this signature, as BoostSurface.Make fits MakeSurface.
    /// </summary>
    public Action<Obstacle> Decorate;
    public Func<ObstacleDescription, bool> RandomFrom;
    public string CarrierPrefab;
    public ObstacleDescription Asset;
    public ObstacleDescription Carrier;
    public World.Surface SurfaceAsset;
}

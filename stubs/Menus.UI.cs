// Stand-in for the game's Menus.UI namespace: a draft card on screen. Init draws a description
// on it; once a player holds its slot, it asks each frame to be shown as selected.
using System.Linq;
using System.Runtime.CompilerServices;
using Effects.MotionEasing;
using Game;
using Obstacles;
using Obstacles.ObstacleAffixes;
using Sounds;
using UnityEngine;
using UnityEngine.UI;

namespace Menus.UI;

public class ObstacleSelectionElement : MonoBehaviour
{
    public RectTransform mainContainer, backgroundMainContainer, nameContainer, iconsContainer, rarityIconHolder;
    public Image backgroundImage, border, backgroundOutline, backgroundGraphic, cardBack;
    public RawImage previewImage;
    public Text nameLabel, descriptionLabel;
    public EasedRotation[] rotationEasing;
    public SplitScreenAudioAudioClipCollection rotateSoundsStart, rotateSoundsEnd;
    private int _index;
    private bool _isInit, _selected;

    public ObstacleDescription Description { get; private set; }
    public bool IsSelected => _selected;
    public void SetIndex(int index) => _index = index;

    // Full-art cards fill the card: no preview, border or outline, and the name moves down.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(ObstacleDescription obstacleDescription, ObstacleAffixDescription affix)
    {
        Description = obstacleDescription;
        var fullArt = obstacleDescription.isFullArt;
        var hasAffix = affix != null && affix != ObstacleAffixManager.None;
        nameLabel.text = obstacleDescription.name;
        descriptionLabel.text = hasAffix ? affix.name : "";
        previewImage.texture = obstacleDescription.thumbnail;
        previewImage.enabled = border.enabled = backgroundOutline.enabled = !fullArt;
        if (obstacleDescription.overrideBackGroundMaterialTexture != null) backgroundImage.sprite = obstacleDescription.overrideBackGroundMaterialTexture;
        backgroundGraphic.enabled = obstacleDescription.overrideBackGroundMaterial == null;
        iconsContainer.gameObject.SetActive(hasAffix);
        rarityIconHolder.gameObject.SetActive(obstacleDescription.rarity != ObstacleDescription.ObstacleRarity.Common);
        if (fullArt)
        {
            backgroundOutline.rectTransform.offsetMin = backgroundMainContainer.offsetMin = Vector2.zero;
            backgroundOutline.rectTransform.offsetMax = backgroundMainContainer.offsetMax = Vector2.zero;
            nameContainer.anchoredPosition = new Vector2(0f, -120f);
        }
        cardBack.gameObject.SetActive(false);
        _isInit = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelected(bool selected)
    {
        _selected = selected;
        mainContainer.localScale = Vector3.one * (selected ? 1.1f : 1f);
    }

    private void Update()
    {
        if (_isInit && !_selected && GameManager.Players.Any(p => p.selectedObstacleIndex.Value == _index)) SetSelected(true);
    }
}

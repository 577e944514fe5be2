// Stand-in for UnityEngine.UI: the graphics a draft card is made of. Nothing is drawn.
namespace UnityEngine.UI;

public class Graphic : Behaviour
{
    public RectTransform rectTransform => transform as RectTransform;
}

public class Image : Graphic
{
    public Sprite sprite;
}

public class RawImage : Graphic
{
    public Texture texture;
}

public class Text : Graphic
{
    public string text = "";
}

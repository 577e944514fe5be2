// Stand-in for UnityEngine.Rendering (the render pipeline's camera events) and URP's
// DecalProjector. Drawing a camera only records its pose between the two events.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void Draw(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            camera.Draw();
            endCameraRendering?.Invoke(default, camera);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        public Vector3 size { get; set; } = Vector3.one;
    }
}

// Stand-in for the High Definition Render Pipeline types the code touches: the extra camera
// data component and the local volumetric fog volume. They only hold settings.
namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky }
        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR = new Color(0.025f, 0.07f, 0.19f, 0f);
        public bool hasPersistentHistory, customRenderingSettings, clearDepth = true;
        /// <summary>
        /// A plain float here; in HDRP volumeLayerMask is a LayerMask.
        /// </summary>
        public float volumeLayerMask = -1;
        public void CopyTo(HDAdditionalCameraData data)
        {
            data.clearColorMode = clearColorMode;
            data.backgroundColorHDR = backgroundColorHDR;
            data.hasPersistentHistory = hasPersistentHistory;
            data.customRenderingSettings = customRenderingSettings;
            data.clearDepth = clearDepth;
            data.volumeLayerMask = volumeLayerMask;
        }
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public Color albedo;
        public float meanFreePath;
        public Vector3 size;
        public Vector3 textureScrollingSpeed, textureTiling;
        public float distanceFadeStart, distanceFadeEnd;
        public bool invertBlend;
        public LocalVolumetricFogArtistParameters(Color color, float meanFreePath, float anisotropy)
        {
            albedo = color; this.meanFreePath = meanFreePath; size = Vector3.one;
            textureScrollingSpeed = Vector3.zero; textureTiling = Vector3.one;
            distanceFadeStart = 10000f; distanceFadeEnd = 10000f; invertBlend = false;
        }
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters = new LocalVolumetricFogArtistParameters(Color.white, 10f, 0f);
    }
}

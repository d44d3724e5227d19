// Stand-in for Unity's rendering enums (UnityEngine.Rendering): the shadow setting renderers carry.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

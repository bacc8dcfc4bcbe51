// Stand-in for the UnityEngine.Rendering enums a renderer's settings use (shadow casting, light and reflection probes), written from the plug-in's calls.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
}

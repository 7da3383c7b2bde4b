namespace UltimateDestructibleLandscape
{
    /// <summary>How <see cref="LandscapeColorRamp"/> colours the terrain surface.</summary>
    public enum LandscapeColoringMode
    {
        TextureLayers,
        HeightGradient
    }
}

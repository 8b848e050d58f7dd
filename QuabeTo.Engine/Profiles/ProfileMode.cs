namespace QuabeTo.Engine.Profiles;

/// <summary>Optimization profiles; the UI stores and casts them as 0, 1 and 2.</summary>
public enum ProfileMode
{
    Passive = 0,
    Balanced = 1,
    Aggressive = 2,
}

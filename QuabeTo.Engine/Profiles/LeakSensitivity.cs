namespace QuabeTo.Engine.Profiles;

/// <summary>Leak Sentinel sensitivity levels; settings store them as 0, 1 and 2.</summary>
public enum LeakSensitivity
{
    Low = 0,
    Medium = 1,
    High = 2,
}

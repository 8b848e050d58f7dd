namespace QuabeTo.Engine.Process;

/// <summary>Where an installed application or an auto-boost target came from.</summary>
public enum AppSource
{
    Manual,
    Installed,
    Steam,
    Epic,
    Xbox,
    EAPlay,
    GOG,
}

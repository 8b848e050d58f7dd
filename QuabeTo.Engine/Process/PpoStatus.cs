namespace QuabeTo.Engine.Process;

/// <summary>How the optimizer treats a process.</summary>
public enum PpoStatus
{
    Normal,
    Self,
    Guarded,
    Boosted,
    Squelched,
}

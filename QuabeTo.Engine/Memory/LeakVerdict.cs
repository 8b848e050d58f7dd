namespace QuabeTo.Engine.Memory;

/// <summary>How strongly a process or pool tag is believed to be leaking.</summary>
public enum LeakVerdict
{
    Normal,
    Suspected,
    Confirmed,
}

namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host, der seinen Lebenszyklus meldet.
/// </summary>
public interface IHostLebenszyklus
{
    /// <summary>
    /// Read-only; the host reports the lifecycle and callers do not set it.
    /// </summary>
    Lebenszyklus Lebenszyklus { get; }
}

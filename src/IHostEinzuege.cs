namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host, der die Einzuege seines Fensters kennt.
/// </summary>
public interface IHostEinzuege
{
    /// <summary>
    /// Read-only, so the host alone decides the current insets.
    /// </summary>
    Fenstereinzuege Einzuege { get; }
}

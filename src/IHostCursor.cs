namespace Wellavik.UI.Hosts;

/// <summary>
/// Ein Host, der den Mauszeiger setzen kann, bekommt ihn hier als
/// <see cref="Wellavik.UI.Eingabe.Cursor"/>.
/// </summary>
public interface IHostCursor
{
    /// <summary>
    /// The cursor is given in the toolkit's own type, not a platform handle.
    /// </summary>
    void SetzeCursor(Wellavik.UI.Eingabe.Cursor cursor);
}

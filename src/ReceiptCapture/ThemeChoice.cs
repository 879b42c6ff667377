/*
 * Theme preference saved per staff member; System follows the Windows setting and the others force
 * a fixed look.
 */
namespace ReceiptCapture;

/// <summary>
/// What the staff member asked us to look like. <see cref="System"/> follows the Windows
/// light/dark setting and reacts when it changes — every other value is a command, not a
/// suggestion, so the app never guesses what the staff member wanted.
/// </summary>
/// <remarks>The ordinals are saved in each staff member's settings file: reorder, don't renumber.</remarks>
public enum ThemeChoice
{
    /// <summary>
    /// Ordinal zero, so it is also default(ThemeChoice).
    /// </summary>
    System,
    Light,
    Dark,
}

namespace Obmelor.Server.Components.Shared;

/// <summary>
/// Where a <see cref="ResponsiveColumn{TItem}"/> appears in the card view of a narrow screen.
/// </summary>
public enum CardSlot
{
    /// <summary>A labelled field of the card.</summary>
    Field,

    /// <summary>Not shown on the card.</summary>
    Hidden,

    /// <summary>The card's action area.</summary>
    Actions,

    /// <summary>The card's image area.</summary>
    Media
}

namespace TORBETEC.Core.Wiki;

public enum WikiMapLink
{
    /// <summary>The topic's own "See also".</summary>
    Related,
    /// <summary>Another topic links here.</summary>
    LinksHere,
}

namespace TORBETEC.Core.Wiki;
/// <summary>A neighbouring topic together with the WikiMap link that leads to it.</summary>
public sealed record WikiMapNeighbour(WikiTopic Topic,WikiMapLink Link);

namespace Ixralin.Core.Ingest;

/// <summary>One row of channelsList: a sampled channel, its rate and unit.</summary>
public sealed record ChannelInfo(string Name, int FrequencyHz, string Unit);

/// <summary>One row of eventsList: a timestamped event table; eventsList records no unit, so Unit is empty.</summary>
public sealed record EventInfo(string Name, string Unit);

/*
 * Immutable record for one reading from an external source: its identity, progress, device and
 * dtype details, context usage and named memory byte counts. Matches ties a reading to an expected
 * source, and Bytes reads one memory entry.
 */
using System;
using System.Collections.Generic;

namespace TORBETEC.Core.Models;
public sealed record ExternalResourceReading{
 public string SourceId{get;init;}="";
 public string SourceFingerprint{get;init;}="";
 public string? SessionId{get;init;}
 public string State{get;init;}="";
 public string? Stage{get;init;}
 public string? File{get;init;}
 public int? Completed{get;init;}
 public int? Total{get;init;}
 public string Device{get;init;}="";
 public string DeviceName{get;init;}="";
 public string Backend{get;init;}="";
 public string WeightDtype{get;init;}="";
 public string ComputeDtype{get;init;}="";
 public string CacheDtype{get;init;}="";
 public int? ContextLimit{get;init;}
 public int? ContextUsed{get;init;}
 public int? ContextRemaining{get;init;}
 public long? CacheBudgetBytes{get;init;}
 public double? SnapshotAgeSeconds{get;init;}
 public Dictionary<string,long?>? Memory{get;init;}
 /// <summary>
 /// Empty stored identifiers never match, so a default reading matches nothing; the id compares
 /// exactly and the fingerprint ignores case, so "AB12" matches "ab12".
 /// </summary>
 public bool Matches(string sourceId,string fingerprint)=>!string.IsNullOrEmpty(SourceId)&&!string.IsNullOrEmpty(SourceFingerprint)
   && SourceId==sourceId&&string.Equals(SourceFingerprint,fingerprint,StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Null when Memory or the key is absent, or the value is null or negative, so -1 gives null.
 /// </summary>
 public long? Bytes(string key)=>Memory is not null&&Memory.TryGetValue(key,out long? v)&&v is >=0 ? v : null;
}

using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Keyport;

/// <summary>
/// Source-generated JSON for the header payload and the release listing — keeps the native
/// AOT publish trim-safe (no reflection over types).
/// </summary>
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(Dictionary<string, JsonElement>))]
sealed partial class JsonCtx : JsonSerializerContext;

/// <summary>
/// Thrown when a server will not serve byte ranges, so the download cannot be split into segments.
/// </summary>
sealed class NoRangeException : Exception
{
    public NoRangeException() : base("The server doesn't support split downloads.") { }
}

sealed class HttpError : Exception
{
    public readonly int Code;
    public HttpError(int code) : base(Job.HttpMessage(code)) { this.Code = code; }
}

/// <summary>A download source plus its own cookie container.</summary>
sealed class Source
{
    public string Raw = null!;        // release-listing URL, if from a .bin
    public string Url = null!;
    /// <summary>
    /// Each source keeps its own cookies, so one host's session never leaks to another.
    /// </summary>
    public readonly CookieContainer Cookies = new();
    /// <summary>
    /// Volatile because other threads may mark a source dead while downloads still read it.
    /// </summary>
    public volatile bool Dead;
    public int Fails;
    public long Bytes;
}

sealed class Segment
{
    /// <summary>
    /// Pos and End bound the segment's byte range; Committed tracks how much of it is kept.
    /// </summary>
    public long Pos, End, Committed;
    public bool Busy;
}

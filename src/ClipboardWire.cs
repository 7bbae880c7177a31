/*
 * Shape of one JSON clipboard message: Op and Id are required, and every other field is optional
 * and null when absent.
 */
using System.Text.Json;

namespace DrariLia.Core;

public sealed record ClipboardWire
{
    public required string Op { get; init; }
    public required string Id { get; init; }
    public int? Size { get; init; }
    public int? Offset { get; init; }
    public string? Data { get; init; }
    public string? Hash { get; init; }
    public string[]? Names { get; init; }
}

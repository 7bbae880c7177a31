/*
 * Records holding a point-in-time view of internet connection state: a full form with invitation
 * and pair details, and a shorter per-account form.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
namespace DrariLia.Core;
public sealed record InternetSnapshot(bool Online,bool Hosting,string Server,string Status,string Route,string? Error,string? Invitation,DateTimeOffset? InvitationExpires,InternetPair[] Pairs);
public sealed record AccountInternetSnapshot(bool Online,bool Hosting,string Status,string Route,string? Error);

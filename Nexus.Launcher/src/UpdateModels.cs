/*
 * Immutable records describe a launcher release, a payload paired with its signature, an update
 * plan and an update status; when omitted, OpenWindow defaults to true and Backup to null.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Nexus.Launcher;

public sealed record LauncherRelease(string Version,string Url,long Size,string Sha256,string Notes);
public sealed record SignedRelease(string Payload,string Signature);
public sealed record UpdatePlan(string Target,string OriginalSha256,string Package,string Envelope,int ParentId,bool OpenWindow=true);
public sealed record UpdateStatus(string State,string Message,string? Backup=null);

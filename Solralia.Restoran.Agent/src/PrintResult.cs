/*
 * Carries a print outcome as an Ok flag with message text; Success defaults its message to
 * "Basıldı".
 */
namespace Solralia.Restoran.Agent;

/// <summary>
/// Fiş gönderiminin sonucu.
/// </summary>
public sealed record PrintResult(bool Ok, string Message)
{
    public static PrintResult Success(string msg = "Basıldı") => new(true, msg);
    public static PrintResult Fail(string msg) => new(false, msg);
}

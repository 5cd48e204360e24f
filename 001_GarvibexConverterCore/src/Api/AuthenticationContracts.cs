/*
 * Records the login, MFA and company-switch calls deserialize into: a token, challenge data,
 * environment and destination companies, each shown as id and name.
 */
namespace Garvibex.Converter.Core.Api;

public sealed record LoginResult
{
    public string Token { get; init; } = "";
    public bool MfaObrigatorio { get; init; }
    public string? Desafio { get; init; }
    public string Environment { get; init; } = "";
    public List<DestinationCompany> Companies { get; init; } = [];
}

public sealed record DestinationCompany(int Id, string Nome)
{
    public override string ToString() => $"{Id} — {Nome}";
}

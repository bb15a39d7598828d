namespace WelteTix;

/// <summary>
/// Permission from the server to make one paid market query, with its cost,
/// the token balance left afterwards and the time it expires.
/// </summary>
internal sealed record SearchAuthorization(
    string OperationId,
    decimal Cost,
    decimal BalanceAfter,
    DateTimeOffset ExpiresAt);

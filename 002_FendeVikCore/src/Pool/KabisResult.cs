/*
 * Pairs a KABİS outcome with a message text in one immutable result record.
 */
namespace FendeVik.Core.Pool;

public sealed record KabisResult(KabisOutcome Outcome, string Message);

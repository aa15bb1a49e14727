/*
 * Immutable record that pairs a Result string with an Observation string.
 */
namespace SolvaLio.Models;

public sealed record AutomationPlaceholderResult(string Result, string Observation);

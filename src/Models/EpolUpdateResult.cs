namespace SolvaLio.Models;

/// <summary>Resultado da consulta de atualizações do EPOL.</summary>
public sealed record EpolUpdateResult(bool Ok, string? Erro, string RawJson = "");

using System.Collections.Generic;

namespace SolvaLio.Models;

/// <summary>Resultado de download do documento de uma manifestação/prazo no PJe.</summary>
public sealed record PjeManifestacaoPrazoDownloadResult(
    bool Ok,
    string? Erro,
    bool DocumentoEncontrado,
    bool DownloadAcionado,
    string? TituloDocumento = null,
    IReadOnlyList<string>? Log = null,
    int? PrazoDias = null,
    bool SemDocumentoRecente = false,
    string? DocumentoUrl = null);

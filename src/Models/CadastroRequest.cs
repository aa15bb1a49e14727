/*
 * Immutable record carrying every input of a CadastroRequest; as a record it compares by value.
 */
namespace SolvaLio.Models;

/// <summary>
/// Only the last three parameters are optional: ApensosPaths defaults to null rather than an empty
/// list, the editor flag to false, and the text to "cadastro PJe".
/// </summary>
public sealed record CadastroRequest(
    string Matter,
    string Jurisdiction,
    string JudicialClass,
    bool FederalPoliceActiveParty,
    bool PublicProsecutorActiveParty,
    string EpolType,
    string EpolNumber,
    string ReferenceProcessNumber,
    string Subject,
    bool SecretJustice,
    string Priority,
    string PdfPath,
    IReadOnlyList<string>? ApensosPaths = null,
    bool UsarEditorTextoDocumentoPrincipal = false,
    string TextoDocumentoPrincipal = "cadastro PJe");

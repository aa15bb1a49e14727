using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class PjeMapeamentoService
{
    private readonly Logger _logger;

    public PjeMapeamentoService(Logger logger)
    {
        _logger = logger;
    }

    public Task<PjeMapeamentoResultado> MapearAsync(
        IBrowserAutomationService browser,
        PjeMapeamentoTipo tipo,
        string? subsecaoAlvo,
        IEnumerable<PjeMapeamentoItem>? cacheMapeamento,
        bool confirmSmartRemittance,
        CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }

    public Task<PjeMapeamentoResultado> ProcessarPendenteAsync(
        IBrowserAutomationService automation,
        PjeMapeamentoItem item,
        IEnumerable<PjeMapeamentoItem> cache,
        CancellationToken cancellationToken)
    {
        throw new NotImplementedException();
    }
}

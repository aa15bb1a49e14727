/*
 * Reads the delegate's name from the page header of the open case by running a script through the
 * browser automation, then logs the outcome. The script polls the page every 250 ms for up to
 * eight seconds. It looks for element text of the form 'DPF - name' and returns the first name it
 * finds, or an empty string. The C# side trims the returned value and never returns null.
 */
using System;
using System.Threading.Tasks;

namespace SolvaLio.Services;

public sealed class EpolExtracaoDelegadoService
{
    private readonly Logger _logger;

    public EpolExtracaoDelegadoService(Logger logger)
    {
        _logger = logger;
    }

    public async Task<string> ExtrairDelegadoDoCasoAsync(IBrowserAutomationService epolAutomation)
    {
        _logger.Info("Verificando cabeçalho do ePol para extrair nome do delegado (DPF)...");

        // Prefix matching runs on the uppercase, accent-free copy of each element's text, but the
        // name is cut from the original text, so accents survive. A trailing ' EPF - …' part is
        // dropped and names over 120 characters are rejected. A candidate whose whole text is at
        // most 80 characters scores 100 against 50, and the best score wins.
        var script = @"(async function() {
  function limpar(txt) {
    return (txt || '').replace(/\u00a0/g, ' ').replace(/\s+/g, ' ').trim();
  }

  function normalizar(txt) {
    return limpar(txt)
      .toUpperCase()
      .normalize('NFD')
      .replace(/[\u0300-\u036f]/g, '')
      .replace(/\s+/g, ' ')
      .trim();
  }

  function extrairServidorPorPrefixo(prefixo) {
    const prefixoNorm = normalizar(prefixo);
    const elementos = [...document.querySelectorAll('span, div, p, td, h1, h2, h3, h4, h5, h6')];

    const candidatos = elementos
      .map((el, idx) => {
        const texto = limpar(el.innerText || el.textContent);
        const textoNorm = normalizar(texto);

        if (!texto) return null;

        const regex = new RegExp(`${prefixoNorm}\\s*[-–:]\\s*(.+)$`, 'i');
        const match = textoNorm.match(regex);

        if (!match) return null;

        let nome = texto.replace(new RegExp(`^.*?${prefixo}\\s*[-–:]\\s*`, 'i'), '');

        if (normalizar(prefixo) === 'DPF') {
          nome = nome.replace(/\s+EPF\s*[-–:].*$/i, '');
        }

        if (normalizar(prefixo) === 'EPF') {
          nome = nome.replace(/\s+DPF\s*[-–:].*$/i, '');
        }

        nome = limpar(nome);

        if (!nome || nome.length > 120) return null;

        return {
          idx,
          el,
          prefixo,
          nome,
          texto,
          score: texto.length <= 80 ? 100 : 50
        };
      })
      .filter(Boolean)
      .sort((a, b) => b.score - a.score);

    return candidatos[0] || null;
  }

  const inicio = Date.now();
  while (Date.now() - inicio < 8000) {
    const delegadoInfo = extrairServidorPorPrefixo('DPF');
    if (delegadoInfo?.nome) return delegadoInfo.nome;
    await new Promise(resolve => setTimeout(resolve, 250));
  }

  return '';
})();";

        // Surrounding whitespace and double quotes are trimmed from the value. A null result stays
        // null here and becomes an empty string on return.
        var result = (await epolAutomation.ExecuteScriptAwaitingPromiseAsync(script))?.Trim().Trim('"');

        if (!string.IsNullOrWhiteSpace(result))
        {
            _logger.Success($"Delegado identificado: {result}");
        }
        else
        {
            _logger.Warning("Não foi possível identificar o delegado no cabeçalho do ePol.");
        }

        return result ?? "";
    }
}

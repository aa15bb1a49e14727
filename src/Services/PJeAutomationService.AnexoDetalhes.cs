/*
 * Fills in the document type and description of one attachment row on a PJe page by running a
 * generated JavaScript routine in the browser, then turns its JSON reply into a success flag and
 * an error message. The script searches the main document and every frame whose document it can
 * reach. It picks the type on the underlying select and, when a select2 widget is rendered, also
 * through its dropdown. It then confirms the choice held, writes the description and polls a
 * status check injected from StatusPreviewAnexoJs. Any failed stage ends the script early with an
 * ok false object whose Portuguese message the C# side passes back unchanged.
 */
using System.Text.Json;

namespace SolvaLio.Services;

public sealed partial class PJeAutomationService
{
    /// <summary>
    /// idx is the zero-based row index. It builds the repeatAnexos:idx: element ids, and when no
    /// element has that id the script takes the idx-th select whose id or name starts with
    /// repeatAnexos: and ends with :tipoDoc. Error texts report the row as idx + 1, so row 0
    /// appears as anexo 1. The tuple is (true, null) only when the script replies with ok true.
    /// </summary>
    private async Task<(bool Ok, string? Error)> AdicionarAnexoCompletoLocalAsync(string documentType, string description, int idx = 0)
    {
        // Serializing yields a quoted, escaped JSON string that is also a valid JavaScript string
        // literal, so the values go into the script as literals. A description such as Laudo
        // "final" arrives with its quotes escaped instead of ending the string.
        var docType = JsonSerializer.Serialize(documentType);
        // desc is written into the description input through the prototype's native value setter,
        // followed by focus, input, keyup, change and blur events. The script then rereads the
        // input and requires its trimmed value to equal the trimmed description within 5 seconds.
        var desc = JsonSerializer.Serialize(description);

        // With the $$ raw string, only double braces interpolate, so the single braces of the
        // JavaScript stay literal. Matching normalizes text by collapsing spaces, lowercasing and
        // stripping accents, so "Petição  Inicial" becomes peticao inicial; an exact option match
        // wins over a substring match. The inserted StatusPreviewAnexoJs must declare
        // statusPreviewAnexo, which is polled for 30 seconds. A falsy result fails with the
        // green-check message, a string starting with erro| fails with the text after those five
        // characters, and anything else is success.
        var js = $$"""
(async () => {
    const idx = {{idx}};
    const docType = {{docType}};
    const desc = {{desc}};
    const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
    const allDocuments = () => {
        const found = [];
        const collect = (doc) => {
            if (!doc || found.includes(doc)) return;
            found.push(doc);
            for (const frame of doc.querySelectorAll('iframe, frame')) {
                try {
                    collect(frame.contentDocument || frame.contentWindow?.document);
                } catch { }
            }
        };
        collect(document);
        return found;
    };
    const queryAll = (selector) => allDocuments().flatMap(doc => [...doc.querySelectorAll(selector)]);
    const byId = (id) => allDocuments()
        .map(doc => doc.getElementById(id) || doc.getElementsByName(id)[0] || null)
        .find(Boolean) || null;
    const waitFor = async (resolver, timeoutMs, intervalMs = 250) => {
        const startedAt = Date.now();
        while (Date.now() - startedAt < timeoutMs) {
            const value = resolver();
            if (value) return value;
            await sleep(intervalMs);
        }
        return null;
    };

    const elementoVisivel = (el) => {
        if (!el) return false;
        const rect = el.getBoundingClientRect();
        const style = el.ownerDocument.defaultView?.getComputedStyle(el);
        return rect.width > 0 &&
            rect.height > 0 &&
            style?.visibility !== 'hidden' &&
            style?.display !== 'none' &&
            Number(style?.opacity ?? '1') > 0;
    };

    const normalizar = (texto) => String(texto || '')
        .replace(/\u00a0/g, ' ')
        .replace(/\s+/g, ' ')
        .trim()
        .toLowerCase()
        .normalize('NFD')
        .replace(/[\u0300-\u036f]/g, '');

    const normalizarParaComparacao = (texto) => normalizar(texto)
        .replace(/[^a-z0-9]+/g, ' ')
        .replace(/\s+/g, ' ')
        .trim();

    const opcaoBate = (texto, alvo) => {
        const textoNormalizado = normalizar(texto);
        const textoSolto = normalizarParaComparacao(texto);
        const alvoSolto = normalizarParaComparacao(alvo);
        return textoNormalizado === alvo ||
            textoNormalizado.includes(alvo) ||
            textoSolto === alvoSolto ||
            textoSolto.includes(alvoSolto);
    };

    const dispararEventosSelect = (select) => {
        select.dispatchEvent(new Event('input', { bubbles: true }));
        const win = select.ownerDocument.defaultView || window;
        const jq = win.jQuery || window.jQuery;
        if (jq) {
            try {
                jq(select).val(select.value).trigger('change');
                return;
            } catch { }
        }
        select.dispatchEvent(new Event('change', { bubbles: true }));
    };

    const setarValorNativo = (input, valor) => {
        const prototype = Object.getPrototypeOf(input);
        const descriptor = Object.getOwnPropertyDescriptor(prototype, 'value');
        if (descriptor && descriptor.set) {
            descriptor.set.call(input, String(valor));
        } else {
            input.value = String(valor);
        }
    };

    const dispararEventosInput = (input) => {
        input.dispatchEvent(new Event('focus', { bubbles: true }));
        input.dispatchEvent(new Event('input', { bubbles: true }));
        input.dispatchEvent(new KeyboardEvent('keyup', { key: 'a', bubbles: true }));
        input.dispatchEvent(new Event('change', { bubbles: true }));
        input.dispatchEvent(new Event('blur', { bubbles: true }));
    };

    const encontrarSelecaoSelect2 = (select) => {
        const id = select?.id || select?.name || '';
        const renderedId = id ? `select2-${id}-container` : '';
        const rendered = renderedId
            ? allDocuments().map(doc => doc.getElementById(renderedId)).find(Boolean)
            : null;
        if (rendered) {
            return rendered.closest('.select2-selection') ||
                rendered.closest('.select2-container')?.querySelector('.select2-selection') ||
                rendered;
        }
        return null;
    };

    const encontrarDropdownSelect2 = (select) => {
        const id = select?.id || select?.name || '';
        const resultsId = id ? `select2-${id}-results` : '';
        if (!resultsId) return null;
        const dropdownAberto = queryAll('.select2-dropdown, .select2-container--open').filter(elementoVisivel);
        return allDocuments().map(doc => doc.getElementById(resultsId)).find(Boolean)?.closest('.select2-dropdown') ||
            dropdownAberto[dropdownAberto.length - 1] ||
            null;
    };

    const textoRenderizadoSelect2 = (select) => {
        const id = select?.id || select?.name || '';
        const renderedId = id ? `select2-${id}-container` : '';
        const rendered = renderedId
            ? allDocuments().map(doc => doc.getElementById(renderedId)).find(Boolean)
            : null;
        return String(rendered?.getAttribute('title') || rendered?.innerText || rendered?.textContent || '');
    };

    const selecaoAtualBate = (select, alvo) => {
        if (!select) return false;
        const selected = select.options?.[select.selectedIndex] || [...select.options].find(opt => opt.selected);
        const textoNativo = selected ? `${selected.text || ''} ${selected.label || ''}` : '';
        const textoRenderizado = textoRenderizadoSelect2(select);
        return opcaoBate(textoNativo, alvo) || opcaoBate(textoRenderizado, alvo);
    };

    const tentarSelecionarOptionNativa = (select, alvo) => {
        let option = [...select.options].find(opt =>
            normalizar(opt.text || '') === alvo ||
            normalizar(opt.label || '') === alvo ||
            normalizarParaComparacao(opt.text || '') === normalizarParaComparacao(alvo) ||
            normalizarParaComparacao(opt.label || '') === normalizarParaComparacao(alvo));
        if (!option) {
            option = [...select.options].find(opt =>
                normalizar(opt.text || '').includes(alvo) ||
                normalizar(opt.label || '').includes(alvo));
        }
        if (!option) return null;
        select.value = option.value;
        [...select.options].forEach(opt => opt.selected = opt === option);
        dispararEventosSelect(select);
        return option;
    };

    const alvo = normalizar(docType);
    const encontrarSelectTipo = () => byId(`repeatAnexos:${idx}:tipoDoc`) ||
        queryAll('select[id^="repeatAnexos:"][id$=":tipoDoc"]')[idx] ||
        queryAll('select[name^="repeatAnexos:"][name$=":tipoDoc"]')[idx] ||
        null;

    const selectPronto = await waitFor(() => {
        const select = encontrarSelectTipo();
        if (!select || select.disabled) return null;
        return tentarSelecionarOptionNativa(select, alvo) ? select : null;
    }, 30000);

    if (!selectPronto) {
        const selectAtual = encontrarSelectTipo();
        const opcoes = selectAtual
            ? [...selectAtual.options].map(opt => opt.text || opt.label || opt.value).filter(Boolean).join(' | ')
            : '(select ausente)';
        return JSON.stringify({ ok: false, erro: `Tipo de documento "${docType}" nao encontrado no anexo ${idx + 1}. Opcoes: ${opcoes}` });
    }

    let select = selectPronto;
    let option = [...select.options].find(opt => opt.selected) || null;
    
    // Seletor select2
    const rendered = encontrarSelecaoSelect2(select);
    if (rendered) {
        rendered.scrollIntoView({ block: 'center' });
        rendered.focus?.();
        rendered.click();
        await sleep(300);

        // Busca na dropdown
        const dropdown = encontrarDropdownSelect2(select);
        const busca = dropdown?.querySelector('input.select2-search__field, input[role="searchbox"]');
        if (busca) {
            setarValorNativo(busca, docType);
            busca.dispatchEvent(new Event('input', { bubbles: true }));
            await sleep(500);
        }

        const resultado = [...(dropdown?.querySelectorAll('.select2-results__option') || [])]
            .find(el => elementoVisivel(el) && opcaoBate(el.innerText || el.textContent, alvo));
        if (resultado) {
            resultado.click();
            await sleep(500);
        }
    }

    const selecaoConfirmada = await waitFor(() => {
        const selectAtual = encontrarSelectTipo();
        return selecaoAtualBate(selectAtual, alvo) ? selectAtual : null;
    }, 10000);

    if (!selecaoConfirmada) {
        const selectAtual = encontrarSelectTipo();
        const selected = selectAtual?.options?.[selectAtual.selectedIndex];
        const atual = [selected?.text, textoRenderizadoSelect2(selectAtual)]
            .filter(Boolean)
            .join(' / ') || '(sem selecao)';
        return JSON.stringify({ ok: false, erro: `Tipo de documento nao permaneceu como "${docType}" no anexo ${idx + 1}. Atual: ${atual}` });
    }

    // Descrição
    const descInput = await waitFor(() =>
        byId(`repeatAnexos:${idx}:descDoc`) ||
        byId(`repeatAnexos:${idx}:descricao`) ||
        byId(`repeatAnexos:${idx}:desc`) ||
        queryAll(`input[id*="repeatAnexos:${idx}"][id*="desc"]`)[0] ||
        null, 15000);
    if (!descInput) {
        return JSON.stringify({ ok: false, erro: 'Input descricao nao encontrado' });
    }

    descInput.removeAttribute('readonly');
    descInput.disabled = false;
    descInput.focus();
    setarValorNativo(descInput, desc);
    dispararEventosInput(descInput);
    const descricaoOk = await waitFor(() => {
        const inputAtual = byId(`repeatAnexos:${idx}:descDoc`) ||
            byId(`repeatAnexos:${idx}:descricao`) ||
            byId(`repeatAnexos:${idx}:desc`) ||
            queryAll(`input[id*="repeatAnexos:${idx}"][id*="desc"]`)[0] ||
            null;
        return inputAtual && String(inputAtual.value || '').trim() === String(desc || '').trim();
    }, 5000);

    if (!descricaoOk) {
        return JSON.stringify({ ok: false, erro: 'Descricao do anexo nao permaneceu preenchida' });
    }

    {{StatusPreviewAnexoJs}}
    const previewOk = await waitFor(statusPreviewAnexo, 30000);

    if (!previewOk) {
        return JSON.stringify({ ok: false, erro: 'V verde de sucesso do anexo nao apareceu apos a classificacao' });
    }

    if (String(previewOk).startsWith('erro|')) {
        return JSON.stringify({ ok: false, erro: String(previewOk).slice(5) });
    }

    return JSON.stringify({ ok: true });
})();
""";

        // The script's async IIFE resolves to a JSON string. The awaited result goes through
        // NormalizeScriptStringResult before it is parsed.
        var result = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(js);
        // Any exception while parsing or reading the reply, including a malformed string, is
        // caught below and returned as a failure tuple instead of being thrown.
        try
        {
            using var doc = JsonDocument.Parse(NormalizeScriptStringResult(result));
            // Every return path in the script stringifies an object. Another root kind, such as a
            // bare string, is reported together with the kind that was received.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return (false, $"Retorno inesperado ao preencher anexo: esperado objeto JSON, recebido {doc.RootElement.ValueKind}.");
            }
            // GetBoolean throws when ok is not a JSON boolean, which lands in the catch. A missing
            // or false ok falls through to the erro lookup.
            if (doc.RootElement.TryGetProperty("ok", out var okProp) && okProp.GetBoolean())
                return (true, null);
            // The script's own failure text is returned as it is. The generic message is used only
            // when the erro property is absent.
            var erroMsg = doc.RootElement.TryGetProperty("erro", out var errProp) ? errProp.GetString() : "Erro desconhecido ao preencher anexo";
            return (false, erroMsg);
        }
        catch (Exception ex)
        {
            // Parse errors and type mismatches in the reply are reported with the exception
            // message, so callers receive the same tuple shape as for a script failure.
            return (false, $"Falha ao processar retorno JSON do anexo: {ex.Message}");
        }
    }
}

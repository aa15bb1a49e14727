/*
 * Builds the JavaScript that fills two parts of a PJe form inside a browser page: linking a
 * passive-pole party, and the Características tab (secrecy and priority). Each builder inserts a
 * few C# values into a raw string template. The result is an async function that runs at once, so
 * evaluating it gives a Promise that resolves to an object with status, message and logs. Every
 * step waits for its element, sets it, runs its inline handler and then pauses before the next
 * step. A last helper returns a Task that completes once the WPF dispatcher has run
 * Clipboard.SetText.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using SolvaLio.Models;
using WpfClipboard = System.Windows.Clipboard;

namespace SolvaLio.Services;

public sealed partial class PJeAutomationService
{
    /// <summary>
    /// The script adds a party in a fixed order: the add button, Tipo da Parte INVESTIGADO, the
    /// Física radio, "Não possui este documento", "Possui outro documento" set to Não, the
    /// name/alcunha field, Confirmar, the Endereços tab, Endereço desconhecido with its Sim
    /// confirmation, and finally the bind button. The first element that is not found, or that has
    /// no handler attribute, ends the script with 'not_found', and the steps before it stay applied
    /// on the page. Only a run that gets through the bind button returns 'success'.
    /// </summary>
    private static string BuildVincularPoloPassivoScript(string passivePartyName)
    {
        // The value from JsString is placed between double quotes as the passivePartyName
        // constant. That constant fills the alias input and appears in the success message and the
        // logs.
        var escapedPartyName = JsString(passivePartyName);

        // With $$ before the raw string, only doubled braces interpolate, so the JavaScript's
        // single braces stay literal. allDocuments walks nested frames recursively: it skips
        // documents it has already seen and ignores frames whose document throws on access.
        // waitFor calls its resolver every 250 ms, so a 30000 ms limit gives about 120 tries
        // before it returns null. waitAjax waits until no A4J request is running, jQuery.active is
        // zero and no spinner element is visible, for at most 15 s. The script ignores its
        // true/false result and continues either way. executeHandler removes the first
        // 'showLoading();' and the first 'return false;' from the handler text. It then runs the
        // rest with the element as this and a plain {type, target} object as the event.
        return $$"""
        (async () => {
            const logs = [];
            const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
            const done = (status, message) => ({ status, message, logs });
            const passivePartyName = "{{escapedPartyName}}";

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
            const first = (selector) => queryAll(selector)[0] || null;
            const waitFor = async (resolver, timeoutMs) => {
                const startedAt = Date.now();
                while (Date.now() - startedAt < timeoutMs) {
                    const found = resolver();
                    if (found) return found;
                    await sleep(250);
                }
                return null;
            };
            const waitAjax = async (timeoutMs = 15000) => {
                const started = Date.now();
                await sleep(200);
                while (Date.now() - started < timeoutMs) {
                    let isExecuting = false;
                    if (typeof A4J !== 'undefined' && A4J.AJAX) {
                        try {
                            if (typeof A4J.AJAX.isExecuting === 'function') {
                                isExecuting = A4J.AJAX.isExecuting();
                            } else if (A4J.AJAX.Queue && typeof A4J.AJAX.Queue.isQueueEmpty === 'function') {
                                isExecuting = !A4J.AJAX.Queue.isQueueEmpty();
                            } else if (typeof A4J.AJAX.isRequestQueueEmpty === 'function') {
                                isExecuting = !A4J.AJAX.isRequestQueueEmpty();
                            }
                        } catch (e) {}
                    }
                    if (!isExecuting && typeof jQuery !== 'undefined' && jQuery.active > 0) {
                        isExecuting = true;
                    }
                    const hasSpinner = [...document.querySelectorAll('.ajax-status, #statusArea, [id$="status.start"], .spinner, .loading')].some(el => {
                        return el && (el.offsetParent !== null || (el.offsetWidth > 0 && el.offsetHeight > 0));
                    });
                    if (!isExecuting && !hasSpinner) {
                        await sleep(200);
                        return true;
                    }
                    await sleep(150);
                }
                return false;
            };
            const click = (element) => {
                element.scrollIntoView({ block: 'center', inline: 'nearest' });
                element.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
                element.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
                element.click();
            };
            const executeHandler = (element, attributeName, eventType) => {
                const handler = element.getAttribute(attributeName);
                if (!handler) return false;

                const fn = new Function('event', handler.replace('showLoading();', '').replace('return false;', ''));
                fn.call(element, { type: eventType, target: element });
                return true;
            };

            const addPassiveButton = await waitFor(() => first('span#addParteP'), 30000);
            if (!addPassiveButton) {
                return done('not_found', 'Não encontrei o botão Adicionar parte no Polo Passivo.');
            }

            click(addPassiveButton);
            logs.push('Botão Adicionar parte do Polo Passivo acionado.');
            await waitAjax();

            const tipoParteSelect = await waitFor(() => first('div#divTipoPartePolo select'), 30000);
            if (!tipoParteSelect) {
                return done('not_found', 'Modal do Polo Passivo aberto, mas não encontrei o select Tipo da Parte.');
            }

            logs.push('Aguardando a opção INVESTIGADO no Tipo da Parte por até 5s.');
            const tipoParteInvestigado = await waitFor(() => {
                for (const select of queryAll('div#divTipoPartePolo select')) {
                    const option = [...select.options]
                        .find(item => item.text.trim() === 'INVESTIGADO');
                    if (option) return { select, option };
                }
                return null;
            }, 5000);

            if (!tipoParteInvestigado) {
                const opcoesDisponiveis = queryAll('div#divTipoPartePolo select')
                    .flatMap(select => [...select.options].map(option => option.text.trim()))
                    .filter(Boolean);
                const diagnostico = opcoesDisponiveis.length > 0
                    ? ` Opções disponíveis: ${[...new Set(opcoesDisponiveis)].join(' | ')}.`
                    : ' Nenhuma opção foi carregada no select.';
                return done('not_found', `Opção INVESTIGADO não encontrada no Tipo da Parte após 5s.${diagnostico}`);
            }

            const tipoParteSelectAtual = tipoParteInvestigado.select;
            const investigadoOption = tipoParteInvestigado.option;
            tipoParteSelectAtual.removeAttribute('tabindex');
            tipoParteSelectAtual.removeAttribute('aria-hidden');
            tipoParteSelectAtual.value = investigadoOption.value;
            if (!executeHandler(tipoParteSelectAtual, 'onchange', 'change')) {
                return done('not_found', 'Select Tipo da Parte do Polo Passivo não possui onchange do RichFaces.');
            }

            logs.push('Tipo da Parte selecionado: INVESTIGADO.');
            await waitAjax();

            const fisicaRadio = await waitFor(() => first('input[type="radio"][value="F"]'), 30000);
            if (!fisicaRadio) {
                return done('not_found', 'Radio Física não encontrado no Polo Passivo.');
            }

            fisicaRadio.checked = true;
            if (!executeHandler(fisicaRadio, 'onclick', 'click')) {
                return done('not_found', 'Radio Física não possui onclick do RichFaces.');
            }

            logs.push('Tipo de pessoa selecionado: Física.');
            await waitAjax();

            const noDocumentCheckbox = await waitFor(() => first('input[id*="isPessoaNaoIndividualizada"]'), 30000);
            if (!noDocumentCheckbox) {
                return done('not_found', 'Checkbox Não possui este documento não encontrado.');
            }

            noDocumentCheckbox.checked = true;
            if (!executeHandler(noDocumentCheckbox, 'onclick', 'click')) {
                return done('not_found', 'Checkbox Não possui este documento não possui onclick do RichFaces.');
            }

            logs.push('Marcado: Não possui este documento.');
            await waitAjax();

            const alternativeDocumentSelect = await waitFor(() => first('select[id*="hasDocumentoAlternativo"]'), 30000);
            if (!alternativeDocumentSelect) {
                return done('not_found', 'Select Possui outro documento não encontrado.');
            }

            alternativeDocumentSelect.removeAttribute('tabindex');
            alternativeDocumentSelect.removeAttribute('aria-hidden');
            const noOption = [...alternativeDocumentSelect.options]
                .find(option => option.text.trim() === 'Não');

            if (!noOption) {
                return done('not_found', 'Opção Não não encontrada em Possui outro documento.');
            }

            alternativeDocumentSelect.value = noOption.value;
            if (!executeHandler(alternativeDocumentSelect, 'onchange', 'change')) {
                return done('not_found', 'Select Possui outro documento não possui onchange do RichFaces.');
            }

            logs.push('Possui outro documento selecionado: Não.');
            await waitAjax();

            const aliasInput = await waitFor(() => first('input[id*="dsNomeAlcunha"]'), 30000);
            if (!aliasInput) {
                return done('not_found', 'Campo nome/alcunha do Polo Passivo não encontrado.');
            }

            aliasInput.focus();
            aliasInput.value = passivePartyName;
            aliasInput.dispatchEvent(new Event('input', { bubbles: true }));
            aliasInput.dispatchEvent(new Event('change', { bubbles: true }));
            logs.push(`Nome/alcunha preenchido: ${passivePartyName}.`);
            await sleep(500);

            const confirmButton = await waitFor(() => first('input[id*="btnConfirmarCadastro"]'), 15000);
            if (!confirmButton) {
                return done('not_found', 'Botão CONFIRMAR do Polo Passivo não encontrado.');
            }

            if (!executeHandler(confirmButton, 'onclick', 'click')) {
                return done('not_found', 'Botão CONFIRMAR do Polo Passivo não possui onclick do RichFaces.');
            }

            logs.push('Botão Confirmar do Polo Passivo acionado.');
            await waitAjax();

            const addressesTab = await waitFor(() => first('td[id*="enderecoUsuario_lbl"]'), 30000);
            if (!addressesTab) {
                return done('not_found', 'Aba Endereços não encontrada.');
            }

            click(addressesTab);
            logs.push('Aba Endereços aberta.');
            await waitAjax();

            const unknownAddressCheckbox = await waitFor(() => first('input[id*="chbkxIsEnderecoDesconhecido"]'), 30000);
            if (!unknownAddressCheckbox) {
                return done('not_found', 'Checkbox Endereço desconhecido não encontrado.');
            }

            unknownAddressCheckbox.checked = true;
            if (!executeHandler(unknownAddressCheckbox, 'onchange', 'change')) {
                return done('not_found', 'Checkbox Endereço desconhecido não possui onchange do RichFaces.');
            }

            logs.push('Endereço desconhecido marcado.');
            await waitAjax();

            const yesButton = await waitFor(() =>
                first('input[value="Sim"].btn-primary') || first('input[id*="simButton"]'), 15000);

            if (!yesButton) {
                return done('not_found', 'Botão SIM da confirmação de endereço desconhecido não encontrado.');
            }

            if (!executeHandler(yesButton, 'onclick', 'click')) {
                return done('not_found', 'Botão SIM não possui onclick do RichFaces.');
            }

            logs.push('Confirmação SIM acionada para endereço desconhecido.');
            await waitAjax();

            const bindButton = await waitFor(() => first('input[id*="btnInserirParteProcesso"]'), 30000);
            if (!bindButton) {
                return done('not_found', 'Botão Vincular parte ao processo do Polo Passivo não encontrado.');
            }

            if (!executeHandler(bindButton, 'onclick', 'click')) {
                return done('not_found', 'Botão Vincular parte ao processo do Polo Passivo não possui onclick do RichFaces.');
            }

            logs.push('Polo Passivo vinculado com sucesso.');
            await waitAjax();

            return done('success', `Polo Passivo vinculado: INVESTIGADO - ${passivePartyName}.`);
        })();
        """;
    }

    /// <summary>
    /// Unlike the passive-pole script, this one uses fixed pauses (2 s, 0.5 s, 5 s, 1.5 s) rather
    /// than AJAX polling, and its executeHandler removes only 'return false;'. The secrecy block
    /// and the priority block each run only if their flag is true. The secrecy reason radio is
    /// matched by its exact value text and gets only a bubbling change event, not its inline
    /// handler. The priority option must match priorityText exactly after trimming, with case
    /// counted. A skipped block adds a log line instead.
    /// </summary>
    private static string BuildPreencherCaracteristicasScript(bool activateSecret, string priorityText)
    {
        // Priority is filled only when the text is not blank and, once trimmed, does not equal
        // "Sem prioridade" in any letter case. For example, null or "   " gives false, " sem
        // PRIORIDADE " gives false, and "Urgente" gives true. Because of the short-circuit &&,
        // Trim is never reached here for null or blank text.
        var shouldFillPriority = !string.IsNullOrWhiteSpace(priorityText) &&
                                 !string.Equals(priorityText.Trim(), "Sem prioridade", StringComparison.OrdinalIgnoreCase);
        // Trim is called whether or not priority will be filled, so the caller must pass a
        // non-null priorityText. The trimmed and escaped text sits between single quotes as
        // priorityText. The script compares it with each option's trimmed text.
        var escapedPriorityText = JsString(priorityText.Trim());
        // A C# bool interpolated directly would print as "True" or "False", which JavaScript does
        // not accept as a literal. So the flag is turned into the lowercase keyword by hand.
        var activateSecretLiteral = activateSecret ? "true" : "false";
        // Same conversion as activateSecret. This is the flag that decides in the script whether
        // the priority select is touched or the default is left as it is.
        var fillPriority = shouldFillPriority ? "true" : "false";

        // The template repeats the same allDocuments, queryAll, first and waitFor helpers as the
        // passive-pole script. The secrecy step waits for the radio named
        // frmSegredoSig:selectOneRadio with value "true". After Gravar it waits 5 s before the
        // priority select is looked up, so that select is searched only after the save has had
        // time to finish. Every failure returns at once with 'not_found' and a message naming the
        // missing element or handler.
        return $$"""
        (async () => {
            const logs = [];
            const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
            const done = (status, message) => ({ status, message, logs });
            const activateSecret = {{activateSecretLiteral}};
            const fillPriority = {{fillPriority}};
            const priorityText = '{{escapedPriorityText}}';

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
            const first = (selector) => queryAll(selector)[0] || null;
            const waitFor = async (resolver, timeoutMs) => {
                const startedAt = Date.now();
                while (Date.now() - startedAt < timeoutMs) {
                    const found = resolver();
                    if (found) return found;
                    await sleep(250);
                }
                return null;
            };
            const executeHandler = (element, attributeName, eventType) => {
                const handler = element.getAttribute(attributeName);
                if (!handler) return false;

                const fn = new Function('event', handler.replace('return false;', ''));
                fn.call(element, { type: eventType, target: element });
                return true;
            };

            const characteristicsTab = await waitFor(() => first('td#processoPrioridadeProcesso_lbl'), 30000);
            if (!characteristicsTab) {
                return done('not_found', 'Aba Características não encontrada.');
            }

            characteristicsTab.click();
            logs.push('Aba Características aberta.');
            await sleep(2000);

            if (activateSecret) {
                const secretYesRadio = await waitFor(() =>
                    first('input[name="frmSegredoSig:selectOneRadio"][value="true"]'), 30000);

                if (!secretYesRadio) {
                    return done('not_found', 'Radio Sim do Segredo de Justiça não encontrado.');
                }

                secretYesRadio.checked = true;
                if (!executeHandler(secretYesRadio, 'onclick', 'click')) {
                    return done('not_found', 'Radio Sim do Segredo de Justiça não possui onclick.');
                }

                logs.push('Segredo de Justiça selecionado: Sim.');
                await sleep(2000);

                const secretReasonRadio = await waitFor(() =>
                    first('input[id*="observacaoSegredo"][value="interesse público ou social (CPC, art. 189, I)"]'), 15000);

                if (!secretReasonRadio) {
                    return done('not_found', 'Motivo do sigilo não encontrado: interesse público ou social.');
                }

                secretReasonRadio.checked = true;
                secretReasonRadio.dispatchEvent(new Event('change', { bubbles: true }));
                logs.push('Motivo do sigilo selecionado: interesse público ou social.');
                await sleep(500);

                const saveSecretButton = await waitFor(() => first('input[id="frmSegredoSig:grvSegredo"]'), 15000);
                if (!saveSecretButton) {
                    return done('not_found', 'Botão Gravar sigilo não encontrado.');
                }

                if (!executeHandler(saveSecretButton, 'onclick', 'click')) {
                    return done('not_found', 'Botão Gravar sigilo não possui onclick.');
                }

                logs.push('Sigilo gravado.');
                await sleep(5000);
            } else {
                logs.push('Segredo de Justiça não solicitado no app.');
            }

            if (fillPriority) {
                const prioritySelect = await waitFor(() =>
                    first('select[id*="prioridadeProcesso"][id*="prioridadeProcessoDecoration"]'), 30000);

                if (!prioritySelect) {
                    return done('not_found', 'Select prioridade não encontrado.');
                }

                const option = [...prioritySelect.options]
                    .find(item => item.text.trim() === priorityText);

                if (!option) {
                    return done('not_found', `Opção de prioridade não encontrada: ${priorityText}.`);
                }

                prioritySelect.removeAttribute('tabindex');
                prioritySelect.removeAttribute('aria-hidden');
                prioritySelect.value = option.value;

                if (!executeHandler(prioritySelect, 'onchange', 'change')) {
                    return done('not_found', 'Select prioridade não possui onchange.');
                }

                logs.push(`Prioridade selecionada: ${priorityText}.`);
                await sleep(1500);

                const includePriorityButton = await waitFor(() => first('input[id="formAddPrioridadeProcesso:save"]'), 15000);
                if (!includePriorityButton) {
                    return done('not_found', 'Botão Incluir prioridade não encontrado.');
                }

                if (!executeHandler(includePriorityButton, 'onclick', 'click')) {
                    return done('not_found', 'Botão Incluir prioridade não possui onclick.');
                }

                logs.push('Prioridade incluída com sucesso.');
                await sleep(2000);
            } else {
                logs.push('Prioridade padrão Sem prioridade mantida.');
            }

            return done('success', 'Características preenchidas no PJe.');
        })();
        """;
    }

    /// <summary>The consulta pastes through the real clipboard (WPF, on the UI thread).</summary>
    private static Task SetClipboardTextAsync(string text) =>
        System.Windows.Application.Current.Dispatcher.InvokeAsync(() => WpfClipboard.SetText(text)).Task;
}

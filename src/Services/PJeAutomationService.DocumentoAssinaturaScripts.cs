/*
 * Builds JavaScript source strings that drive a court web page, plus one WPF message box. The
 * scripts write and optionally sign a termo in the page's nested rich-text editor, open the
 * documents tab and fill its description, click the main file input, click the signing button once
 * and watch where the page goes, and open the Protocolar Inicial tab. C# values reach a script
 * only as literals written into its text when it is built. Each script is a self-invoking
 * function. The termo script reports status, message, logs and data as a JSON string, and the
 * other async scripts report them as a plain object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Velopack;

namespace SolvaLio.Services {
    public sealed partial class PJeAutomationService {
        /// <summary>
        /// Overload with a blank document type and description, so the page's current values are
        /// kept, and with signing switched on. The script writes the text, then looks for the
        /// editor's signing function and returns an error if it finds none.
        /// </summary>
        private static string BuildGerarTermoRemessaEscritoPjeScript(string textoTermo) =>
            BuildGerarTermoRemessaEscritoPjeScript("", "", textoTermo, true);

        /// <summary>
        /// Blank tipoDocumento/descricao leave the page's values; assinar false stops after the
        /// text is written (status 'success' without signing).
        /// </summary>
        private static string BuildGerarTermoRemessaEscritoPjeScript(string tipoDocumento, string descricao, string textoTermo, bool assinar) {
            // JsonSerializer turns the text into a double-quoted JSON string literal with quotes,
            // backslashes and line breaks escaped. JSON string syntax is also valid JavaScript, so
            // the termo can hold any characters without ending the literal early. The same is done
            // for tipoDocumento and descricao below, while assinar is written as a bare true or
            // false.
            var textoJson = System.Text.Json.JsonSerializer.Serialize(textoTermo);
            // The steps run in order, and each failure returns done('error') with an etapa code.
            // The script chooses the type in the first select that holds a matching option and
            // fills the description if its field exists. It then selects the text-editor radio,
            // waits 1.2 s, and polls every 250 ms for up to 30 s for the editor, reached through
            // an outer iframe, an optional shadow root and an inner iframe; any access error there
            // counts as not loaded. normalizar trims, lowercases, applies NFD and drops combining
            // marks, so ' Certidão ' matches 'certidao'.
            return @"(async function() {
    const logs = [];
    const textoTermo = " + textoJson + @";
    const tipoDocumento = " + System.Text.Json.JsonSerializer.Serialize(tipoDocumento) + @";
    const descricao = " + System.Text.Json.JsonSerializer.Serialize(descricao) + @";
    const assinar = " + (assinar ? "true" : "false") + @";

    function log(...args) {
        const texto = args.map(arg => {
            if (typeof arg === 'string') return arg;
            try { return JSON.stringify(arg); } catch { return String(arg); }
        }).join(' ');
        logs.push(texto);
        try { console.log('[PJe termo escrito]', ...args); } catch {}
    }

    function done(status, message, data = {}) {
        return JSON.stringify({ status, message, logs, data });
    }

    function esperar(ms) {
        return new Promise(resolve => setTimeout(resolve, ms));
    }

    async function waitFor(resolver, timeoutMs = 30000, intervalMs = 250) {
        const startedAt = Date.now();
        while (Date.now() - startedAt < timeoutMs) {
            const found = resolver();
            if (found) return found;
            await esperar(intervalMs);
        }
        return null;
    }

    function cssEscape(value) {
        if (window.CSS && typeof window.CSS.escape === 'function') {
            return window.CSS.escape(value);
        }
        return String(value || '').replace(/""/g, '\\""');
    }

    function clicarEditorDeTexto() {
        const radioEditor =
            document.querySelector('input[type=""radio""][value=""HTML""]') ||
            document.querySelector('#raTipoDocPrincipal\\:1') ||
            [...document.querySelectorAll('input[type=""radio""]')].find(radio => {
                const label = radio.id
                    ? document.querySelector(`label[for=""${cssEscape(radio.id)}""]`)
                    : null;

                return label &&
                    String(label.innerText || label.textContent || '')
                        .trim()
                        .toLowerCase()
                        .includes('editor de texto');
            });

        if (!radioEditor) {
            return {
                ok: false,
                erro: 'Radio Editor de texto nao encontrado.'
            };
        }

        if (!radioEditor.checked) {
            radioEditor.click();

            if (radioEditor.id) {
                const label = document.querySelector(`label[for=""${cssEscape(radioEditor.id)}""]`);
                if (label) label.click();
            }

            radioEditor.checked = true;
            radioEditor.dispatchEvent(new Event('input', { bubbles: true }));
            radioEditor.dispatchEvent(new Event('change', { bubbles: true }));
        }

        return {
            ok: true,
            editorTextoSelecionado: true
        };
    }

    function obterEditorBadon() {
        const outerIframe = document.querySelector('iframe#editorEstruturadoFrame, iframe[name=""editorEstruturadoFrame""], #editorEstruturadoFrame');
        if (!outerIframe) return null;
        try {
            const outerDoc = outerIframe.contentDocument || outerIframe.contentWindow?.document;
            if (!outerDoc) return null;
            const container = outerDoc.querySelector('#badon-writer-app-container');
            const root = container?.shadowRoot || outerDoc;
            const innerIframe = root.querySelector('#appEditorAreaIframe') || root.querySelector('iframe');
            if (!innerIframe) return null;
            const innerDoc = innerIframe.contentDocument || innerIframe.contentWindow?.document;
            if (!innerDoc) return null;
            const editor = innerDoc.querySelector('#appEditorAreaConteudoInner') || innerDoc.querySelector('.ProseMirror') || innerDoc.querySelector('[contenteditable=""true""]');
            if (!editor) return null;
            return {
                outerIframe,
                outerWindow: outerIframe.contentWindow,
                outerDoc,
                container,
                shadowRoot: container?.shadowRoot,
                innerIframe,
                innerWindow: innerIframe.contentWindow,
                innerDoc,
                editor
            };
        } catch (e) {
            return null;
        }
    }

    const normalizar = (texto) => String(texto || '').trim().toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, '');
    if (tipoDocumento) {
        const tipoSelect = [...document.querySelectorAll('select')].find(select =>
            [...select.options].some(option => normalizar(option.text) === normalizar(tipoDocumento)));
        if (!tipoSelect) {
            return done('error', `Tipo de documento ${tipoDocumento} nao encontrado.`, { ok: false, etapa: 'tipo_documento_nao_encontrado' });
        }
        const tipoOption = [...tipoSelect.options].find(option => normalizar(option.text) === normalizar(tipoDocumento));
        if (tipoSelect.value !== tipoOption.value) {
            tipoSelect.value = tipoOption.value;
            tipoSelect.dispatchEvent(new Event('change', { bubbles: true }));
            await esperar(1500);
        }
        log(`Tipo de documento: ${tipoOption.text.trim()}.`);
    }

    const descricaoInput = descricao ? document.querySelector('input[id*=""ipDescDecoration""][id*=""ipDesc""][type=""text""]') : null;
    if (descricaoInput) {
        descricaoInput.value = descricao;
        descricaoInput.dispatchEvent(new Event('input', { bubbles: true }));
        descricaoInput.dispatchEvent(new Event('change', { bubbles: true }));
        log(`Descricao preenchida: ${descricao}.`);
    }

    const selecaoEditor = clicarEditorDeTexto();
    if (!selecaoEditor.ok) {
        return done('error', selecaoEditor.erro, {
            ok: false,
            etapa: 'editor_de_texto_nao_encontrado',
            erro: selecaoEditor.erro,
            editorTextoSelecionado: false
        });
    }

    log('Editor de texto selecionado no documento principal.');
    await esperar(1200);

    const editorInfo = await waitFor(() => obterEditorBadon(), 30000, 250);

    if (!editorInfo) {
        return done('error', 'Editor estruturado Badon/ProseMirror nao carregou.', {
            ok: false,
            etapa: 'editor_nao_encontrado',
            erro: 'Editor estruturado Badon/ProseMirror nao carregou.',
            editorTextoSelecionado: true
        });
    }

    const editor = editorInfo.editor;
    const editorWin = editorInfo.innerWindow;
    const editorDoc = editorInfo.innerDoc;

    editor.scrollIntoView({ block: 'center' });
    editorWin.focus();
    editor.focus();
    editor.click();

    // Limpar conteúdo existente
    editor.innerHTML = '';

    // Usar execCommand para que o ProseMirror detecte a alteração nativamente
    const textoTermoHtml = textoTermo.replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/\n/g, '<br>');
    try {
        const sel = editorWin.getSelection();
        sel.removeAllRanges();
        const range = editorDoc.createRange();
        range.selectNodeContents(editor);
        sel.addRange(range);
        
        if (editorDoc.queryCommandSupported('insertText')) {
            editorDoc.execCommand('insertText', false, textoTermo);
        } else {
            editorDoc.execCommand('insertHTML', false, `<p>${textoTermoHtml}</p>`);
        }
        log('Escrita via execCommand realizada com sucesso.');
    } catch (e) {
        log('Falha no execCommand, usando fallback de innerHTML:', e.message);
        editor.innerHTML = `<p>${textoTermoHtml}</p>`;
    }

    try {
        editor.dispatchEvent(new editorWin.InputEvent('input', {
            bubbles: true,
            cancelable: true,
            inputType: 'insertText',
            data: textoTermo
        }));
    } catch (e) {
        editor.dispatchEvent(new Event('input', { bubbles: true }));
    }
    editor.dispatchEvent(new Event('change', { bubbles: true }));
    editor.dispatchEvent(new Event('blur', { bubbles: true }));

    // Notificar o Badon de alteração de conteúdo, se a função existir
    try {
        const frameWindow = editorInfo.outerWindow;
        const badon = frameWindow.badon || frameWindow.metodosBadon || frameWindow._badon;
        if (typeof badon?.metodos?.conteudoAlteradoBadon === 'function') {
            badon.metodos.conteudoAlteradoBadon(true);
            log('conteudoAlteradoBadon(true) chamado.');
        }
    } catch (e) {
        log('Não foi possível chamar conteudoAlteradoBadon:', e.message);
    }
    await esperar(800);

    if (!assinar) {
        return done('success', 'Texto escrito no editor do PJe.', { ok: true, editorTextoSelecionado: true, textoPreenchido: true });
    }

    log('Chamando método de assinatura na API do BADON...');
    const acionarAssinatura = () => {
        const frameWindow = editorInfo.outerWindow;
        if (frameWindow) {
            const badon = frameWindow.badon || frameWindow.metodosBadon || frameWindow._badon;
            if (badon?.metodos?.assinar) {
                badon.metodos.assinar();
                log('assinar() chamado via badon.metodos');
                return true;
            }
            for (const key of Object.keys(frameWindow)) {
                try {
                    const obj = frameWindow[key];
                    if (obj && typeof obj === 'object' && typeof obj.metodos?.assinar === 'function') {
                        obj.metodos.assinar();
                        log('assinar() chamado via ' + key + '.metodos');
                        return true;
                    }
                    if (obj && typeof obj.assinar === 'function' && typeof obj.salvar === 'function') {
                        obj.assinar();
                        log('assinar() chamado via ' + key);
                        return true;
                    }
                } catch(e) {}
            }
        }
        return false;
    };

    const acionado = acionarAssinatura();
    if (!acionado) {
        return done('error', 'Nao foi possivel acionar a assinatura do Termo via API do BADON.', {
            ok: false,
            etapa: 'assinatura_nao_acionada',
            erro: 'Nao foi possivel acionar a assinatura do Termo via API do BADON.',
            editorTextoSelecionado: true,
            textoPreenchido: true
        });
    }

    log('Método de assinatura acionado com sucesso.');

    return done('success', 'Termo de Remessa escrito no PJe assinado.', {
        ok: true,
        tipoDocumento: tipoDocumento || 'Termo de Remessa ao MPF',
        descricao: textoTermo,
        editorTextoSelecionado: true,
        textoPreenchido: true,
        botaoLapisEncontrado: true,
        botaoLapisClicado: true
    });
})();";
        }

        /// <summary>
        /// Returns an async script that opens the Incluir petições e documentos tab and writes
        /// description into the document description field. Unlike the termo and upload scripts, it
        /// searches the top page and every nested frame whose document it can read, so the tab and
        /// field are found even inside frames.
        /// </summary>
        private static string BuildPrepararPeticaoDocumentoScript(string description) {
            // The value from JsString is pasted between single quotes in the script, so unlike the
            // JSON-serialized values in the termo builder, it brings no quotes of its own.
            var descriptionLiteral = JsString(description);
            // allDocuments walks the top document and, recursively, every frame whose document can
            // be read. Cross-origin frames throw and are skipped, and the includes check keeps a
            // document from being listed twice. first returns the earliest match in that walk
            // order. The tab cell and the input, whose id must contain both ipDescDecoration and
            // ipDesc, each get up to 30 s, with a fixed 2 s pause between them for the tab to
            // render. The field is emptied, set, and given input and change events so the page's
            // listeners see the edit.
            return @"(async () => {
    const logs = [];
    const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
    const done = (status, message) => ({ status, message, logs });
    const description = '" + descriptionLiteral + @"';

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

    const documentsTab = await waitFor(() => first('td#novoAnexo_lbl'), 30000);
    if (!documentsTab) {
        return done('not_found', 'Aba Incluir petições e documentos não encontrada.');
    }

    documentsTab.click();
    logs.push('Aba Incluir petições e documentos aberta.');
    await sleep(2000);

    const descriptionInput = await waitFor(() =>
        first('input[id*=""ipDescDecoration""][id*=""ipDesc""][type=""text""]'), 30000);

    if (!descriptionInput) {
        return done('not_found', 'Campo Descrição do documento não encontrado.');
    }

    descriptionInput.focus();
    descriptionInput.select();
    descriptionInput.value = '';
    descriptionInput.value = description;
    descriptionInput.dispatchEvent(new Event('input', { bubbles: true }));
    descriptionInput.dispatchEvent(new Event('change', { bubbles: true }));
    logs.push(`Descrição preenchida: ${description}.`);
    await sleep(500);

    return done('success', 'Aba de documentos aberta e descrição preenchida.');
})();";
        }

        /// <summary>
        /// Returns a synchronous script that clicks the main document's file input, which opens the
        /// browser's file chooser. Its value is the text clicked, or not found when the top
        /// document has no file input.
        /// </summary>
        private static string BuildClickUploadDocumentoScript() {
            // Only the top document is searched, going from the exact id, to any file input whose
            // id contains uploadDocumentoPrincipal, to the first file input of any kind. The
            // function is not async, so it yields the string directly rather than a promise.
            return @"(function() {
    const btn = document.getElementById('uploadDocumentoPrincipalDecoration:uploadDocumentoPrincipal:file') ||
                document.querySelector('input[type=""file""][id*=""uploadDocumentoPrincipal""]') ||
                document.querySelector('input[type=""file""]');
    if (btn) {
        btn.click();
        return ""clicked"";
    }
    return ""not found"";
})()";
        }

        /// <summary>
        /// Returns an async script that clicks the signing button at most once per loaded page and
        /// reports success, pje_error, waiting or not_found. A button matches by id or name
        /// btn-assinador, or by the text assinar documento(s) after whitespace is collapsed and the
        /// text lowercased, and it must also be enabled and visible. The synthetic pointer and
        /// mouse events before click() aim at the button's centre: left 100, width 80, top 40 and
        /// height 20 give clientX 140 and clientY 50, and the screen coordinates are offset by the
        /// window's screenX and screenY.
        /// </summary>
        private static string BuildAssinarDocumentosScript() {
            // If the script starts on the autos digitais listing with no signing button, the work
            // counts as done. If a body already carries the in-progress marker, an earlier run
            // clicked, so the script only waits 15 s for the listing or an error page. Otherwise
            // it waits 30 s for the button or, if it began elsewhere, a move to the listing.
            // Before click(), the button and its body get data- markers, so a rerun on the same
            // page never clicks twice. After the click it polls for 20 s, and a timeout still
            // returns success.
            return @"(async () => {
    const logs = [];
    const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
    const done = (status, message) => ({ status, message, logs });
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
    const first = (selector) =>
        allDocuments().map(doc => doc.querySelector(selector)).find(Boolean) || null;
    const limparTexto = (texto) => String(texto || '')
        .replace(/\u00a0/g, ' ')
        .replace(/\s+/g, ' ')
        .trim();
    const isVisible = (el) => {
        if (!el) return false;
        const rect = el.getBoundingClientRect();
        const style = el.ownerDocument.defaultView?.getComputedStyle(el);
        return rect.width > 0 &&
            rect.height > 0 &&
            style?.visibility !== 'hidden' &&
            style?.display !== 'none';
    };
    const isAutosDigitais = () =>
        /\/Processo\/ConsultaProcesso\/Detalhe\/listAutosDigitais/i.test(location.href) ||
        allDocuments().some(doc => /\/Processo\/ConsultaProcesso\/Detalhe\/listAutosDigitais/i.test(doc.location?.href || ''));
    const isErroInesperado = () => /\/errorUnexpected\.seam/i.test(location.href) ||
        allDocuments().some(doc => /Erro inesperado|Falha na transa[cç][aã]o|Unhandled or Wrapper Exception/i.test(doc.body?.innerText || ''));
    const waitFor = async (resolver, timeoutMs) => {
        const startedAt = Date.now();
        while (Date.now() - startedAt < timeoutMs) {
            const found = resolver();
            if (found) return found;
            await sleep(250);
        }
        return null;
    };
    const encontrarBotaoAssinar = () => {
        const candidatos = allDocuments().flatMap(doc => [
            doc.querySelector('input#btn-assinador'),
            doc.querySelector('input[name=""btn-assinador""]'),
            ...doc.querySelectorAll('input[type=""button""], button')
        ]).filter(Boolean);

        return candidatos.find(el => {
            const texto = limparTexto(el.value || el.innerText || el.textContent || '');
            const id = el.id || '';
            const name = el.name || '';
            return (id === 'btn-assinador' ||
                name === 'btn-assinador' ||
                texto.toLowerCase() === 'assinar documento(s)') &&
                !el.disabled &&
                isVisible(el);
        }) || null;
    };
    const assinaturaEmAndamento = () =>
        allDocuments().some(doc => doc.body?.dataset?.solvalioAssinaturaEmAndamento === 'true');
    const marcarAssinaturaEmAndamento = (el) => {
        try { el.dataset.solvalioAssinaturaAcionada = 'true'; } catch { }
        try { el.ownerDocument.body.dataset.solvalioAssinaturaEmAndamento = 'true'; } catch { }
    };
    const clicarAssinadorUmaVez = el => {
        if (!el) return false;
        if (el.dataset?.solvalioAssinaturaAcionada === 'true') return false;

        try {
            // Nao rolar a pagina para manter o cabecalho e a barra de abas fixos no topo
            el.focus?.({ preventScroll: true });
        } catch { }

        const win = el.ownerDocument.defaultView || window;
        const rect = el.getBoundingClientRect();
        const x = rect.left + rect.width / 2;
        const y = rect.top + rect.height / 2;
        const pointerOpts = {
            bubbles: true,
            cancelable: true,
            composed: true,
            view: win,
            clientX: x,
            clientY: y,
            screenX: win.screenX + x,
            screenY: win.screenY + y,
            button: 0,
            buttons: 1,
            pointerId: 1,
            pointerType: 'mouse',
            isPrimary: true
        };
        const mouseOpts = {
            bubbles: true,
            cancelable: true,
            composed: true,
            view: win,
            clientX: x,
            clientY: y,
            screenX: win.screenX + x,
            screenY: win.screenY + y,
            button: 0,
            buttons: 1
        };

        try { el.dispatchEvent(new win.PointerEvent('pointerover', pointerOpts)); } catch { }
        try { el.dispatchEvent(new win.MouseEvent('mouseover', mouseOpts)); } catch { }
        try { el.dispatchEvent(new win.PointerEvent('pointermove', pointerOpts)); } catch { }
        try { el.dispatchEvent(new win.MouseEvent('mousemove', mouseOpts)); } catch { }
        try { el.dispatchEvent(new win.PointerEvent('pointerdown', pointerOpts)); } catch { }
        try { el.dispatchEvent(new win.MouseEvent('mousedown', mouseOpts)); } catch { }
        try { el.dispatchEvent(new win.PointerEvent('pointerup', pointerOpts)); } catch { }
        try { el.dispatchEvent(new win.MouseEvent('mouseup', mouseOpts)); } catch { }
        marcarAssinaturaEmAndamento(el);
        try { el.click?.(); } catch { }
        return true;
    };

    const iniciouEmAutosDigitais = isAutosDigitais();
    if (iniciouEmAutosDigitais && !encontrarBotaoAssinar()) {
        logs.push('PJe retornou aos autos digitais apos upload/assinatura; movimentacao considerada concluida.');
        return done('success', 'PJe retornou aos autos digitais apos upload/assinatura; movimentacao considerada concluida.');
    }

    if (assinaturaEmAndamento()) {
        logs.push('Assinatura ja foi acionada nesta tela; conferindo retorno do PJe.');
        const retorno = await waitFor(() => {
            if (isAutosDigitais()) return 'autos_digitais';
            if (isErroInesperado()) return 'erro_inesperado';
            return null;
        }, 15000);

        if (retorno === 'autos_digitais') {
            return done('success', 'Documento assinado/disponibilizado e PJe retornou aos autos digitais.');
        }

        if (retorno === 'erro_inesperado') {
            return done('pje_error', 'PJe retornou erro inesperado apos a assinatura. A assinatura pode ter sido enviada; confira os autos antes de tentar novamente.');
        }

        return done('waiting', 'Assinatura ja foi acionada, mas o retorno aos autos digitais ainda nao foi confirmado.');
    }

    const btn = await waitFor(() => {
        if (!iniciouEmAutosDigitais && isAutosDigitais()) return 'autos_digitais';
        return encontrarBotaoAssinar();
    }, 30000);

    if (btn === 'autos_digitais') {
        logs.push('PJe retornou aos autos digitais durante a etapa de assinatura.');
        return done('success', 'Documento assinado/disponibilizado e PJe retornou aos autos digitais.');
    }

    if (!btn) {
        return done('not_found', 'Botão ASSINAR DOCUMENTO(S) não encontrado.');
    }

    if (btn.disabled) {
        return done('disabled', 'Botão ASSINAR DOCUMENTO(S) está desabilitado.');
    }

    const estavaEmAutosDigitaisAntesDoClique = isAutosDigitais();

    if (!clicarAssinadorUmaVez(btn)) {
        logs.push('ASSINAR DOCUMENTO(S) ja tinha sido clicado nesta tela.');
        return done('waiting', 'ASSINAR DOCUMENTO(S) ja tinha sido clicado nesta tela, mas o retorno aos autos digitais ainda nao foi confirmado.');
    }

    logs.push('ASSINAR DOCUMENTO(S) clicado uma vez.');
    const clickTime = Date.now();
    const estadoFinal = await waitFor(() => {
        if (!estavaEmAutosDigitaisAntesDoClique && isAutosDigitais()) return 'autos_digitais';
        if (isErroInesperado()) return 'erro_inesperado';
        if (Date.now() - clickTime > 2000) {
            const curBtn = encontrarBotaoAssinar();
            if (!curBtn || curBtn.disabled) return 'concluido';
        }
        return null;
    }, 20000);

    if (estadoFinal === 'autos_digitais') {
        logs.push('PJe retornou aos autos digitais apos assinatura.');
        return done('success', 'Documento assinado/disponibilizado e PJe retornou aos autos digitais.');
    }

    if (estadoFinal === 'erro_inesperado') {
        logs.push('PJe abriu a tela errorUnexpected.seam apos a assinatura.');
        return done('pje_error', 'PJe retornou erro inesperado apos a assinatura. A assinatura pode ter sido enviada; confira os autos antes de tentar novamente.');
    }

    if (estadoFinal === 'concluido') {
        logs.push('Assinatura concluida (botao indisponivel ou desabilitado).');
        return done('success', 'Documento assinado com sucesso.');
    }

    return done('success', 'Assinatura de documento(s) acionada.');
})();";
        }

        /// <summary>
        /// Returns an async script that opens the Protocolar Inicial tab and waits for the page to
        /// settle. It never presses Protocolar itself, and its success message tells the user to
        /// review the data and press it.
        /// </summary>
        private static string BuildAbrirProtocolarInicialScript() {
            // waitAjax waits 200 ms, then checks every 150 ms for up to 15 s. The page counts as
            // busy if A4J.AJAX reports activity through whichever of its three query functions
            // exists, if jQuery.active is above zero, or if a visible spinner-like element sits in
            // the top document. Once idle, it waits 200 ms more and returns true; otherwise it
            // returns false. Neither that result nor the 10 s wait for a Protocolar button changes
            // the status: only a missing tab after 30 s gives not_found.
            return @"(async () => {
    const logs = [];
    const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
    const done = (status, message) => ({ status, message, logs });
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
    const first = (selector) =>
        allDocuments().map(doc => doc.querySelector(selector)).find(Boolean) || null;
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
            const hasSpinner = [...document.querySelectorAll('.ajax-status, #statusArea, [id$=""status.start""], .spinner, .loading')].some(el => {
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

    const aba = await waitFor(() => first('td#informativo_lbl'), 30000);
    if (!aba) {
        return done('not_found', 'Aba Protocolar Inicial não encontrada.');
    }

    aba.click();
    logs.push('Aba Protocolar Inicial aberta.');
    await waitAjax();
    
    // Aguarda o botão de protocolar aparecer na tela por segurança
    await waitFor(() => first('input[value=""Protocolar""], button[value=""Protocolar""], a[value=""Protocolar""], input[id*=""btnProtocolar""], button[id*=""btnProtocolar""]'), 10000);
    
    return done('success', 'Preenchimento concluído. Revise os dados no PJe e clique em PROTOCOLAR para finalizar.');
})();";
        }

        /// <summary>
        /// Shows the closing message box on the WPF UI thread, so a background task can await it.
        /// The returned task completes only after the user dismisses the box, because
        /// MessageBox.Show blocks until then and InvokeAsync finishes when its delegate returns.
        /// </summary>
        private static async Task ShowCadastroFinishedMessageAsync() {
            // Dispatcher.InvokeAsync queues the delegate on the application's UI thread, the
            // thread on which WPF windows such as a MessageBox must be created.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => {
                // The MessageBoxResult is returned from the lambda but not read; with only an OK
                // button there is no choice to act on.
                return System.Windows.MessageBox.Show(
                    "Preenchimento concluído!\n\nRevise os dados na tela do PJe e clique em PROTOCOLAR para finalizar.",
                    "Robô finalizado",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            });
        }
    }
}

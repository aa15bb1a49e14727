/*
 * Builds a JavaScript routine that fills in and submits the ePol external-movement form in the
 * loaded page. It opens the case menu and clicks the isAutomatico toggle. It then sets sentido,
 * processo, UF SP, destinatário, tipo, the optional prazo and the seção/subseção derived from the
 * process number, and finally the termo de remessa when one is requested. Most steps poll the DOM
 * with timeouts and push changes to AngularJS through DOM events and scope calls. Before saving,
 * the tipo is re-selected until it holds for 1.2 s, and after confirming, the script waits up to
 * 45 s for a visible success notice.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using SolvaLio.Models;

namespace SolvaLio.Services;
#pragma warning disable CA1416

public sealed partial class PJeAutomationService
{
    /// <summary>
    /// The arguments become JSON literals in the script. A non-empty termoRemessa is matched ahead
    /// of termoRemessaTexto, first as an exact option value, then as an accent- and
    /// case-insensitive substring; step 7 runs only if either one is set. processo picks the
    /// subseção: its last ".dddd" group is the foro, so 1234567-89.2024.4.03.6143 gives 6143, which
    /// maps to Limeira, and an unmapped foro falls back to Americana. sentido is compared with
    /// option text that normalize has uppercased and stripped of accents, so it only matches when
    /// written that way. A prazoDias of 0 or less skips the prazo field.
    /// </summary>
    private static string BuildExecutarMovimentacaoEpolScript(
        string tipoMovimentacao,
        string tipoMovimentacaoTexto,
        string termoRemessa,
        string termoRemessaTexto,
        string processo,
        string sentido = "SAIDA",
        int prazoDias = 0)
    {
        // The raw literal leaves JavaScript braces and backticks untouched, so values enter only
        // through the Replace chain. JsonSerializer turns each string into a quoted, escaped JS
        // string literal; a null becomes null, which normalize reads as empty. The prazo goes in
        // as a bare invariant-culture integer, so the __PRAZO__ > 0 test compares numbers.
        // __TIPO__ cannot match inside __TIPO_TEXTO__, nor __TERMO__ inside __TERMO_TEXTO__,
        // because the longer tokens have one underscore after the stem. The script's final
        // expression is the promise, with any rejection turned into an "erro: " string instead of
        // being thrown.
        return """
async function waitForVisible(selector, timeout = 15000) {
  return new Promise((resolve, reject) => {
    const check = () => {
      const el = document.querySelector(selector);
      if (el && el.offsetParent !== null) return el;
      return null;
    };
    const el = check();
    if (el) return resolve(el);
    const observer = new MutationObserver(() => {
      const el = check();
      if (el) { observer.disconnect(); resolve(el); }
    });
    observer.observe(document.body, { childList: true, subtree: true, attributes: true });
    setTimeout(() => { observer.disconnect(); reject(new Error(`Timeout: "${selector}"`)); }, timeout);
  });
}

async function waitForOptionalVisible(selector, timeout = 10000) {
  try {
    return await waitForVisible(selector, timeout);
  } catch {
    return null;
  }
}

async function executarMovimentacao(tipoMovimentacao, termoRemessa) {

  const normalize = value => (value || '')
    .normalize('NFD')
    .replace(/[\u0300-\u036f]/g, '')
    .replace(/\s+/g, ' ')
    .trim()
    .toUpperCase();

  const normalizeRemittance = value => normalize(value)
    .replace(/^CERTIDAO\s+MOVIMENTACAO\s*-\s*/, '')
    .replace(/^CERTIDAO\s*-\s*/, '')
    .replace(/\s*-\s*DESATIVADA$/, '')
    .trim();

  const notifyAngularSelect = select => {
    select.dispatchEvent(new Event('input', { bubbles: true }));
    select.dispatchEvent(new Event('change', { bubbles: true }));
    select.dispatchEvent(new Event('blur', { bubbles: true }));

    try {
      if (window.angular) {
        const element = angular.element(select);
        element.triggerHandler('change');
        const scope = element.scope() || element.isolateScope();
        scope?.$applyAsync?.();
      }
    } catch { }
  };

  const selectOption = (select, value, text, fieldName, required = true, allowValueFallback = true) => {
    if (!select) {
      if (required) throw new Error(`${fieldName} não encontrado.`);
      return null;
    }

    const options = [...select.options];
    const normalizedText = normalize(text);
    const normalizedRemittanceText = normalizeRemittance(text);
    const code = normalizedText.split(' - ')[0];
    const selected =
      options.find(option => normalize(option.textContent) === normalizedText) ||
      options.find(option => normalizedText && normalize(option.textContent).includes(normalizedText)) ||
      options.find(option => normalizedRemittanceText && normalizeRemittance(option.textContent) === normalizedRemittanceText) ||
      options.find(option => normalizedRemittanceText && normalizeRemittance(option.textContent).includes(normalizedRemittanceText)) ||
      options.find(option => normalizedRemittanceText && normalizedRemittanceText.includes(normalizeRemittance(option.textContent))) ||
      options.find(option => code && normalize(option.textContent).startsWith(code + ' - ')) ||
      (allowValueFallback ? options.find(option => value && option.value === value) : null);

    if (!selected) {
      if (required) {
        const available = options.map(option => option.textContent.trim()).join(' | ');
        throw new Error(`${fieldName} "${text || value}" não encontrado. Opções disponíveis: ${available}`);
      }
      return null;
    }

    selected.selected = true;
    select.value = selected.value;
    notifyAngularSelect(select);
    return selected;
  };

  const movementTypeMatches = (select, text) => {
    if (!select || select.selectedIndex < 0) return false;
    const currentText = normalize(select.options[select.selectedIndex]?.textContent || '');
    return currentText === normalize(text);
  };

  const selectMovementTypeStable = async (timeout = 15000, stableFor = 1200) => {
    const startedAt = Date.now();
    let stableSince = 0;

    while (Date.now() - startedAt < timeout) {
      const select = document.querySelector('#tipo-movimentacao-procedimento');
      if (!select || !(await waitForOptions(select, 2, 2000))) {
        stableSince = 0;
        await new Promise(r => setTimeout(r, 250));
        continue;
      }

      if (!movementTypeMatches(select, __TIPO_TEXTO__)) {
        selectOption(
          select,
          tipoMovimentacao,
          __TIPO_TEXTO__,
          'Tipo de movimentação',
          true,
          false);
        stableSince = 0;
      } else if (!stableSince) {
        stableSince = Date.now();
      } else if (Date.now() - stableSince >= stableFor) {
        return select.options[select.selectedIndex];
      }

      await new Promise(r => setTimeout(r, 200));
    }

    const select = document.querySelector('#tipo-movimentacao-procedimento');
    const atual = select?.options?.[select.selectedIndex]?.textContent?.trim() || '(nenhum)';
    throw new Error(
      `Tipo de movimentação não permaneceu selecionado como "${__TIPO_TEXTO__}". ` +
      `Valor atual no ePol: "${atual}".`);
  };

  const normalizeForLooseMatch = value => normalize(value)
    .replace(/[^A-Z0-9]+/g, ' ')
    .replace(/\bSAO\s+PAULO\b/g, 'SP')
    .replace(/\s+/g, ' ')
    .trim();

  const waitForElement = async (factory, timeout = 15000) => {
    const start = Date.now();
    while (Date.now() - start < timeout) {
      const el = factory();
      if (el) return el;
      await new Promise(r => setTimeout(r, 250));
    }
    return null;
  };

  const waitForOptions = async (select, minCount = 2, timeout = 15000) => {
    const start = Date.now();
    while (Date.now() - start < timeout) {
      if (select && select.options.length >= minCount) {
        const hasValid = [...select.options].some(opt => opt.value && opt.value.trim() !== '' && !opt.textContent.includes('Selecione'));
        if (hasValid) return true;
      }
      await new Promise(r => setTimeout(r, 250));
    }
    return false;
  };

  const garantirUfSp = async () => {
    const selectUf = await waitForElement(() => document.querySelector('#uf-movimentacao'), 15000);
    if (!selectUf) return;

    const currentOption = selectUf.options[selectUf.selectedIndex];
    const currentText = normalize(currentOption?.textContent || selectUf.value || '');
    if (currentText === 'SP' || normalize(selectUf.value) === 'SP') return;

    const optionSp = [...selectUf.options].find(option => {
      const txt = normalize(option.textContent || option.value || '');
      return txt === 'SP' || txt.includes('SAO PAULO');
    });
    if (optionSp) {
      optionSp.selected = true;
      selectUf.value = optionSp.value;
      notifyAngularSelect(selectUf);
      await new Promise(r => setTimeout(r, 800));
    }
  };

  const selectSectionOption = (select, text) => {
    if (!select) return null;

    const normalizedText = normalizeForLooseMatch(text);
    const textTokens = normalizedText.split(' ').filter(Boolean);
    const selected = [...select.options].find(option => {
      const optionText = normalizeForLooseMatch(option.textContent);
      return optionText === normalizedText ||
        optionText.includes(normalizedText) ||
        textTokens.every(token => optionText.includes(token));
    });

    if (!selected) return null;

    selected.selected = true;
    select.value = selected.value;
    notifyAngularSelect(select);
    return selected;
  };

  const findAngularController = element => {
    try {
      if (!window.angular) return null;
      let current = element;
      while (current) {
        const scope = angular.element(current).scope() || angular.element(current).isolateScope();
        if (scope?.ctrl) return { scope, ctrl: scope.ctrl };
        current = current.parentElement;
      }
    } catch { }

    return null;
  };

  const findRemittanceObject = (ctrl, selected, text, value) => {
    const list = ctrl?.listaTermoRemessa || [];
    const normalizedText = normalizeRemittance(text);
    return list.find(item => String(item?.id) === String(value)) ||
      list.find(item => String(item?.id) === String(selected?.value)) ||
      list.find(item => normalizeRemittance(item?.nome) === normalizedText) ||
      list.find(item => normalizedText && normalizeRemittance(item?.nome).includes(normalizedText)) ||
      list.find(item => normalizedText && normalizedText.includes(normalizeRemittance(item?.nome))) ||
      null;
  };

  const selectRemittanceTerm = (select, value, text) => {
    const selected = selectOption(select, value, text, 'Termo de remessa', true);
    const angularContext = findAngularController(select);
    const termo = findRemittanceObject(angularContext?.ctrl, selected, text, value);

    if (angularContext?.ctrl && termo) {
      angularContext.ctrl.andamento = angularContext.ctrl.andamento || {};
      angularContext.ctrl.andamento.termoRemessa = termo;
      angularContext.scope.$applyAsync?.();
    }

    selected.selected = true;
    select.value = selected.value;
    notifyAngularSelect(select);
    return selected;
  };

  const selecionarTermoRemessa = alvo => {
    const limparTexto = texto => String(texto || '')
      .replace(/\u00a0/g, ' ')
      .replace(/\s+/g, ' ')
      .trim();

    const normalizar = texto => limparTexto(texto)
      .toLowerCase()
      .normalize('NFD')
      .replace(/[\u0300-\u036f]/g, '');

    const dispararEventosSelect = select => {
      select.dispatchEvent(new Event('input', { bubbles: true }));
      select.dispatchEvent(new Event('change', { bubbles: true }));

      try {
        if (window.angular) {
          const ngEl = angular.element(select);
          ngEl.triggerHandler('input');
          ngEl.triggerHandler('change');

          const scope = ngEl.scope() || ngEl.isolateScope();
          if (scope && scope.$root && !scope.$root.$$phase) {
            scope.$applyAsync();
          }
        }
      } catch (e) {
        console.warn('Erro ao acionar AngularJS depois de selecionar Termo de remessa:', e);
      }
    };

    const encontrarSelectTermoRemessa = () => (
      document.querySelector('#termo-movimentacao-procedimento') ||
      [...document.querySelectorAll('select')].find(sel => {
        const textos = [...sel.options]
          .map(opt => limparTexto(opt.text || opt.textContent || opt.getAttribute('label') || ''))
          .join(' | ');
        return /Certidão Movimentação/i.test(textos) && /Remessa/i.test(textos);
      })
    );

    const select = encontrarSelectTermoRemessa();
    if (!select) {
      return {
        ok: false,
        erro: 'Select do Termo de remessa não encontrado.',
        alvo,
        selecionado: null,
        opcoes: []
      };
    }

    const alvoOriginal = limparTexto(alvo);
    const alvoNormalizado = normalizar(alvoOriginal);
    const opcoes = [...select.options]
      .map(opt => ({
        option: opt,
        value: String(opt.value || ''),
        text: limparTexto(opt.text || opt.textContent || opt.getAttribute('label') || ''),
        label: limparTexto(opt.getAttribute('label') || '')
      }))
      .filter(opt => opt.text || opt.label)
      .map(opt => ({
        ...opt,
        text: opt.text || opt.label
      }));

    if (opcoes.length === 0) {
      return {
        ok: false,
        erro: 'Opções de Termo de remessa ainda não carregadas.',
        alvo,
        selecionado: null,
        opcoes: []
      };
    }

    let option = opcoes.find(o => o.value === alvoOriginal)?.option || null;

    if (!option) {
      option = opcoes.find(o =>
        normalizar(o.text).includes(alvoNormalizado) ||
        normalizar(o.label).includes(alvoNormalizado)
      )?.option || null;
    }

    if (!option) {
      return {
        ok: false,
        erro: 'Opção de Termo de remessa não encontrada.',
        alvo,
        selecionado: null,
        opcoes: opcoes.map(o => ({
          value: o.value,
          text: o.text,
          label: o.label
        }))
      };
    }

    select.value = option.value;
    [...select.options].forEach(opt => {
      opt.selected = opt === option;
    });

    dispararEventosSelect(select);

    return {
      ok: true,
      erro: '',
      alvo,
      selecionado: {
        value: option.value,
        text: limparTexto(option.text || option.textContent || option.getAttribute('label') || ''),
        label: limparTexto(option.getAttribute('label') || '')
      },
      opcoes: opcoes.map(o => ({
        value: o.value,
        text: o.text,
        label: o.label
      }))
    };
  };

  await waitForVisible('#single-button');
  await new Promise(r => setTimeout(r, 500));

  // Passo 1: Menu -> Movimentação Externa
  document.querySelector('#single-button').click();
  await new Promise(r => setTimeout(r, 250));
  const menuMovimentacao = [...document.querySelectorAll('a')]
    .find(a => a.textContent.includes('Movimenta'));
  if (!menuMovimentacao) {
    throw new Error('Opcao Movimentacao Externa nao encontrada no menu do caso.');
  }
  menuMovimentacao.click();

  // Passo 2: Toggle Movimentação
  const isAuto = await waitForElement(() => document.querySelector('#isAutomatico'), 15000);
  if (!isAuto) {
    throw new Error('Modal de Movimentação Externa não abriu ou campo isAutomatico não foi encontrado.');
  }
  isAuto.click();

  // Garantir sentido de movimentação como "Saída"
  const encontrarSelectSentido = () => {
    const porId = document.querySelector('#sentido-movimentacao') || 
                  document.querySelector('#sentido-movimentacao-procedimento') || 
                  document.querySelector('#tipo-sentido-movimentacao') ||
                  document.querySelector('#direcao-movimentacao');
    if (porId) return porId;
    return [...document.querySelectorAll('select')].find(sel => {
      const textos = [...sel.options].map(opt => (opt.textContent || '').trim().toUpperCase());
      return (textos.includes('ENTRADA') || textos.includes('ENTRADAS')) && 
             (textos.includes('SAIDA') || textos.includes('SAÍDA') || textos.includes('SAIDAS'));
    });
  };

  const selectSentido = await waitForElement(encontrarSelectSentido, 15000);
  if (selectSentido) {
    const opcoes = [...selectSentido.options];
    const selected = opcoes.find(option => {
      const txt = normalize(option.textContent || option.value || '');
      return txt === __SENTIDO__ || txt.includes(__SENTIDO__);
    });
    if (selected) {
      selected.selected = true;
      selectSentido.value = selected.value;
      notifyAngularSelect(selectSentido);
      await new Promise(r => setTimeout(r, 500));
    }
  }

  // Passo 3: Verifica e seleciona processo
  await new Promise(r => setTimeout(r, 300));
  const inputProcesso = await waitForElement(() => document.querySelector('#input-processo'), 15000);
  const temValor = inputProcesso?.value?.trim().length > 0;

  if (!temValor) {
    const setaProcesso = await waitForOptionalVisible('i.fa-angle-down.position-icon-seta', 1500);
    if (setaProcesso) {
      setaProcesso.click();
      await new Promise(r => setTimeout(r, 800));
    } else {
      console.warn('[ePol] Campo Processo vazio, mas a seta de selecao de processo nao apareceu. Prosseguindo sem selecionar processo.');
    }

    const li = await waitForOptionalVisible('li.liProcessos', 1500);
    if (li) {
      li.click();
      const scope = angular.element(li).scope();
      const processo = scope?.processos?.[0];
      if (processo) { scope.processoSelecionado(processo); scope.$apply(); }
    } else {
      console.warn('[ePol] Nenhum processo disponivel na lista para selecao automatica. Prosseguindo.');
    }
  }

  // Passo 4: Destinatário = Ministério Público Federal (fixo = '6')
  await garantirUfSp();

  const selectDest = await waitForElement(() => document.querySelector('#origem-destinatario-movimentacao'), 15000);
  if (!selectDest) {
    throw new Error('Select Origem/Destinatario da movimentacao nao encontrado.');
  }
  await waitForOptions(selectDest, 2, 15000);
  selectDest.value = '6';
  notifyAngularSelect(selectDest);

  // Passo 5: Tipo de movimentação
  const selectTipo = await waitForElement(() => document.querySelector('#tipo-movimentacao-procedimento'), 15000);
  if (!selectTipo) {
    throw new Error('Select Tipo de movimentacao nao encontrado.');
  }
  await waitForOptions(selectTipo, 2, 15000);
  selectOption(
    selectTipo,
    tipoMovimentacao,
    __TIPO_TEXTO__,
    'Tipo de movimentação',
    true,
    false);

  // Passo 5b: Prazo (dias) da entrada, quando pedido.
  if (__PRAZO__ > 0) {
    const inputPrazo = await waitForElement(() =>
      document.querySelector('#prazo-movimentacao, #prazo-movimentacao-procedimento, input[name*="prazo" i], input[id*="prazo" i]') ||
      [...document.querySelectorAll('label')]
        .filter(l => normalize(l.textContent).includes('PRAZO'))
        .map(l => (l.htmlFor && document.getElementById(l.htmlFor)) || l.parentElement?.querySelector('input'))
        .find(Boolean), 15000);
    if (!inputPrazo) {
      throw new Error('Campo Prazo (dias) da entrada nao encontrado.');
    }
    inputPrazo.value = String(__PRAZO__);
    inputPrazo.dispatchEvent(new Event('input', { bubbles: true }));
    inputPrazo.dispatchEvent(new Event('change', { bubbles: true }));
  }

  // Passo 6: Seção/Subseção - escolhe pela origem do processo.
  const selectSecao = await waitForElement(() => document.querySelector('#jurisdicao-movimentacao'), 15000);
  if (selectSecao) {
    await waitForOptions(selectSecao, 2, 15000);
    const processoParaSecao = __PROCESSO__ || inputProcesso?.value || '';
    // O foro é o ÚLTIMO segmento de 4 dígitos no CNJ (ex: 1234567-89.2024.4.03.6143 → "6143")
    const foroMatch = [...processoParaSecao.matchAll(/\.(\d{4})/g)];
    const foro = foroMatch.length > 0 ? foroMatch[foroMatch.length - 1][1] : processoParaSecao.replace(/\D/g, '').slice(-4);
    const secoesPorForo = {
      '6109': 'Subseção Judiciária de Piracicaba',
      '6134': 'Subseção Judiciária de Americana',
      '6143': 'Subseção Judiciária de Limeira',
      '6181': 'Subseção Judiciária de SP (Varas Criminais)'
    };
    const secaoSubsecao = secoesPorForo[foro] || 'Subseção Judiciária de Americana';

    const checkTargetPresent = (select, target) => {
      const targetText = normalizeForLooseMatch(target);
      const tokens = targetText.split(' ').filter(Boolean);
      return [...select.options].some(option => {
        const optionText = normalizeForLooseMatch(option.textContent);
        return optionText === targetText || optionText.includes(targetText) || tokens.every(token => optionText.includes(token));
      });
    };

    let hasTarget = checkTargetPresent(selectSecao, secaoSubsecao);
    if (!hasTarget) {
      console.warn('[ePol] Subseção ' + secaoSubsecao + ' não encontrada. Forçando recarregamento do estado UF SP.');
      const selectUf = document.querySelector('#uf-movimentacao');
      if (selectUf) {
        const optionMs = [...selectUf.options].find(opt => normalize(opt.textContent || opt.value || '') === 'MS');
        if (optionMs) {
          optionMs.selected = true;
          selectUf.value = optionMs.value;
          notifyAngularSelect(selectUf);
          await new Promise(r => setTimeout(r, 800));
        }
        const optionSp = [...selectUf.options].find(opt => normalize(opt.textContent || opt.value || '') === 'SP');
        if (optionSp) {
          optionSp.selected = true;
          selectUf.value = optionSp.value;
          notifyAngularSelect(selectUf);
          await new Promise(r => setTimeout(r, 1200));
        }
      }
      await waitForOptions(selectSecao, 2, 10000);
    }

    const selectedSecao = selectSectionOption(selectSecao, secaoSubsecao);
    if (!selectedSecao && secaoSubsecao === 'Subseção Judiciária de Americana') {
      selectSecao.value = '175';
      notifyAngularSelect(selectSecao);
    }
  }

  // Passo 7: Termo de remessa - por último, pois o ePol cria este select condicionalmente.
  if (__TERMO_TEXTO__ || termoRemessa) {
    await new Promise(r => setTimeout(r, 200));
    const selectTermo = await waitForElement(() =>
      document.querySelector('#termo-movimentacao-procedimento'), 3000);
    if (selectTermo) {
      let termoResult = null;
      for (let attempt = 0; attempt < 40; attempt++) {
        termoResult = selecionarTermoRemessa(termoRemessa || __TERMO_TEXTO__);
        if (termoResult.ok || termoResult.opcoes.some(o => o.value && o.value.trim() !== '' && !o.text.includes('Selecione'))) break;
        await new Promise(r => setTimeout(r, 500));
      }

      if (!termoResult.ok) {
        throw new Error(`${termoResult.erro} Alvo: "${termoResult.alvo}". Opções: ${termoResult.opcoes.map(o => `${o.value}=${o.text}`).join(' | ')}`);
      }
    } else {
      console.warn('[ePol] Select do Termo de remessa não apareceu em 3 segundos. Campo provavelmente não exigido neste contexto. Prosseguindo sem selecionar.');
    }
  }

  // O ePol pode reconstruir este select após processar destinatário, UF e termo.
  // Só permite salvar depois que o tipo solicitado permanecer estável.
  await selectMovementTypeStable();

  const selectTipoFinal = document.querySelector('#tipo-movimentacao-procedimento');
  if (!movementTypeMatches(selectTipoFinal, __TIPO_TEXTO__)) {
    const atual = selectTipoFinal?.options?.[selectTipoFinal.selectedIndex]?.textContent?.trim() || '(nenhum)';
    throw new Error(
      `Movimentação externa bloqueada: solicitado "${__TIPO_TEXTO__}", ` +
      `mas o ePol manteve "${atual}".`);
  }

  const clickElement = el => {
    if (!el) return false;
    try {
      el.scrollIntoView?.({ block: 'nearest', inline: 'nearest' });
      el.focus?.({ preventScroll: true });
    } catch { }
    el.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
    el.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
    el.click();
    return true;
  };

  const elementVisible = el => {
    if (!el) return false;
    const style = window.getComputedStyle?.(el);
    if (style && (style.display === 'none' || style.visibility === 'hidden' || Number(style.opacity) === 0)) return false;
    const rect = el.getBoundingClientRect?.();
    return !!(el.offsetParent !== null || (rect && rect.width > 0 && rect.height > 0) || el.getClientRects?.().length);
  };

  const isMovementSuccessText = text => {
    const normalized = normalize(text);
    return normalized.includes('PROCEDIMENTO MOVIMENTADO COM SUCESSO') ||
      normalized.includes('MOVIMENTACAO REALIZADA COM SUCESSO') ||
      normalized.includes('MOVIMENTACAO EFETUADA COM SUCESSO') ||
      normalized.includes('ANDAMENTO SALVO COM SUCESSO') ||
      (normalized.includes('SUCESSO') && normalized.includes('PROCEDIMENTO') && normalized.includes('MOVIMENTADO')) ||
      (normalized.includes('SUCESSO') && normalized.includes('MOVIMENTACAO'));
  };

  const successMessageCandidates = () => [
    ...document.querySelectorAll(
      '#toast-container .toast, .toast-success, .toast, .alert-success, .cg-notify-message, ' +
      '.modal-dialog, .modal-content, .bootbox, .swal2-popup, [role="alert"], ' +
      'div[class*="toast"], div[class*="alert"], div[class*="notify"], div[class*="success"]')
  ];

  const clearPreviousMovementSuccessMessages = () => {
    for (const el of successMessageCandidates()) {
      const text = el.innerText || el.textContent || '';
      const className = String(el.className || '');
      if ((className.includes('toast') || className.includes('alert') || className.includes('notify')) &&
          isMovementSuccessText(text)) {
        el.remove();
      }
    }
  };

  const waitForMovementSuccess = async (timeout = 45000) => {
    const start = Date.now();
    while (Date.now() - start < timeout) {
      for (const el of successMessageCandidates()) {
        if (!elementVisible(el)) continue;
        const text = (el.innerText || el.textContent || '').trim();
        if (isMovementSuccessText(text)) {
          return text.replace(/\s+/g, ' ').trim();
        }
      }

      await new Promise(r => setTimeout(r, 300));
    }

    throw new Error('Confirmação visual do ePol não apareceu: "Procedimento movimentado com sucesso".');
  };

  const salvarAndamento = await waitForElement(() =>
    [...document.querySelectorAll('button')].find(btn => {
      const texto = normalize(btn.innerText || btn.textContent || '');
      const ngClick = btn.getAttribute('data-ng-click') || btn.getAttribute('ng-click') || '';
      return !btn.disabled && btn.offsetParent !== null &&
        (texto === 'SALVAR ANDAMENTO' || ngClick.includes('salvarAndamento'));
    }), 15000);

  if (!salvarAndamento) {
    throw new Error('Botão Salvar andamento não encontrado ou desabilitado.');
  }

  clearPreviousMovementSuccessMessages();
  clickElement(salvarAndamento);
  await new Promise(r => setTimeout(r, 1500));

  const confirmar = await waitForElement(() =>
    document.querySelector('#button-modal-confirmar:not([disabled])') ||
    [...document.querySelectorAll('button')].find(btn => {
      const texto = normalize(btn.innerText || btn.textContent || '');
      return texto === 'SIM' && !btn.disabled && btn.offsetParent !== null;
    }), 10000);

  if (confirmar) {
    clickElement(confirmar);
    await new Promise(r => setTimeout(r, 1500));
  }

  const mensagemSucesso = await waitForMovementSuccess();

  const fechar = await waitForElement(() =>
    [...document.querySelectorAll('button')].find(btn => {
      const texto = normalize(btn.innerText || btn.textContent || '');
      const ngClick = btn.getAttribute('data-ng-click') || btn.getAttribute('ng-click') || '';
      return !btn.disabled && btn.offsetParent !== null &&
        (texto === 'FECHAR' || ngClick.includes('close()'));
    }), 15000);

  if (fechar) {
    clickElement(fechar);
    await new Promise(r => setTimeout(r, 1000));
  }

  return `concluido: ${mensagemSucesso}`;
}

executarMovimentacao(__TIPO__, __TERMO__)
  .catch(err => `erro: ${err?.message || err}`);
"""
            .Replace("__TIPO__", JsonSerializer.Serialize(tipoMovimentacao))
            .Replace("__TIPO_TEXTO__", JsonSerializer.Serialize(tipoMovimentacaoTexto))
            .Replace("__TERMO__", JsonSerializer.Serialize(termoRemessa))
            .Replace("__TERMO_TEXTO__", JsonSerializer.Serialize(termoRemessaTexto))
            .Replace("__PROCESSO__", JsonSerializer.Serialize(processo))
            .Replace("__SENTIDO__", JsonSerializer.Serialize(sentido))
            .Replace("__PRAZO__", prazoDias.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}

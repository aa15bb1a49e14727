using System.Collections.Generic;
using System.Linq;
using SolvaLio.Models;

namespace SolvaLio.Services
{
    /// <summary>
    /// Gerenciador de filas organizacionais para acompanhamento de prazos em aberto (processos 'Sem Providência').
    /// </summary>
    public sealed class EpolPrazoManager
    {
        /// <summary>History type of every End-to-End of a case; a successful one closes its deadline.</summary>
        public const string TipoResolucaoEndToEnd = "Resolver manifestacao prazo deferida End-to-End";

        private readonly HistoryStore _historyStore;

        public EpolPrazoManager(HistoryStore historyStore)
        {
            _historyStore = historyStore;
        }

        /// <summary>
        /// Varre o histórico local e retorna todos os eventos de envio que ainda não receberam providência (manifestação registrada).
        /// </summary>
        public List<PrazoAtivoControlado> ObterFilaPrazosAtivos()
        {
            // Only records whose Result is exactly "Sucesso" and whose deadline number is not
            // blank are counted. Failed attempts never open or close a deadline.
            var allRecords = _historyStore.Load();

            // Agrupa todos os registros de sucesso vinculados a cada identificador de prazo ePOL
            var grupos = allRecords
                .Where(r => !string.IsNullOrWhiteSpace(r.EpolNumber) && r.Result == "Sucesso")
                .GroupBy(r => r.EpolNumber);

            var ativos = new List<PrazoAtivoControlado>();

            foreach (var grupo in grupos)
            {
                var numero = grupo.Key;

                // Localiza o envio original de remessa (quando cadastrou o prazo)
                var envioRemessa = grupo.FirstOrDefault(r => 
                    r.OperationType.Contains("Remessa") || 
                    r.OperationType.Contains("Saída") || 
                    r.OperationType.Contains("Entrada"));

                // The send used is the first matching record in the order Load returns, so with
                // several sends, the process, date and observation come from that one. A group
                // with no send record is never listed.
                if (envioRemessa != null)
                {
                    // Verifica se alguma manifestação já quitou o prazo
                    bool temProvidencia = grupo.Any(r => r.OperationType.Contains("Disponibilizar manifestação") || r.OperationType == TipoResolucaoEndToEnd);

                    // Any manifestation or End-to-End in the group closes the deadline, even one
                    // recorded before the send. The operation-type matches are case-sensitive.
                    if (!temProvidencia)
                    {
                        ativos.Add(new PrazoAtivoControlado
                        {
                            EpolNumber = numero,
                            ProcessNumber = envioRemessa.ProcessNumber,
                            DataRemessa = envioRemessa.Timestamp,
                            UltimaObservacao = envioRemessa.Observation
                        });
                    }
                }
            }

            // Newest send first. Ties keep their group order.
            return ativos.OrderByDescending(p => p.DataRemessa).ToList();
        }
    }
}

using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>
/// Shares the PJe mapping, the process index, the vencidos removals and the log between workstations
/// through a sync server, as JSON over HTTP: each run posts the queued changes with the last timestamp
/// and gets back the other workstations' changes since then, applied through the stores' ApplyRemote*.
/// </summary>
public sealed class DataSyncService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static DataSyncService? Instance { get; private set; }

    private readonly ConcurrentQueue<AlteracaoSync> _pendentes = new();
    // Changes taken from the queue stay here until the server has accepted them, so nothing is lost offline.
    private readonly List<AlteracaoSync> _emEnvio = [];
    private readonly HttpClient _http;
    private readonly string _cliente = Guid.NewGuid().ToString("N");
    private readonly CancellationTokenSource _cts = new();

    public SyncConnectionState State { get; private set; } = SyncConnectionState.Disconnected;
    public event Action<SyncConnectionState>? StateChanged;

    public DataSyncService(string servidor) =>
        _http = new HttpClient { BaseAddress = new Uri(servidor.Trim().TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Stops the current instance and sets Instance for the configured address, carrying over its pending
    /// changes; a blank address, or one that is not an absolute http/https address, leaves it null.
    /// </summary>
    public static DataSyncService? Configurar(string? servidor)
    {
        var anterior = Instance;
        anterior?._cts.Cancel();
        Instance = Uri.TryCreate(servidor?.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? new DataSyncService(servidor!) : null;
        if (anterior is not null && Instance is not null)
            foreach (var alteracao in anterior._emEnvio.ToArray().Concat(anterior._pendentes)) Instance._pendentes.Enqueue(alteracao);
        return Instance;
    }

    /// <summary>Runs a sync at once and then every 30 seconds until the instance is replaced.</summary>
    public void Iniciar() => _ = Task.Run(async () =>
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            do await SincronizarAsync(_cts.Token);
            while (await timer.WaitForNextTickAsync(_cts.Token));
        }
        catch (OperationCanceledException) { }
    });

    public void EnqueueLog(string message, LogKind kind) => _pendentes.Enqueue(new("log", Message: message, Kind: kind));

    public void EnqueueVencidoRemoval(string key, string? numeroEpol, string motivo) =>
        _pendentes.Enqueue(new("vencidoRemocao", key, NumeroEpol: numeroEpol, Motivo: motivo));

    public void EnqueueMapeamentoPush(IEnumerable<PjeMapeamentoItem> items) =>
        _pendentes.Enqueue(new("mapeamento", Mapeamento: items.ToList()));

    public void EnqueueMapeamentoRemoval(string key, string? processo, string? numeroEpol, string motivo) =>
        _pendentes.Enqueue(new("mapeamentoRemocao", key, processo, numeroEpol, motivo));

    public void EnqueueIndicePush(IEnumerable<IndiceProcessualItem> items) =>
        _pendentes.Enqueue(new("indice", Indice: items.ToList()));

    /// <summary>
    /// One exchange with the server. The timestamp is saved only after the changes were applied, so a
    /// failed run pulls the same changes again.
    /// </summary>
    public async Task SincronizarAsync(CancellationToken ct = default)
    {
        while (_pendentes.TryDequeue(out var alteracao)) _emEnvio.Add(alteracao);
        SetState(State == SyncConnectionState.Connected ? SyncConnectionState.Synchronizing : SyncConnectionState.Connecting);
        try
        {
            var desde = File.Exists(AppPaths.SyncLastTimestampPath) ? File.ReadAllText(AppPaths.SyncLastTimestampPath).Trim() : "";
            using var resposta = await _http.PostAsJsonAsync("sync", new PedidoSync(_cliente, desde, _emEnvio), JsonOptions, ct);
            resposta.EnsureSuccessStatusCode();
            var retorno = await resposta.Content.ReadFromJsonAsync<RespostaSync>(JsonOptions, ct)
                ?? throw new InvalidDataException("Resposta vazia do servidor de sincronização.");
            _emEnvio.Clear();
            Aplicar(retorno.Alteracoes, desde.Length == 0);
            File.WriteAllText(AppPaths.SyncLastTimestampPath, retorno.Timestamp);
            SetState(SyncConnectionState.Connected);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            SetState(SyncConnectionState.Error);
        }
    }

    /// <summary>
    /// Applies in server order, so a removal after a push (or the reverse) ends as it did on the other
    /// workstation. A first pull (no timestamp yet) prunes the vencidos with every removed key at once.
    /// </summary>
    private static void Aplicar(List<AlteracaoSync> alteracoes, bool primeiraCarga)
    {
        var mapeamento = new PjeMapeamentoStore();
        var indice = new IndiceProcessualStore();
        var vencidos = new EpolVencidosStore();
        foreach (var alteracao in alteracoes)
        {
            switch (alteracao.Tipo)
            {
                case "mapeamento": mapeamento.ApplyRemoteDelta(alteracao.Mapeamento ?? []); break;
                case "mapeamentoRemocao": mapeamento.ApplyRemoteRemoval(alteracao.Key, alteracao.Processo, alteracao.NumeroEpol, out _); break;
                case "indice": indice.ApplyRemoteDelta(alteracao.Indice ?? []); break;
                case "vencidoRemocao" when !primeiraCarga: vencidos.ApplyRemoteRemoval(alteracao.Key ?? "", out _); break;
            }
        }

        if (primeiraCarga)
            vencidos.ApplyRemotePrune(alteracoes.Where(a => a.Tipo == "vencidoRemocao" && a.Key is not null).Select(a => a.Key!).ToHashSet(), out _);
    }

    private void SetState(SyncConnectionState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    private sealed record AlteracaoSync(
        string Tipo,
        string? Key = null,
        string? Processo = null,
        string? NumeroEpol = null,
        string? Motivo = null,
        string? Message = null,
        LogKind? Kind = null,
        List<PjeMapeamentoItem>? Mapeamento = null,
        List<IndiceProcessualItem>? Indice = null);

    private sealed record PedidoSync(string Cliente, string Since, List<AlteracaoSync> Alteracoes);

    private sealed record RespostaSync(string Timestamp, List<AlteracaoSync> Alteracoes);
}

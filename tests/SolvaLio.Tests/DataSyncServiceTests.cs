/*
 * Tests synchronization of local stores between workstations through a Node stub server on a free
 * loopback port. Each workstation is a DataSyncService instance using the same local data files. A
 * second workstation is modelled by deleting or rewriting the store and last-timestamp files.
 * Configurar sets the shared configured client, and each finally resets it with null so sync is
 * not left on for the next test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class DataSyncServiceTests
{
    [Fact]
    public async Task MapeamentoERemocaoDeUmPostoChegamAOutroPeloServidor()
    {
        var porta = PortaLivre();
        using var stub = new StubServidor(porta);
        var url = $"http://127.0.0.1:{porta}";
        var store = new PjeMapeamentoStore();
        var item = new PjeMapeamentoItem { Processo = "0001234-56.2023.4.03.6100", Jurisdicao = "SP", Pasta = "PCA/X", Classe = "IPL" };
        // Configurar returns the configured client, or null when the address is refused.
        var origem = DataSyncService.Configurar(url)!;
        var destino = new DataSyncService(url);
        try
        {
            // The local change is recorded and pushed by the next sync.
            store.MergeAndSave([item]);
            await origem.SincronizarAsync();
            Assert.Equal(SyncConnectionState.Connected, origem.State);

            // The other workstation starts with an empty mapping and no timestamp of its own.
            File.Delete(AppPaths.PjeMapeamentoPath);
            File.Delete(AppPaths.SyncLastTimestampPath);
            await destino.SincronizarAsync();
            Assert.Equal("IPL", Assert.Single(store.Load().Items).Classe);
            // Kept so that destino can be rewound to this point later.
            var desdeDestino = File.ReadAllText(AppPaths.SyncLastTimestampPath);

            // With its timestamp kept, the same change is not served again.
            File.Delete(AppPaths.PjeMapeamentoPath);
            await destino.SincronizarAsync();
            // Nothing came back, so the mapping file stays empty.
            Assert.Empty(store.Load().Items);

            store.Save(new PjeMapeamentoData { Items = [item] });
            // Saving and then removing records a removal for origem to push.
            store.RemoveAndSave(item, out _);
            await origem.SincronizarAsync();
            // destino holds the item again, and its timestamp is rewound to before the removal, so
            // its next sync pulls the removal and empties the mapping.
            store.Save(new PjeMapeamentoData { Items = [item] });
            File.WriteAllText(AppPaths.SyncLastTimestampPath, desdeDestino);
            await destino.SincronizarAsync();
            Assert.Empty(store.Load().Items);
        }
        finally
        {
            DataSyncService.Configurar(null);
        }
    }

    [Fact]
    public async Task ServidorForaDoArDaErroEGuardaAsAlteracoesAteVoltar()
    {
        var porta = PortaLivre();
        var url = $"http://127.0.0.1:{porta}";
        // Nothing listens on this port yet.
        var cliente = DataSyncService.Configurar(url)!;
        var estados = new List<SyncConnectionState>();
        cliente.StateChanged += estados.Add;
        try
        {
            new IndiceProcessualStore().MergeAndSave([new IndiceProcessualItem { Tipo = "IPL", NumeroEpol = "2024.0000123" }]);
            await cliente.SincronizarAsync();
            // One sync raises StateChanged with Connecting and then Error.
            Assert.Equal([SyncConnectionState.Connecting, SyncConnectionState.Error], estados);

            using var stub = new StubServidor(porta);
            // The same client now sends the change made while the server was down.
            await cliente.SincronizarAsync();
            Assert.Equal(SyncConnectionState.Connected, cliente.State);
            File.Delete(AppPaths.IndiceProcessualPath);
            File.Delete(AppPaths.SyncLastTimestampPath);
            // A fresh instance without a timestamp pulls everything, including that change.
            await new DataSyncService(url).SincronizarAsync();
            Assert.Equal("2024.0000123", Assert.Single(new IndiceProcessualStore().Load().Items).NumeroEpol);
        }
        finally
        {
            DataSyncService.Configurar(null);
        }
    }

    [Fact]
    public async Task RemocaoDeVencidoChegaAOutroPostoEAPrimeiraCargaPodaOCaso()
    {
        var porta = PortaLivre();
        using var stub = new StubServidor(porta);
        var url = $"http://127.0.0.1:{porta}";
        var store = new EpolVencidosStore();
        EpolVencidoItem Vencido(string numero, string vencimento) => new() { NumeroEpol = numero, Tipo = "IPL", Vencimento = vencimento };
        var origem = DataSyncService.Configurar(url)!;
        try
        {
            File.Delete(AppPaths.SyncLastTimestampPath);
            await origem.SincronizarAsync();
            // The timestamp after the first sync, used to replay later changes on another
            // instance.
            var desde = File.ReadAllText(AppPaths.SyncLastTimestampPath);
            store.Save(new EpolVencidosData { Items = { Vencido("2024.0000007", "01/02/2025") } });
            store.RemoveAndSave(Vencido("2024.0000007", "01/02/2025"), out _);
            await origem.SincronizarAsync();

            // A workstation that already synced removes the same item.
            store.Save(new EpolVencidosData { Items = { Vencido("2024.0000007", "01/02/2025") } });
            // Rewound so the new instance sees the removal as a new change.
            File.WriteAllText(AppPaths.SyncLastTimestampPath, desde);
            await new DataSyncService(url).SincronizarAsync();
            Assert.Empty(store.Load().Items);

            // A new workstation's first load drops the removed case whatever its due date, and keeps the
            // case's pending task and a case whose number is a prefix of the removed one.
            var tarefa = Vencido("2024.0000007", "01/02/2025");
            tarefa.IsTarefaPendente = true;
            store.Save(new EpolVencidosData { Items = { Vencido("2024.0000007", "09/09/2025"), Vencido("2024.0000008", "01/02/2025"), tarefa, Vencido("2024.000000", "01/02/2025") } });
            File.Delete(AppPaths.SyncLastTimestampPath);
            await new DataSyncService(url).SincronizarAsync();
            // Survivors keep the order in which they were saved.
            Assert.Equal(new[] { "2024.0000008|False", "2024.0000007|True", "2024.000000|False" }, store.Load().Items.Select(v => $"{v.NumeroEpol}|{v.IsTarefaPendente}"));
        }
        finally
        {
            DataSyncService.Configurar(null);
        }
    }

    [Fact]
    public async Task EnderecoSemEsquemaDeixaASincronizacaoDesligadaECorrigirOEnderecoLevaAsPendentes()
    {
        var porta = PortaLivre();
        var url = $"http://127.0.0.1:{porta}";
        try
        {
            Assert.Null(DataSyncService.Configurar($"127.0.0.1:{porta}"));

            // Queued under an address where nothing answers, then carried to the corrected one.
            DataSyncService.Configurar($"http://127.0.0.1:{PortaLivre()}");
            new IndiceProcessualStore().MergeAndSave([new IndiceProcessualItem { Tipo = "IPL", NumeroEpol = "2024.0000456" }]);
            using var stub = new StubServidor(porta);
            // Reconfiguring to the live address with the server up sends the change queued
            // earlier.
            await DataSyncService.Configurar(url)!.SincronizarAsync();
            File.Delete(AppPaths.IndiceProcessualPath);
            File.Delete(AppPaths.SyncLastTimestampPath);
            await new DataSyncService(url).SincronizarAsync();
            Assert.Equal("2024.0000456", Assert.Single(new IndiceProcessualStore().Load().Items).NumeroEpol);
        }
        finally
        {
            DataSyncService.Configurar(null);
        }
    }

    /// <summary>
    /// Asks the OS for a free port by binding port 0, then releases it for the test to use.
    /// </summary>
    private static int PortaLivre()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var porta = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return porta;
    }

    /// <summary>Runs stubs/sync-server.js on 127.0.0.1; its first output line says it is listening.</summary>
    private sealed class StubServidor : IDisposable
    {
        private readonly Process _node;

        public StubServidor(int porta)
        {
            var script = Path.Combine(AppPaths.AppRoot, "stubs", "sync-server.js");
            _node = Process.Start(new ProcessStartInfo("node", $"\"{script}\" {porta}") { RedirectStandardOutput = true })!;
            // Blocks until the stub prints its first line, so no test connects before it listens.
            _node.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            // Stops the Node process at the end of the using scope.
            _node.Kill();
            _node.Dispose();
        }
    }
}

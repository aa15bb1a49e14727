// Stand-in for the sync server that DataSyncService talks to (setting "Servidor de sincronização").
// Keeps in memory what the workstations push and serves each one the other workstations' changes
// since its timestamp. Plain JSON over HTTP: POST /sync { cliente, since, alteracoes } ->
// { timestamp, alteracoes }. Start: node stubs/sync-server.js [port]  (127.0.0.1, default 5080).
const http = require('http');
const alteracoes = [];
let ultimo = 0;

http.createServer((req, res) => {
  if (req.method !== 'POST' || req.url !== '/sync') return res.writeHead(404).end();
  let corpo = '';
  // Decoded as UTF-8 across chunks, so an accented character split between two chunks stays whole.
  req.setEncoding('utf8');
  req.on('data', parte => corpo += parte);
  req.on('end', () => {
    let pedido;
    try { pedido = JSON.parse(corpo); } catch { return res.writeHead(400).end(); }
    const desde = Number(pedido.since) || 0;
    // Timestamps follow the clock but always grow, so a restarted stub never goes behind a client.
    for (const alteracao of pedido.alteracoes || []) {
      ultimo = Math.max(ultimo + 1, Date.now());
      alteracoes.push({ ...alteracao, ts: ultimo, cliente: pedido.cliente });
    }
    // The log is kept but not served back: no workstation applies another one's log.
    const novas = alteracoes.filter(a => a.ts > desde && a.cliente !== pedido.cliente && a.tipo !== 'log');
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ timestamp: String(Math.max(ultimo, desde)), alteracoes: novas }));
  });
}).listen(Number(process.argv[2]) || 5080, '127.0.0.1', function () {
  console.log(`Servidor de sincronização em http://127.0.0.1:${this.address().port}`);
});

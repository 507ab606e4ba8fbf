// Stand-in del motor de IxroTo: el motor de verdad es otro programa (Node.js) que no
// está en este proyecto. Este hace solo lo que el lanzador espera de él: un servidor
// en 127.0.0.1 que se anuncia en servidor.json, prueba que conoce el nonce, sirve una
// página y se para cuando aparece el archivo «parar» en la carpeta de datos.
import { appendFileSync, existsSync, readFileSync, writeFileSync } from 'node:fs';
import { createHmac, randomBytes } from 'node:crypto';
import { createServer, get } from 'node:http';
import { homedir } from 'node:os';
import { join } from 'node:path';

const datos = process.env.IXROTO_DATOS || join(homedir(), 'WillyCont');
const registro = join(datos, 'registro.txt');
const servidorJson = join(datos, 'servidor.json');
const log = (linea) => appendFileSync(registro, linea + '\n');
const prueba = (nonce, reto) => createHmac('sha256', nonce).update(reto).digest('hex');

function fallar(e) {
  try { log('MOTIVO: ' + (e && e.message ? e.message : e)); } catch { }
  process.exit(1);
}

// ¿Responde ya otro motor con estos datos? Le pregunta como lo hace el lanzador.
function otroVivo() {
  let s;
  try { s = JSON.parse(readFileSync(servidorJson, 'utf8')); } catch { return Promise.resolve(false); }
  if (!(s.puerto > 0) || !s.nonce) return Promise.resolve(false);
  const reto = randomBytes(16).toString('hex');
  return new Promise((listo) => {
    const req = get({ host: '127.0.0.1', port: s.puerto, path: '/api/sistema/estado?reto=' + reto, timeout: 2000 }, (res) => {
      let cuerpo = '';
      res.on('data', (c) => cuerpo += c);
      res.on('end', () => {
        try { listo(JSON.parse(cuerpo).prueba === prueba(s.nonce, reto)); } catch { listo(false); }
      });
    });
    req.on('timeout', () => req.destroy());
    req.on('error', () => listo(false));
  });
}

try {
  log('===== IxroTo arrancando ' + new Date().toISOString());
  if (await otroVivo()) { log('Ya hay otro IxroTo en marcha con estos datos.'); process.exit(3); }

  const nonce = randomBytes(24).toString('base64url');
  const servidor = createServer((req, res) => {
    const url = new URL(req.url, 'http://127.0.0.1');
    if (url.pathname === '/api/sistema/estado') {
      res.writeHead(200, { 'Content-Type': 'application/json' });
      res.end(JSON.stringify({ nombre: 'IxroTo', prueba: prueba(nonce, url.searchParams.get('reto') || '') }));
    } else if (url.pathname === '/') {
      const carpeta = datos.replace(/&/g, '&amp;').replace(/</g, '&lt;');
      res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
      res.end('<!doctype html><meta charset="utf-8"><title>IxroTo</title>' +
              '<h1>IxroTo</h1><p>Datos en ' + carpeta + '</p>');
    } else {
      res.writeHead(404);
      res.end();
    }
  });
  servidor.on('error', fallar);
  servidor.listen(0, '127.0.0.1', () => {
    try {
      const puerto = servidor.address().port;
      writeFileSync(servidorJson, JSON.stringify({ puerto, pid: process.pid, nonce }));
      log('Escuchando en http://127.0.0.1:' + puerto + '/');
    } catch (e) { fallar(e); }
  });

  // El lanzador pide parar dejando «parar» en la carpeta de datos.
  setInterval(() => {
    if (existsSync(join(datos, 'parar'))) { log('Parado a petición del lanzador.'); process.exit(0); }
  }, 250);
} catch (e) { fallar(e); }

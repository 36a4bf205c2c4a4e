// 替身：代替值守服务 app\_launch_watchdog.mjs。
// 读 app/cs_console/config/cs_config.json 的 port（没有就 18800），在 127.0.0.1 上给出控制台页面。
import http from 'node:http';
import fs from 'node:fs';
import path from 'node:path';
import { fileURLToPath } from 'node:url';

const here = path.dirname(fileURLToPath(import.meta.url));
let port = 18800;
try {
  const cfg = JSON.parse(fs.readFileSync(path.join(here, 'cs_console', 'config', 'cs_config.json'), 'utf8'));
  if (cfg.port) port = Number(cfg.port);
} catch (e) {
  console.error('读不到 cs_config.json，用 18800：' + e.message);
}
const started = new Date().toLocaleString('zh-CN', { hour12: false });

http.createServer((req, res) => {
  res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
  res.end(`<!doctype html><html><head><meta charset="utf-8"><title>客服值守控制台</title></head>
<body><h1>客服值守控制台</h1><p>值守服务运行中，端口 ${port}</p><p>启动时间 ${started}</p></body></html>`);
}).listen(port, '127.0.0.1', () => console.log('值守服务已启动 http://127.0.0.1:' + port));

// 替身：代替授权与更新服务器。
// 激活和心跳一律拒绝；/api/version 按参数回答最新版本；/download/CSGuard-Setup.exe 发出参数指定的安装包。
// 用法：node stubs/license_server.mjs [端口，默认 18900] [最新版本] [安装包文件]
import http from 'node:http';
import fs from 'node:fs';

const [port = '18900', latest = '', setupFile = ''] = process.argv.slice(2);

function json(res, status, obj) {
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8' });
  res.end(JSON.stringify(obj));
}

http.createServer((req, res) => {
  const url = req.url.split('?')[0];
  req.resume();
  if (req.method === 'POST' && url === '/api/activate') return json(res, 403, { ok: false, error: '卡号无效或已停用，请联系客服' });
  if (req.method === 'POST' && url === '/api/heartbeat') return json(res, 403, { ok: false, error: '授权无效' });
  if (req.method === 'GET' && url === '/api/version') return json(res, 200, { latest, url: '/download/CSGuard-Setup.exe' });
  if (req.method === 'GET' && url === '/download/CSGuard-Setup.exe' && setupFile && fs.existsSync(setupFile)) {
    res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': fs.statSync(setupFile).size });
    return fs.createReadStream(setupFile).pipe(res);
  }
  json(res, 404, { ok: false, error: '没有这个地址' });
}).listen(Number(port), '127.0.0.1', () => console.log('授权服务器替身 http://127.0.0.1:' + port));

// Stands in for Discord's desktop program, which can't run on these machines. Started with
// --remote-debugging-port=N it serves Chrome's DevTools protocol on 127.0.0.1:N, as Discord does:
// /json/list with one page target, and Runtime.evaluate on its WebSocket, evaluated for real in a
// node:vm context that stands for Discord's page. That page holds just the webpack stores Voice
// Leveler's script uses, all backed by one call read from the JSON file named by DISCORD_CALL:
// { "channel": "General", "self": "me", "people": [{ "id": "1", "name": "Sam", "db": -20, "volume": 100 }] }
// (db is null while someone is silent). Without the file you are in no call. The call is the page's
// global `call`, so anything on the port can change it: move a slider, fall silent, leave.
// Started without the port it opens none, like Discord started by hand.
const fs = require('fs');
const http = require('http');
const vm = require('vm');
const { WebSocketServer } = require('ws');

const call = process.env.DISCORD_CALL
  ? JSON.parse(fs.readFileSync(process.env.DISCORD_CALL, 'utf8'))
  : { channel: null, self: 'me', people: [] };
const person = id => call.people.find(p => p.id === id);
const voiceId = () => (call.channel ? 'voice-channel' : null);

const stores = [
  { getCurrentUser: () => ({ id: call.self }), getUser: id => person(id) && { id, username: person(id).name } },
  { getVoiceChannelId: voiceId },
  { getChannel: id => (id === voiceId() ? { id, name: call.channel } : undefined) },
  {
    getVoiceStatesForChannel: id => (id === voiceId()
      ? Object.fromEntries([call.self, ...call.people.map(p => p.id)].map(u => [u, { userId: u, channelId: id }]))
      : {})
  },
  { getSpeakingLevel: id => (person(id) ? person(id).db : null) },
  { getLocalVolume: id => (person(id) ? person(id).volume : 100) },
  { setLocalVolume: (id, percent) => { if (person(id)) person(id).volume = percent; } }
];

// webpack hands a pushed chunk's third part its require, whose cache (c) holds every module.
const chunks = [];
chunks.push = chunk => {
  if (chunk[2]) chunk[2]({ c: Object.fromEntries(stores.map((s, i) => [i, { exports: { default: s } }])) });
  return Array.prototype.push.call(chunks, chunk);
};
const page = vm.createContext({ call, webpackChunkdiscord_app: chunks });

function evaluate({ expression }) {
  try {
    const value = vm.runInContext(expression, page);
    return { result: value === undefined ? { type: 'undefined' } : { type: typeof value, value: JSON.parse(JSON.stringify(value)) } };
  } catch (e) {
    return { result: { type: 'object', subtype: 'error' }, exceptionDetails: { text: 'Uncaught', exception: { description: String(e.stack || e) } } };
  }
}

const portArg = process.argv.find(a => a.startsWith('--remote-debugging-port='));
if (portArg) {
  const port = Number(portArg.split('=')[1]);
  const server = http.createServer((req, res) => {
    if (req.url !== '/json/list' && req.url !== '/json') { res.writeHead(404); res.end(); return; }
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify([{ id: 'app', type: 'page', title: 'Discord', url: 'https://discord.com/app',
      webSocketDebuggerUrl: `ws://127.0.0.1:${port}/devtools/page/app` }]));
  });
  new WebSocketServer({ server }).on('connection', ws => ws.on('message', data => {
    const { id, method, params } = JSON.parse(data);
    ws.send(JSON.stringify(method === 'Runtime.evaluate'
      ? { id, result: evaluate(params) }
      : { id, error: { code: -32601, message: `'${method}' wasn't found` } }));
  }));
  server.listen(port, '127.0.0.1');
} else {
  setInterval(() => {}, 1 << 30);
}

// Stand-in for the app's PHP API (WebApi.base_url), its Ethereum node (ganache, in this process),
// the Etherscan API (txlist/tokentx computed from the node) and the identity-validation site
// (kyc_base). Local development and tests only; all state lives in memory.
//   PORT=8080 RPC_PORT=8545 ADMIN_HASH=... OUTBOX=... node stubs/backend/server.js   (0 = a free port)
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const ganache = require('ganache');
const solc = require('solc');
const QRCode = require('qrcode');

const PORT = Number(process.env.PORT || 8080);
const RPC_PORT = Number(process.env.RPC_PORT || 8545);
const ADMIN_HASH = process.env.ADMIN_HASH || '<admin-hash>';
const OUTBOX = process.env.OUTBOX || path.join(__dirname, 'outbox');
const GAS_PRICE = 20000000000n;
const PIN_LOCK_MS = 30 * 60 * 1000;

// ---- helpers -------------------------------------------------------------------------------
const UNIT = 10n ** 18n;
// "100.5" (or "100,5") -> 100500000000000000000n; null when not a plain non-negative decimal
function toUnits(s) {
  const m = /^(\d*)(?:\.(\d{0,18}))?$/.exec(String(s == null ? '' : s).trim().replace(',', '.'));
  if (!m || (m[1] === '' && !m[2])) return null;
  return BigInt(m[1] || '0') * UNIT + BigInt((m[2] || '').padEnd(18, '0'));
}
function fromUnits(v) {
  const frac = (v % UNIT).toString().padStart(18, '0').replace(/0+$/, '');
  return (v / UNIT).toString() + (frac ? '.' + frac : '');
}
const pad2 = (n) => String(n).padStart(2, '0');
function stamp(d = new Date()) {
  return `${d.getUTCFullYear()}-${pad2(d.getUTCMonth() + 1)}-${pad2(d.getUTCDate())} ` +
    `${pad2(d.getUTCHours())}:${pad2(d.getUTCMinutes())}:${pad2(d.getUTCSeconds())}`;
}
const lc = (a) => String(a || '').toLowerCase();
const hex0x = (h) => (h ? '0x' + String(h).replace(/^0x/i, '').toLowerCase() : '');
const dec = (h) => BigInt(h || '0x0').toString();
const pad32 = (hex) => hex.replace(/^0x/, '').padStart(64, '0');
function normAddress(a) {
  const h = String(a || '').trim().replace(/^0x/i, '').toLowerCase();
  return /^[0-9a-f]{40}$/.test(h) ? '0x' + h : null;
}
const esc = (s) => String(s).replace(/[&<>"]/g, (c) => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '"': '&quot;' }[c]));

// ---- node (ganache) -------------------------------------------------------------------------
let rpc;            // (method, params) -> result
let coinbase, token, transferTopic, func2Selector, abiJson;

function compileToken() {
  const input = {
    language: 'Solidity',
    sources: { 'Token.sol': { content: fs.readFileSync(path.join(__dirname, 'Token.sol'), 'utf8') } },
    settings: {
      evmVersion: 'shanghai', // ganache 7.9 knows no later hardfork
      optimizer: { enabled: true, runs: 200 },
      outputSelection: { '*': { Token: ['abi', 'evm.bytecode.object', 'evm.methodIdentifiers'] } },
    },
  };
  const out = JSON.parse(solc.compile(JSON.stringify(input)));
  const errors = (out.errors || []).filter((e) => e.severity === 'error');
  if (errors.length) throw new Error(errors.map((e) => e.formattedMessage).join('\n'));
  return out.contracts['Token.sol'].Token;
}

async function sendAndWait(tx) {
  const hash = await rpc('eth_sendTransaction', [tx]);
  const receipt = await rpc('eth_getTransactionReceipt', [hash]); // instamine: mined already
  return { hash, receipt };
}

// ---- state ----------------------------------------------------------------------------------
const users = [];
const sessions = new Map();   // token -> user
const trans = [];             // transactions
const notices = [];           // notification rows
const usedGasHashes = new Set();

function loadUsers() {
  const seed = JSON.parse(fs.readFileSync(path.join(__dirname, 'users.json'), 'utf8')).users;
  seed.forEach((u, i) => users.push({
    uid: String(i + 1), email: u.email, password: u.password, pin: u.pin || '', kyc: String(u.kyc || '0'),
    first_name: u.first_name || '', last_name: u.last_name || '',
    unclaimed: toUnits(u.unclaimed || '0'), transactable: toUnits(u.transactable || '0'),
    devices: (u.devices || []).slice(), wallet: normAddress(u.wallet) || '', suspended: !!u.suspended,
    pin_block: 0, apntok: '', vm_flag: '', wsetupnotice: '', qr: '',
  }));
}
const byEmail = (e) => users.find((u) => lc(u.email) === lc(String(e || '').trim()));
const byWallet = (a) => users.find((u) => u.wallet && lc(u.wallet) === lc(normAddress(a)));

function addNotice(u, fields) {
  const now = stamp();
  notices.push({
    uid: u.uid, date: now, date_s: now.slice(0, 10), other_info: 'false', type: 'payment', sender: '',
    sender_l: '', sender_f: '', amount: '0', xamount: '0', method: '', memo: '', is_read: false, ...fields,
  });
}

function addTran(u, fields) {
  const t = { id: String(trans.length + 1), uid: u.uid, to_uid: '', date: stamp(), hash: '', msg: '', notified: false, ...fields };
  trans.push(t);
  return t;
}

// a chain token transfer to a user's wallet notifies that user once its hash is known
function notifyChainRecipient(t) {
  if (t.type !== 'blockchain' || !t.hash || t.notified || t.status === 'failed' || !t.to_uid) return;
  const from = users.find((u) => u.uid === t.uid);
  const to = users.find((u) => u.uid === t.to_uid);
  t.notified = true;
  addNotice(to, {
    sender: from.email, sender_l: from.last_name, sender_f: from.first_name,
    amount: fromUnits(BigInt(t.amount)), xamount: t.amount, method: 'blockchain', memo: t.msg,
  });
}

// ---- API (apibase/*.php) --------------------------------------------------------------------
let API_BASE, RPC_URL, SELF;
const fail = (status, message) => (message ? { status, message } : { status });

const open = {
  async talnetra_get_settings(p) {
    if (p.hass !== ADMIN_HASH) return fail('1');
    return { status: '0', settings: {
      blockchain_url: RPC_URL, talnetra_contract: token, ethvalue_api: '', kyc_base: SELF + 'kyc/',
      abi: abiJson, owner: coinbase, gas_price: GAS_PRICE.toString(), etherscan: SELF + 'explorer/tx/',
      about_url: SELF + 'about', etherscan_api: SELF + 'etherscan/api?', etherscan_api_key: 'stub',
    } };
  },
  async talnetra_login(p) {
    const u = byEmail(p.email);
    if (!u || u.password !== p.pass) return fail('1');
    const pid = String(p.pid || '');
    if (u.devices.length && !u.devices.includes(pid)) return { status: '5', pin: u.pin };
    if (!u.devices.length && pid) u.devices.push(pid);
    const tok = crypto.randomBytes(24).toString('hex');
    sessions.set(tok, u);
    return { status: '0', token: tok, uid: u.uid, email: u.email, wally: u.wallet, kyc: u.kyc };
  },
  async talnetra_login_device(p) {
    const u = byEmail(p.email);
    if (!u || u.password !== p.pass || !u.pin || u.pin !== p.pin) return fail('1');
    const pid = String(p.pid || '');
    if (pid && !u.devices.includes(pid)) u.devices.push(pid);
    const tok = crypto.randomBytes(24).toString('hex');
    sessions.set(tok, u);
    return { status: '0', token: tok, uid: u.uid, wally: u.wallet, kyc: u.kyc };
  },
};

const withUser = {
  async talnetra_user_status(p, u) {
    const stat = u.suspended ? 2 : (u.pin_block && Date.now() - u.pin_block < PIN_LOCK_MS ? 1 : 0);
    return { status: '0', stat, pin: u.pin, wally: u.wallet };
  },
  async talnetra_pin_block(p, u) { u.pin_block = Date.now(); return { status: '0' }; },
  async talnetra_save_pin(p, u) {
    if (!/^\d{4,}$/.test(p.pin || '')) return fail('3', 'invalid pin');
    u.pin = p.pin; u.pin_block = 0;
    return { status: '0' };
  },
  async talnetra_get_kyc_status(p, u) { return { status: '0', kyc: u.kyc }; },
  async talnetra_get_balance(p, u) { return { status: '0', current: fromUnits(u.unclaimed) }; },
  async talnetra_get_balance_tran(p, u) { return { status: '0', current: fromUnits(u.transactable) }; },
  async talnetra_get_notification_count(p, u) {
    return { status: '0', count: String(notices.filter((n) => n.uid === u.uid && !n.is_read).length) };
  },
  async talnetra_list_notifications(p, u) {
    const mine = notices.filter((n) => n.uid === u.uid).reverse();
    const rows = mine.map((n) => [n.date, n.date_s, n.other_info, n.type, n.sender, n.sender_l, n.sender_f,
      n.amount, n.xamount, n.method, n.memo]);
    mine.forEach((n) => { n.is_read = true; });
    return { status: '0', trans: rows };
  },
  async talnetra_save_notification(p, u) {
    addNotice(u, { other_info: p.notification || 'false', type: p.status || 'notified', is_read: p.is_read === '1' });
    return { status: '0' };
  },
  async talnetra_saveAPNToken(p, u) { u.apntok = p.apntok || ''; return { status: '0' }; },
  async talnetra_set_wsetupnotice(p, u) { u.wsetupnotice = stamp(); return { status: '0' }; },
  async talnetra_set_kyc53(p, u) { u.kyc = '5'; return { status: '0' }; },
  async talnetra_set_vm_flag(p, u) { u.vm_flag = p.val || ''; return { status: '0' }; },
  async talnetra_save_wallet(p, u) {
    const w = normAddress(p.wallet);
    if (!w) return fail('3', 'invalid wallet address');
    u.wallet = w;
    return { status: '0' };
  },
  async talnetra_send_qrcode(p, u) {
    if (!u.wallet) return fail('3', 'no wallet saved');
    if (!p.salt) return fail('1', 'salt missing');
    const payload = `wallet:${u.wallet}:${p.wpd || ''}`;
    const iv = crypto.randomBytes(16);
    const c = crypto.createCipheriv('aes-256-cbc', crypto.createHash('sha256').update(p.salt).digest(), iv);
    const enc = Buffer.concat([iv, c.update(payload, 'utf8'), c.final()]).toString('base64');
    fs.mkdirSync(OUTBOX, { recursive: true });
    const file = path.join(OUTBOX, `${u.email.replace(/[^A-Za-z0-9._-]/g, '_')}-${Date.now()}.png`);
    await QRCode.toFile(file, enc);
    u.qr = enc;
    console.log(`[outbox] ${file}`);
    return { status: '0' };
  },
  async talnetra_wallet_restore(p, u) {
    try {
      const raw = Buffer.from(String(p.hash || '').trim().replace(/ /g, '+'), 'base64');
      const d = crypto.createDecipheriv('aes-256-cbc', crypto.createHash('sha256').update(p.salt || '').digest(), raw.subarray(0, 16));
      const text = Buffer.concat([d.update(raw.subarray(16)), d.final()]).toString('utf8');
      if (!/^wallet:0x[0-9a-f]{40}:/.test(text)) return fail('1');
      return { status: '0', decoded: text };
    } catch (e) { return fail('1'); }
  },
  async talnetra_save_tran(p, u) {
    const type = p.type || '';
    if (type === 'talnetra') {
      const amt = toUnits(p.amount);
      if (amt === null || amt <= 0n) return fail('4', 'invalid amount');
      const to = byEmail(p.tm);
      if (!to || to === u) return fail('9', 'unknown recipient');
      if (amt > u.transactable) return fail('4', 'not enough transactable balance');
      u.transactable -= amt; to.transactable += amt;
      const t = addTran(u, { type, amount: fromUnits(amt), to: to.email, to_uid: to.uid, status: 'complete', msg: p.msg || '' });
      addNotice(to, { sender: u.email, sender_l: u.last_name, sender_f: u.first_name, amount: t.amount,
        xamount: t.amount, method: 'talnetra', memo: p.msg || '' });
      return { status: '0', tran_id: t.id };
    }
    if (!['blockchain', 'ether', 'request'].includes(type)) return fail('3', 'unknown type');
    const addr = normAddress(p.tm);
    const amount = String(p.amount || '').trim();
    if (!addr) return fail('9', 'invalid recipient address');
    if (!/^\d+(\.\d+)?$/.test(amount)) return fail('4', 'invalid amount');
    const rcpt = byWallet(addr);
    const t = addTran(u, { type, amount, to: addr, to_uid: rcpt && rcpt !== u ? rcpt.uid : '',
      status: p.stat || 'pending', hash: hex0x(p.thash), msg: p.msg || '' });
    notifyChainRecipient(t);
    return { status: '0', tran_id: t.id };
  },
  async talnetra_tran_update(p, u) {
    const t = trans.find((x) => x.id === String(p.tran_id) && x.uid === u.uid);
    if (!t) return fail('1', 'unknown transaction');
    if (p.thash) t.hash = hex0x(p.thash);
    if (p.tran_status) t.status = p.tran_status;
    if (p.tran_message !== undefined) t.msg = p.tran_message;
    if (t.hash && t.status === 'processing') { // the node has mined it already: settle the status
      const r = await rpc('eth_getTransactionReceipt', [t.hash]).catch(() => null);
      if (r) t.status = r.status === '0x1' ? 'complete' : 'failed';
    }
    notifyChainRecipient(t);
    return { status: '0' };
  },
  async talnetra_tran_list(p, u) {
    const rows = trans.filter((t) => (t.uid === u.uid || t.to_uid === u.uid)
      && (!p.type || t.type === p.type) && (!p.tran_status || t.status === p.tran_status)
      && (!p.datefrom || t.date.slice(0, 10) >= p.datefrom) && (!p.dateto || t.date.slice(0, 10) <= p.dateto))
      .reverse().map((t) => {
        const dir = t.type === 'request' ? 'request' : (t.uid === u.uid ? 'sent' : 'received');
        const other = dir === 'received' ? users.find((x) => x.uid === t.uid).email : t.to;
        return [dir, t.amount, other, t.date, t.status, t.type, (t.hash || '').replace(/^0x/, '')]; // hashes as the app saves them, without 0x
      });
    return { status: '0', trans: rows };
  },
  async talnetra_claim_request(p, u) {
    const amt = toUnits(p.amount);
    if (amt === null || amt <= 0n || amt > u.unclaimed) return fail('4', 'amount must be above 0 and at most the unclaimed balance');
    if (!u.wallet) return fail('3', 'no wallet saved');
    const charge = toUnits(p.eth_charge || '0');
    const gh = hex0x(p.eth_hash);
    if (charge === null || !/^0x[0-9a-f]{64}$/.test(gh)) return fail('6', 'invalid gas payment');
    if (usedGasHashes.has(gh)) return fail('6', 'gas payment already used');
    const tx = await rpc('eth_getTransactionByHash', [gh]).catch(() => null);
    const rc = tx && await rpc('eth_getTransactionReceipt', [gh]).catch(() => null);
    if (!tx || !rc || rc.status !== '0x1' || lc(tx.from) !== lc(u.wallet) || lc(tx.to) !== lc(coinbase)
      || BigInt(tx.value) < charge) return fail('6', 'no mined gas payment from your wallet to the owner covering eth_charge');
    usedGasHashes.add(gh);
    const data = func2Selector + pad32(u.wallet) + pad32(amt.toString(16));
    const { hash, receipt } = await sendAndWait({ from: coinbase, to: token, data, gas: '0x30d40', gasPrice: '0x' + GAS_PRICE.toString(16) });
    if (!receipt || receipt.status !== '0x1') return fail('7', 'token transfer failed on the node');
    u.unclaimed -= amt;
    const t = addTran(u, { type: 'request', amount: fromUnits(amt), to: u.wallet, status: 'complete', hash, msg: 'gas ' + gh });
    return { status: '0', tran_id: t.id, hash };
  },
};

// ---- Etherscan stand-in ---------------------------------------------------------------------
async function etherscan(q) {
  const addr = lc(normAddress(q.address));
  let rows = [];
  if (addr && q.action === 'txlist') {
    const n = Number(BigInt(await rpc('eth_blockNumber', [])));
    for (let i = 0; i <= n; i++) {
      const b = await rpc('eth_getBlockByNumber', ['0x' + i.toString(16), true]);
      for (const t of b.transactions) {
        if (lc(t.from) !== addr && lc(t.to) !== addr) continue;
        rows.push({ hash: t.hash, from: lc(t.from), to: lc(t.to), value: dec(t.value), timeStamp: dec(b.timestamp), blockNumber: dec(b.number) });
      }
    }
  } else if (addr && q.action === 'tokentx') {
    const logs = await rpc('eth_getLogs', [{ fromBlock: '0x0', toBlock: 'latest', address: q.contractaddress || token, topics: [transferTopic] }]);
    const times = {};
    for (const l of logs) {
      const from = '0x' + l.topics[1].slice(26), to = '0x' + l.topics[2].slice(26);
      if (from !== addr && to !== addr) continue;
      if (!times[l.blockNumber]) times[l.blockNumber] = dec((await rpc('eth_getBlockByNumber', [l.blockNumber, false])).timestamp);
      rows.push({ hash: l.transactionHash, from, to, value: dec(l.data), timeStamp: times[l.blockNumber],
        blockNumber: dec(l.blockNumber), contractAddress: lc(l.address), tokenSymbol: 'xKN', tokenDecimal: '18' });
    }
  }
  rows.sort((a, b) => Number(b.blockNumber) - Number(a.blockNumber));
  if (q.sort === 'asc') rows.reverse();
  return rows.length ? { status: '1', message: 'OK', result: rows } : { status: '0', message: 'No transactions found', result: [] };
}

// ---- HTTP -----------------------------------------------------------------------------------
function send(res, code, body, type = 'application/json') {
  const text = typeof body === 'string' ? body : JSON.stringify(body);
  res.writeHead(code, { 'Content-Type': type + '; charset=utf-8', 'Content-Length': Buffer.byteLength(text) });
  res.end(text);
}
const page = (title, body) => `<!doctype html><html><head><title>${esc(title)}</title></head><body><h1>${esc(title)}</h1>${body}</body></html>`;

async function handle(req, res) {
  const url = new URL(req.url, 'http://127.0.0.1');
  console.log(`${req.method} ${url.pathname}`);
  let body = '';
  for await (const chunk of req) body += chunk;
  const p = Object.fromEntries(url.searchParams);
  if (req.method === 'POST') Object.assign(p, Object.fromEntries(new URLSearchParams(body)));

  const api = /^\/apibase\/([A-Za-z0-9_]+)\.php$/.exec(url.pathname);
  if (api && Object.hasOwn(open, api[1])) return send(res, 200, await open[api[1]](p));
  if (api && Object.hasOwn(withUser, api[1])) {
    const u = p.jwt ? sessions.get(p.jwt) : null;
    return send(res, 200, u ? await withUser[api[1]](p, u) : fail('2'));
  }
  if (url.pathname === '/etherscan/api') return send(res, 200, await etherscan(p));
  let m = /^\/kyc\/([^/]+)$/.exec(url.pathname);
  if (m) {
    const u = sessions.get(decodeURIComponent(m[1]));
    if (!u) return send(res, 404, page('Unknown validation link', '<p>This link is not valid.</p>'), 'text/html');
    u.kyc = '7';
    return send(res, 200, page('Identity validated', `<p>${esc(u.email)} passed identity validation (kyc 7). You can return to the app.</p>`), 'text/html');
  }
  m = /^\/explorer\/tx\/(0x[0-9a-fA-F]{64})$/.exec(url.pathname);
  if (m) {
    const t = await rpc('eth_getTransactionByHash', [m[1]]);
    const r = t && await rpc('eth_getTransactionReceipt', [m[1]]);
    if (!t) return send(res, 404, page('Transaction not found', ''), 'text/html');
    return send(res, 200, page('Transaction ' + t.hash, `<p>Block ${dec(t.blockNumber)}, status ${r && r.status === '0x1' ? 'success' : 'failed'}</p>` +
      `<p>From ${esc(t.from)}<br>To ${esc(t.to)}<br>Value ${dec(t.value)} wei</p>`), 'text/html');
  }
  if (url.pathname === '/about') return send(res, 200, page('About', '<p>Local stand-in of the wallet backend.</p>'), 'text/html');
  return send(res, 404, { status: '404' });
}

async function main() {
  const node = ganache.server({
    logging: { quiet: true },
    wallet: { deterministic: true, totalAccounts: 2, defaultBalance: 1000000 },
    miner: { instamine: 'eager', coinbase: 0, defaultGasPrice: '0x' + GAS_PRICE.toString(16) },
    chain: { hardfork: 'shanghai' },
  });
  await node.listen(RPC_PORT, '127.0.0.1');
  rpc = (method, params = []) => node.provider.request({ method, params });
  RPC_URL = `http://127.0.0.1:${node.address().port}`;
  [coinbase] = await rpc('eth_accounts');

  const c = compileToken();
  abiJson = JSON.stringify(c.abi);
  func2Selector = '0x' + c.evm.methodIdentifiers['func2(address,uint256)'];
  const { receipt } = await sendAndWait({ from: coinbase, data: '0x' + c.evm.bytecode.object, gas: '0x2dc6c0' });
  token = receipt.contractAddress;
  transferTopic = await rpc('web3_sha3', ['0x' + Buffer.from('Transfer(address,address,uint256)').toString('hex')]);
  loadUsers();

  const server = http.createServer((req, res) => handle(req, res).catch((e) => {
    console.error(e);
    if (!res.headersSent) send(res, 500, { status: '500', message: String(e.message || e) });
  }));
  await new Promise((resolve) => server.listen(PORT, '127.0.0.1', resolve));
  SELF = `http://127.0.0.1:${server.address().port}/`;
  API_BASE = SELF + 'apibase/';
  console.log(`API_BASE_URL=${API_BASE}`);
  console.log(`RPC_URL=${RPC_URL}`);

  const stop = () => {
    setTimeout(() => process.exit(0), 1500).unref();
    server.close(); node.close().finally(() => process.exit(0));
  };
  process.on('SIGINT', stop);
  process.on('SIGTERM', stop);
}

main().catch((e) => { console.error(e); process.exit(1); });

// Stand-in for a MongoDB server (mongod), which these machines cannot run. It speaks the legacy wire
// protocol that the C# driver mongocsharpdriver 1.9.2 sends to a 2.4 server (OP_QUERY / OP_GET_MORE /
// OP_KILL_CURSORS reads, OP_INSERT / OP_UPDATE / OP_DELETE writes with getlasterror, indexes through
// <db>.system.indexes) and only the operations src/MongoDBAdapter.cs uses. Data lives in memory.
// Matching, update modifiers and aggregation are done by mingo; bson reads and writes the wire format.
// Settings: MONGOD_PORT (default 27017); it listens on 127.0.0.1 only.
'use strict';
const net = require('net');
const { BSON, Binary, ObjectId, Double } = require('bson');
const { Query, Aggregator, update } = require('mingo');

const PORT = +(process.env.MONGOD_PORT || 27017);
const MAX_BSON = 16 * 1024 * 1024, BATCH_BYTES = 4 * 1024 * 1024;
const colls = new Map();   // "db.coll" -> { ns, docs: [], indexes: [] }
const cursors = new Map(); // BigInt id -> { docs, pos }
let nextCursor = 1000n, nextRequest = 1, nextConnection = 1;

class MongoErr extends Error
{
    constructor(msg, code) { super(msg); this.code = code; }
}

// Documents are kept as bson reads them with promoteValues off, except that int32 becomes a JS number
// (so $inc works and it is written back as int32); doubles stay Double and int64 stays Long.
function normalize(v)
{
    if (Array.isArray(v)) return v.map(normalize);
    if (v && v._bsontype === 'Int32') return v.value;
    if (isPlain(v)) { const o = {}; for (const k in v) o[k] = normalize(v[k]); return o; }
    return v;
}

const isPlain = v => v !== null && typeof v === 'object' && v.constructor === Object;

// The form mingo sees: plain numbers, and BinData / ObjectId as tagged strings so they compare by value.
function toView(v)
{
    if (Array.isArray(v)) return v.map(toView);
    if (isPlain(v)) { const o = {}; for (const k in v) o[k] = toView(v[k]); return o; }
    switch (v && v._bsontype)
    {
        case 'Double': case 'Int32': return v.value;
        case 'Long': return v.toNumber();
        case 'Binary': return '\u0000B' + v.sub_type + ':' + v.toString('hex');
        case 'ObjectId': return '\u0000O' + v.toHexString();
    }
    return v;
}

function fromView(v)
{
    if (Array.isArray(v)) return v.map(fromView);
    if (isPlain(v)) { const o = {}; for (const k in v) o[k] = fromView(v[k]); return o; }
    if (typeof v === 'string' && v.startsWith('\u0000B')) { const i = v.indexOf(':'); return new Binary(Buffer.from(v.slice(i + 1), 'hex'), +v.slice(2, i)); }
    if (typeof v === 'string' && v.startsWith('\u0000O')) return new ObjectId(v.slice(2));
    return v;
}

const views = new WeakMap(); // stored documents are never changed in place, so their view can be kept
function view(d)
{
    let v = views.get(d);
    if (!v) views.set(d, v = toView(d));
    return v;
}

function getColl(ns, create)
{
    let c = colls.get(ns);
    if (!c && create)
    {
        c = { ns, docs: [], indexes: [{ v: 1, key: { _id: 1 }, ns, name: '_id_' }] };
        colls.set(ns, c);
    }
    return c;
}

// MongoDB's order across types: null/missing, numbers, strings, objects, arrays, BinData, ObjectId,
// booleans, dates, timestamps, regexes.
function rank(v)
{
    if (v === null || v === undefined) return 1;
    if (typeof v === 'number') return 2;
    if (typeof v === 'string') return 3;
    if (typeof v === 'boolean') return 8;
    if (v instanceof Date) return 9;
    if (v instanceof RegExp) return 11;
    if (Array.isArray(v)) return 5;
    return { MinKey: 0, Double: 2, Long: 2, Decimal128: 2, Binary: 6, ObjectId: 7, Timestamp: 10, BSONRegExp: 11, MaxKey: 12 }[v._bsontype] ?? 4;
}

function cmp(a, b)
{
    const r = rank(a) - rank(b);
    if (r) return r;
    switch (rank(a))
    {
        case 1: return 0;
        case 3: return Buffer.compare(Buffer.from(a), Buffer.from(b));
        case 4: case 5:
        {
            const ka = Object.keys(a), kb = Object.keys(b);
            for (let i = 0; i < ka.length && i < kb.length; i++)
            {
                const d = (Array.isArray(a) ? 0 : rank(a[ka[i]]) - rank(b[kb[i]]) || Buffer.compare(Buffer.from(ka[i]), Buffer.from(kb[i])))
                    || cmp(a[ka[i]], b[kb[i]]);
                if (d) return d;
            }
            return ka.length - kb.length;
        }
        case 6: if (a.position !== b.position) return a.position - b.position;
    }
    const x = toView(a), y = toView(b);
    return x < y ? -1 : x > y ? 1 : 0;
}

function sortDocs(docs, spec)
{
    const keys = Object.keys(spec).map(k => [k, toView(spec[k]) < 0 ? -1 : 1]);
    return docs.slice().sort((a, b) =>
    {
        for (const [k, dir] of keys)
        {
            const d = cmp(a[k], b[k]);
            if (d) return d * dir;
        }
        return 0;
    });
}

// $near and $within are not mingo's: they are taken out of the filter (top level or inside $and) and
// applied here.
function splitGeo(q)
{
    let geo = null;
    const rest = {};
    for (const [k, v] of Object.entries(q))
    {
        if (k === '$and')
        {
            const parts = [];
            for (const s of v)
            {
                const p = splitGeo(s);
                geo = geo || p.geo;
                if (Object.keys(p.rest).length) parts.push(p.rest);
            }
            if (parts.length) rest.$and = parts;
        }
        else if (isPlain(v) && ('$near' in v || '$within' in v)) geo = { field: k, ...toView(v) };
        else rest[k] = v;
    }
    return { rest, geo };
}

function select(c, filter)
{
    const { rest, geo } = splitGeo(filter || {});
    if (geo && '$near' in geo && !(c && c.indexes.some(ix => ix.key[geo.field] === '2d')))
    {
        throw new MongoErr("can't find any special indices: 2d (needs index), 2dsphere (needs index),  for: " + JSON.stringify(toView(filter)), 13038);
    }
    if (!c) return [];
    const q = new Query(toView(rest));
    let out = c.docs.filter(d => q.test(view(d)));
    if (geo)
    {
        const pt = d => { const p = view(d)[geo.field]; return p && typeof p === 'object' ? Object.values(p) : null; };
        if ('$within' in geo)
        {
            const [[x1, y1], [x2, y2]] = geo.$within.$box;
            out = out.filter(d =>
            {
                const p = pt(d);
                return p && p[0] >= Math.min(x1, x2) && p[0] <= Math.max(x1, x2) && p[1] >= Math.min(y1, y2) && p[1] <= Math.max(y1, y2);
            });
        }
        if ('$near' in geo)
        {
            const [x, y] = geo.$near;
            out = out.filter(pt).map(d => { const p = pt(d); return [Math.hypot(p[0] - x, p[1] - y), d]; })
                .sort((a, b) => a[0] - b[0]).slice(0, 100).map(e => e[1]);
        }
    }
    return out;
}

function project(d, fields)
{
    const keys = fields ? Object.keys(fields) : [];
    if (!d || !keys.length) return d;
    const on = k => !!toView(fields[k]);
    const incl = keys.some(k => k !== '_id' && on(k));
    const o = {};
    for (const k in d)
    {
        if (k in fields ? on(k) : k === '_id' || !incl) o[k] = d[k];
    }
    return o;
}

// Index keys: a missing field counts as null; int and double of the same value are the same key.
function indexKey(ix, d)
{
    const v = view(d);
    return JSON.stringify(Object.keys(ix.key).map(f => v[f] instanceof Date ? { $date: +v[f] } : v[f] instanceof RegExp ? String(v[f]) : v[f] ?? null));
}

function dupErr(c, ix, d)
{
    const dup = JSON.parse(indexKey(ix, d)).map(v => ': ' + JSON.stringify(v)).join(', ');
    return new MongoErr('E11000 duplicate key error index: ' + c.ns + '.$' + ix.name + '  dup key: { ' + dup + ' }', 11000);
}

function checkUnique(c, d, old)
{
    for (const ix of c.indexes)
    {
        if (!ix.unique && ix.name !== '_id_') continue;
        const k = indexKey(ix, d);
        if (c.docs.some(o => o !== old && indexKey(ix, o) === k)) throw dupErr(c, ix, d);
    }
}

const sameKey = (a, b) => JSON.stringify(toView(a)) === JSON.stringify(toView(b));

// An insert into <db>.system.indexes: {name, ns, key, unique, dropDups, background}.
function createIndex(spec)
{
    const c = getColl(spec.ns, true);
    if (c.indexes.some(ix => ix.name === spec.name || sameKey(ix.key, spec.key))) return;
    const ix = { v: 1, ...spec };
    if (ix.unique)
    {
        const seen = new Set(), extras = new Set();
        for (const d of c.docs)
        {
            const k = indexKey(ix, d);
            if (!seen.has(k)) seen.add(k);
            else if (ix.dropDups) extras.add(d);
            else throw dupErr(c, ix, d);
        }
        c.docs = c.docs.filter(d => !extras.has(d));
    }
    c.indexes.push(ix);
}

function isModifier(u)
{
    return Object.keys(u).some(k => k.startsWith('$'));
}

function applyUpdate(d, u)
{
    if (!isModifier(u))
    {
        const o = { _id: d._id, ...u };
        o._id = d._id;
        return o;
    }
    const o = { ...d };
    update(o, u);
    return o;
}

// The document an upsert creates: the selector's plain equality fields, then the update.
function upsertDoc(sel, u)
{
    if (!isModifier(u)) return { _id: sel._id ?? new ObjectId(), ...u };
    const base = { _id: new ObjectId() };
    for (const [k, v] of Object.entries(sel))
    {
        if (!k.startsWith('$') && !(isPlain(v) && isModifier(v))) base[k] = v;
    }
    return applyUpdate(base, u);
}

// Updates matching documents; returns the getlasterror fields.
function doUpdate(ns, sel, u, upsert, multi, sort)
{
    const c = getColl(ns, false);
    let found = select(c, sel);
    if (sort) found = sortDocs(found, sort);
    if (!multi) found = found.slice(0, 1);
    const changed = [];
    for (const d of found)
    {
        const nd = applyUpdate(d, u);
        checkUnique(c, nd, d);
        c.docs[c.docs.indexOf(d)] = nd;
        changed.push([d, nd]);
    }
    if (changed.length || !upsert) return { res: { updatedExisting: changed.length > 0, n: changed.length }, changed };
    const nc = getColl(ns, true), nd = upsertDoc(sel, u);
    checkUnique(nc, nd, null);
    nc.docs.push(nd);
    return { res: { updatedExisting: false, n: 1, upserted: nd._id }, changed: [[null, nd]] };
}

function doInsert(ns, docs, continueOnError)
{
    let err = null;
    for (const d0 of docs)
    {
        try
        {
            if (ns.endsWith('.system.indexes'))
            {
                createIndex(d0);
                continue;
            }
            const c = getColl(ns, true), d = '_id' in d0 ? d0 : { _id: new ObjectId(), ...d0 };
            checkUnique(c, d, null);
            c.docs.push(d);
        }
        catch (e)
        {
            err = e;
            if (!continueOnError) break;
        }
    }
    if (err) throw err;
}

function doRemove(ns, sel, single)
{
    const c = getColl(ns, false);
    let found = select(c, sel);
    if (single) found = found.slice(0, 1);
    const gone = new Set(found);
    if (c) c.docs = c.docs.filter(d => !gone.has(d));
    return found.length;
}

function aggregate(c, pipeline)
{
    const p = toView(pipeline);
    const out = new Aggregator(p).run(c ? c.docs.map(view) : []);
    const group = p.map(s => s.$group).find(g => g) || {};
    // mingo's numbers carry no int/double type: $avg, and fields the collection stores as double, give doubles.
    const dbl = {};
    for (const f in group)
    {
        const [op, arg] = Object.entries(Object(group[f]))[0] || [];
        dbl[f] = op === '$avg' || (typeof arg === 'string' && !!c && c.docs.some(d => d[arg.slice(1)]?._bsontype === 'Double'));
    }
    return out.map(r =>
    {
        for (const f in group)
        {
            if (r[f] === undefined) r[f] = null; // e.g. $max over no values
            else if (typeof r[f] === 'number' && dbl[f]) r[f] = new Double(r[f]);
        }
        return fromView(r);
    });
}

function runCommand(sock, db, cmd)
{
    if (isPlain(cmd.$query)) cmd = cmd.$query;
    const name = Object.keys(cmd)[0], arg = cmd[name], ns = db + '.' + arg;
    switch (name.toLowerCase())
    {
        case 'ismaster':
            return { ismaster: true, maxBsonObjectSize: MAX_BSON, maxMessageSizeBytes: 48000000, localTime: new Date(), maxWireVersion: 0, minWireVersion: 0, ok: 1 };
        case 'buildinfo':
            return { version: '2.4.14', gitVersion: 'stand-in', sysInfo: 'in-memory stand-in on Node ' + process.version, versionArray: [2, 4, 14, 0], bits: 64, debug: false, maxBsonObjectSize: MAX_BSON, ok: 1 };
        case 'ping':
            return { ok: 1 };
        case 'getnonce':
            return { nonce: new ObjectId().toHexString().slice(8), ok: 1 };
        case 'getlasterror':
            return { ...sock.lastError, connectionId: sock.id, ok: 1 };
        case 'count':
        {
            let n = select(getColl(ns, false), cmd.query).length - (toView(cmd.skip) || 0);
            if (toView(cmd.limit)) n = Math.min(n, Math.abs(toView(cmd.limit)));
            return { n: new Double(Math.max(n, 0)), ok: 1 };
        }
        case 'findandmodify':
        {
            const { res, changed } = doUpdate(ns, cmd.query || {}, cmd.update, !!cmd.upsert, false, cmd.sort);
            const [old, nd] = changed[0] || [null, null];
            return { lastErrorObject: res, value: project(cmd.new ? nd : old, cmd.fields) ?? null, ok: 1 };
        }
        case 'aggregate':
            return { result: aggregate(getColl(ns, false), cmd.pipeline), ok: 1 };
        case 'deleteindexes': case 'dropindexes':
        {
            const c = getColl(ns, false);
            if (!c) return { ok: 0, errmsg: 'ns not found' };
            const was = c.indexes.length;
            const i = c.indexes.findIndex(ix => typeof cmd.index === 'string' ? ix.name === cmd.index : sameKey(ix.key, cmd.index));
            if (i < 0) return { nIndexesWas: was, ok: 0, errmsg: 'index not found' };
            if (c.indexes[i].name === '_id_') return { nIndexesWas: was, ok: 0, errmsg: 'cannot drop _id index' };
            c.indexes.splice(i, 1);
            return { nIndexesWas: was, ok: 1 };
        }
    }
    return { ok: 0, errmsg: 'no such cmd: ' + name, 'bad cmd': cmd };
}

// Reads: the query document may be {$query, $orderby}; numberToReturn 0 means a default batch, a
// negative number (or 1) one batch and no cursor.
function runQuery(ns, q, skip, toReturn, fields)
{
    const c = ns.endsWith('.system.indexes')
        ? { docs: [...colls.values()].filter(x => x.ns.startsWith(ns.slice(0, -14))).flatMap(x => x.indexes), indexes: [] }
        : getColl(ns, false);
    const wrapped = isPlain(q.$query);
    let docs = select(c, wrapped ? q.$query : q);
    if (wrapped && q.$orderby) docs = sortDocs(docs, q.$orderby);
    docs = docs.slice(skip).map(d => project(d, fields));
    return batch({ docs, pos: 0 }, toReturn, true);
}

function batch(cur, toReturn, first)
{
    const single = toReturn < 0 || (first && toReturn === 1);
    const max = Math.abs(toReturn) || (first ? 101 : Infinity);
    const from = cur.pos, out = [];
    let bytes = 0;
    while (cur.pos < cur.docs.length && out.length < max && (bytes < BATCH_BYTES || !out.length))
    {
        const b = BSON.serialize(cur.docs[cur.pos++]);
        bytes += b.length;
        out.push(b);
    }
    let id = 0n;
    if (!single && cur.pos < cur.docs.length)
    {
        id = cur.id || (cur.id = nextCursor++);
        cursors.set(id, cur);
    }
    else if (cur.id) cursors.delete(cur.id);
    return { out, id, from };
}

function reply(sock, requestId, docs, cursorId = 0n, flags = 0, from = 0)
{
    const bufs = docs.map(d => Buffer.isBuffer(d) ? d : BSON.serialize(d));
    const head = Buffer.alloc(36);
    head.writeInt32LE(36 + bufs.reduce((n, b) => n + b.length, 0), 0);
    head.writeInt32LE(nextRequest++, 4);
    head.writeInt32LE(requestId, 8);
    head.writeInt32LE(1, 12); // OP_REPLY
    head.writeInt32LE(flags, 16);
    head.writeBigInt64LE(cursorId, 20);
    head.writeInt32LE(from, 28);
    head.writeInt32LE(bufs.length, 32);
    sock.write(Buffer.concat([head, ...bufs]));
}

function handle(sock, m)
{
    const requestId = m.readInt32LE(4), op = m.readInt32LE(12);
    let pos = 16;
    const int = () => { pos += 4; return m.readInt32LE(pos - 4); };
    const str = () => { const e = m.indexOf(0, pos); const s = m.toString('utf8', pos, e); pos = e + 1; return s; };
    const doc = () => { const n = m.readInt32LE(pos); pos += n; return normalize(BSON.deserialize(m.subarray(pos - n, pos), { promoteValues: false })); };
    const docs = () => { const a = []; while (pos < m.length) a.push(doc()); return a; };
    const write = f =>
    {
        try { sock.lastError = { n: 0, err: null, ...f() }; }
        catch (e) { sock.lastError = { n: 0, err: e.message, code: e.code || 2 }; }
    };
    switch (op)
    {
        case 2004: // OP_QUERY
        {
            int();
            const ns = str(), skip = int(), toReturn = int(), q = doc(), fields = pos < m.length ? doc() : null;
            if (ns.endsWith('.$cmd'))
            {
                let r;
                try { r = runCommand(sock, ns.slice(0, -5), q); }
                catch (e) { r = { ok: 0, errmsg: e.message, code: e.code || 2 }; }
                return reply(sock, requestId, [r]);
            }
            try
            {
                const b = runQuery(ns, q, skip, toReturn, fields);
                return reply(sock, requestId, b.out, b.id, 0, b.from);
            }
            catch (e)
            {
                return reply(sock, requestId, [{ $err: e.message, code: e.code || 2 }], 0n, 2);
            }
        }
        case 2005: // OP_GET_MORE
        {
            int(); str();
            const toReturn = int(), cur = cursors.get(m.readBigInt64LE(pos));
            if (!cur) return reply(sock, requestId, [], 0n, 1);
            const b = batch(cur, toReturn, false);
            return reply(sock, requestId, b.out, b.id, 0, b.from);
        }
        case 2007: // OP_KILL_CURSORS
        {
            int();
            for (let i = int(); i > 0; i--, pos += 8) cursors.delete(m.readBigInt64LE(pos));
            return;
        }
        case 2002: // OP_INSERT
        {
            const flags = int(), ns = str(), list = docs();
            return write(() => doInsert(ns, list, flags & 1));
        }
        case 2001: // OP_UPDATE
        {
            int();
            const ns = str(), flags = int(), sel = doc(), u = doc();
            return write(() => doUpdate(ns, sel, u, flags & 1, flags & 2).res);
        }
        case 2006: // OP_DELETE
        {
            int();
            const ns = str(), flags = int(), sel = doc();
            return write(() => ({ n: doRemove(ns, sel, flags & 1) }));
        }
    }
    console.error('unsupported opCode ' + op);
}

net.createServer(sock =>
{
    sock.id = nextConnection++;
    sock.lastError = { n: 0, err: null };
    let buf = Buffer.alloc(0);
    sock.on('data', chunk =>
    {
        buf = Buffer.concat([buf, chunk]);
        while (buf.length >= 4 && buf.length >= buf.readInt32LE(0))
        {
            const m = buf.subarray(0, buf.readInt32LE(0));
            buf = buf.subarray(m.length);
            try { handle(sock, m); }
            catch (e) { console.error(e); }
        }
    });
    sock.on('error', () => {});
}).listen(PORT, '127.0.0.1', () => console.log('mongod stand-in listening on 127.0.0.1:' + PORT));

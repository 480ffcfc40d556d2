// Stand-in for Active Directory (a domain controller's LDAP service), which can't be had here.
// An LDAP server on 127.0.0.1 built on ldapjs, seeded from data.json; changes live in memory only.
// It keeps the AD behaviour AdSync.Net relies on: simple bind by DN, sAMAccountName, userPrincipalName
// or DOMAIN\name; defaultNamingContext on the root DSE; objectGUID (16 bytes), distinguishedName,
// memberOf (from the groups' member), whenCreated and whenChanged in generalized time; search scopes,
// filters, attribute lists, size limit and the paged-results control; add, modify (unicodePwd, the
// quoted UTF-16LE password, sets the password) and delete by a member of the admin group. A bind with no
// password succeeds unauthenticated, bound to no account, as on AD; one with a wrong password or to a
// disabled account (userAccountControl bit 2) fails with invalidCredentials (49); everything but reading
// the root DSE needs a bound account.
//
//   node server.js [--port N] [--data FILE]     (port also from LDAP_PORT, default 10389)
'use strict'

const fs = require('fs')
const path = require('path')
const crypto = require('crypto')
const ldap = require('ldapjs')
const Parser = require('ldapjs/lib/messages/parser')
const { BerReader } = require('@ldapjs/asn1')
const messages = require('@ldapjs/messages')

const option = name => { const i = process.argv.indexOf(name); return i > 1 ? process.argv[i + 1] : undefined }
const port = Number(option('--port') || process.env.LDAP_PORT || 10389)
const data = JSON.parse(fs.readFileSync(option('--data') || path.join(__dirname, 'data.json'), 'utf8'))
const baseDn = data.domain.split('.').map(part => `DC=${part}`).join(',')
const PAGED = ldap.PagedResultsControl.OID

class LdapError extends Error {
  constructor (code, message) { super(message); this.code = code }
}

const lc = s => String(s ?? '').toLowerCase()
const key = dn => ldap.DN.fromString(String(dn)).toString().toLowerCase()
const safeKey = dn => { try { return key(dn) } catch { return lc(dn) } }
const genTime = (d = new Date()) => d.toISOString().replace(/[-:T]/g, '').slice(0, 14) + '.0Z'
const fileTime = ms => String(BigInt(ms) * 10000n + 116444736000000000n)

// Milliseconds of an LDAP generalized time (YYYYMMDDHH[MM[SS]][.f](Z|+hhmm)), NaN when unreadable.
function timeOf (s) {
  const m = /^(\d{4})(\d\d)(\d\d)(\d\d)(\d\d)?(\d\d)?(?:[.,](\d+))?(Z|[+-]\d{4})?$/.exec(String(s))
  if (!m) return NaN
  const ms = Date.UTC(m[1], m[2] - 1, m[3], m[4], m[5] || 0, m[6] || 0, Number(`0.${m[7] || 0}`) * 1000)
  const zone = m[8] && m[8] !== 'Z' ? (m[8][0] === '-' ? -1 : 1) * (m[8].slice(1, 3) * 60 + Number(m[8].slice(3))) : 0
  return ms - zone * 60000
}

// --- the directory: key (lower-case DN) -> { dn, key, parent, attrs: lower name -> { name, values }, password }

const entries = new Map()
const BINARY = new Set(['objectguid', 'objectsid'])
const DN_VALUED = new Set(['distinguishedname', 'member', 'memberof', 'manager', 'objectcategory'])
const TIME = new Set(['whencreated', 'whenchanged'])
const CATEGORY = [['computer', 'Computer'], ['user', 'Person'], ['group', 'Group'],
  ['organizationalunit', 'Organizational-Unit'], ['container', 'Container'], ['domaindns', 'Domain-DNS']]

const get = (e, name) => e.attrs.get(lc(name))?.values || []

// Attribute names keep the first spelling seen (the seed's), as AD answers with its schema's spelling.
const spelling = new Map()
function setAttr (e, name, values) {
  const k = lc(name)
  if (!spelling.has(k)) spelling.set(k, name)
  if (values.length === 0) e.attrs.delete(k)
  else e.attrs.set(k, { name: spelling.get(k), values })
}

function lookup (dn) {
  const e = entries.get(safeKey(dn))
  if (!e) throw new LdapError(32, `0000208D: NameErr: DSID-0310020A, problem 2001 (NO_OBJECT), data 0, ${dn}`)
  return e
}

// A member value names an existing entry and is kept in that entry's spelling.
const memberDn = dn => { try { return lookup(dn).dn } catch { throw new LdapError(32, `0000208D: member ${dn} does not exist`) } }

function createEntry (dn, attributes, password, when, guid) {
  const parsed = ldap.DN.fromString(dn)
  const k = parsed.toString().toLowerCase()
  const parent = parsed.parent() ? key(parsed.parent().toString()) : ''
  if (entries.has(k)) throw new LdapError(68, `00002071: UpdErr: DSID-0305038D, problem 6005 (ENTRY_EXISTS), data 0, ${dn}`)
  if (k !== key(baseDn) && !entries.has(parent)) throw new LdapError(32, `0000208D: NameErr: DSID-0310020A, problem 2001 (NO_OBJECT), data 0, ${parsed.parent()}`)
  const e = { dn: parsed.toString(), key: k, parent, attrs: new Map(), password }
  for (const [name, values] of attributes) setAttr(e, name, lc(name) === 'member' ? values.map(memberDn) : values)
  const classes = get(e, 'objectClass').map(lc)
  const category = CATEGORY.find(([c]) => classes.includes(c))
  if (category && !get(e, 'objectCategory').length) setAttr(e, 'objectCategory', [`CN=${category[1]},CN=Schema,CN=Configuration,${baseDn}`])
  setAttr(e, 'distinguishedName', [e.dn])
  setAttr(e, 'objectGUID', [guid])
  setAttr(e, 'whenCreated', [when])
  setAttr(e, 'whenChanged', [when])
  if (password !== undefined) setAttr(e, 'pwdLastSet', [fileTime(timeOf(when))])
  entries.set(k, e)
}

// Entry attributes as a reader sees them, with memberOf drawn from the groups that list the entry.
function view (e) {
  const attrs = new Map(e.attrs)
  const memberOf = [...entries.values()].filter(g => get(g, 'member').some(m => safeKey(m) === e.key)).map(g => g.dn)
  if (memberOf.length) attrs.set('memberof', { name: 'memberOf', values: memberOf })
  else attrs.delete('memberof')
  return attrs
}

function rootDse () {
  const attrs = {
    currentTime: [genTime()],
    defaultNamingContext: [baseDn],
    rootDomainNamingContext: [baseDn],
    namingContexts: [baseDn],
    dnsHostName: [`dc1.${data.domain}`],
    supportedControl: [PAGED],
    supportedLDAPVersion: ['3']
  }
  return new Map(Object.entries(attrs).map(([name, values]) => [lc(name), { name, values }]))
}

for (const { dn, password, ...attrs } of data.entries) {
  const when = attrs.whenCreated || data.seededAt
  const list = Object.entries(attrs).map(([name, v]) => [name, [].concat(v).map(String)])
  createEntry(dn, list, password, when, crypto.createHash('md5').update(key(dn)).digest())
}

// --- filters, read from the request's BER (ldapjs's own filter objects lose binary values such as objectGUID)

function readFilter (ber) {
  const tag = ber.peek()
  if (tag === 0x87) return { type: 'present', attr: lc(ber.readString(0x87)) }
  ber.readSequence(tag)
  const end = ber.offset + ber.length
  switch (tag) {
    case 0xa0: case 0xa1: {
      const filters = []
      while (ber.offset < end) filters.push(readFilter(ber))
      return { type: tag === 0xa0 ? 'and' : 'or', filters }
    }
    case 0xa2: return { type: 'not', filter: readFilter(ber) }
    case 0xa3: case 0xa5: case 0xa6: case 0xa8:
      return { type: { 0xa3: 'eq', 0xa5: 'ge', 0xa6: 'le', 0xa8: 'eq' }[tag], attr: lc(ber.readString()), value: ber.readString(0x04, true) }
    case 0xa4: {
      const f = { type: 'sub', attr: lc(ber.readString()), parts: [] }
      ber.readSequence(0x30)
      const partsEnd = ber.offset + ber.length
      while (ber.offset < partsEnd) {
        const t = ber.peek()
        f.parts.push([t, ber.readString(t, true).toString('utf8')])
      }
      return f
    }
    case 0xa9: {
      const f = { type: 'ext' }
      while (ber.offset < end) {
        const t = ber.peek()
        if (t === 0x81) f.rule = ber.readString(0x81)
        else if (t === 0x82) f.attr = lc(ber.readString(0x82))
        else if (t === 0x83) f.value = ber.readString(0x83, true)
        else ber.readBoolean(t)
      }
      return f
    }
  }
  throw new Error(`unknown filter tag 0x${tag.toString(16)}`)
}

// Search requests keep their filter as decoded here.
messages.SearchRequest.parseToPojo = function (ber) {
  const pojo = {
    protocolOp: ber.readSequence(),
    baseObject: ber.readString(),
    scope: ber.readEnumeration(),
    derefAliases: ber.readEnumeration(),
    sizeLimit: ber.readInt(),
    timeLimit: ber.readInt(),
    typesOnly: ber.readBoolean(),
    filter: new ldap.PresenceFilter({ attribute: 'objectClass' }),
    attributes: []
  }
  pojo.filter.tree = readFilter(new BerReader(ber.readRawBuffer(ber.peek())))
  ber.readSequence()
  const end = ber.offset + ber.length
  while (ber.offset < end) pojo.attributes.push(ber.readString())
  return pojo
}

function same (attr, stored, wanted) {
  const w = Buffer.isBuffer(wanted) ? wanted : Buffer.from(String(wanted))
  if (BINARY.has(attr)) return Buffer.from(stored).equals(w)
  const text = w.toString('utf8')
  if (attr === 'objectcategory' && !text.includes('=')) {
    const plain = s => lc(s).replace(/-/g, '')
    return plain(String(stored).split(',')[0].split('=')[1]) === plain(text)
  }
  if (DN_VALUED.has(attr)) return safeKey(stored) === safeKey(text)
  return lc(stored) === lc(text)
}

function order (attr, stored, wanted) {
  const s = String(stored)
  const w = wanted.toString('utf8')
  if (TIME.has(attr)) return timeOf(s) - timeOf(w)
  if (/^-?\d+$/.test(s) && /^-?\d+$/.test(w)) return BigInt(s) < BigInt(w) ? -1 : BigInt(s) > BigInt(w) ? 1 : 0
  return lc(s) < lc(w) ? -1 : lc(s) > lc(w) ? 1 : 0
}

function matches (f, attrs) {
  const values = attrs.get(f.attr)?.values || []
  switch (f.type) {
    case 'and': return f.filters.every(x => matches(x, attrs))
    case 'or': return f.filters.some(x => matches(x, attrs))
    case 'not': return !matches(f.filter, attrs)
    case 'present': return f.attr === 'objectclass' || values.length > 0
    case 'eq': return values.some(v => same(f.attr, v, f.value))
    case 'ge': return values.some(v => order(f.attr, v, f.value) >= 0)
    case 'le': return values.some(v => order(f.attr, v, f.value) <= 0)
    case 'sub': {
      const esc = s => s.replace(/[.*+?^${}()|[\]\\]/g, '\\$&')
      const initial = f.parts.find(([t]) => t === 0x80)?.[1] || ''
      const final = f.parts.find(([t]) => t === 0x82)?.[1] || ''
      const middle = f.parts.filter(([t]) => t === 0x81).map(([, v]) => v)
      const re = new RegExp(`^${[initial, ...middle, final].map(esc).join('.*')}$`, 'is')
      return values.some(v => re.test(String(v)))
    }
    case 'ext': {
      // AD's bitwise matching rules: LDAP_MATCHING_RULE_BIT_AND and _BIT_OR.
      const bits = Number(f.value.toString('utf8')) | 0
      if (f.rule === '1.2.840.113556.1.4.803') return values.some(v => ((Number(v) | 0) & bits) === bits)
      if (f.rule === '1.2.840.113556.1.4.804') return values.some(v => ((Number(v) | 0) & bits) !== 0)
      return !f.rule && values.some(v => same(f.attr, v, f.value))
    }
  }
  return false
}

// --- operations

const isAdmin = conn => get(entries.get(key(data.adminGroup)) || { attrs: new Map() }, 'member').some(m => safeKey(m) === conn.user)

function requireBind (conn) {
  if (!conn.user || !entries.has(conn.user)) {
    throw new LdapError(1, '000004DC: LdapErr: DSID-0C090A5C, comment: In order to perform this operation a successful bind must be completed on the connection., data 0, v4563')
  }
}

function requireAdmin (conn) {
  requireBind(conn)
  if (!isAdmin(conn)) throw new LdapError(50, '00002098: SecErr: DSID-03150F94, problem 4003 (INSUFF_ACCESS_RIGHTS), data 0')
}

// The account a simple-bind name stands for: a DN, a UPN (or sAMAccountName@domain), DOMAIN\name or a sAMAccountName.
function findAccount (name) {
  const accounts = [...entries.values()].filter(e => e.password !== undefined)
  const bySam = sam => accounts.find(e => lc(get(e, 'sAMAccountName')[0]) === lc(sam))
  if (name.includes('=')) return entries.get(safeKey(name))
  const at = name.lastIndexOf('@')
  if (at >= 0) {
    return accounts.find(e => lc(get(e, 'userPrincipalName')[0]) === lc(name)) ||
      (lc(name.slice(at + 1)) === lc(data.domain) ? bySam(name.slice(0, at)) : undefined)
  }
  const slash = name.indexOf('\\')
  if (slash >= 0) {
    const domain = lc(name.slice(0, slash))
    return domain === lc(data.netbiosName) || domain === lc(data.domain) ? bySam(name.slice(slash + 1)) : undefined
  }
  return bySam(name)
}

function bind (conn, req) {
  conn.user = null
  if (!req.credentials) return {}
  const account = findAccount(String(req.name || '').trim())
  let reason = '52e'
  if (account && account.password === req.credentials) {
    if ((Number(get(account, 'userAccountControl')[0]) & 2) === 0) {
      conn.user = account.key
      return {}
    }
    reason = '533' // account disabled
  }
  return { status: 49, diagnosticMessage: `80090308: LdapErr: DSID-0C09044E, comment: AcceptSecurityContext error, data ${reason}, v4563` }
}

function sendEntry (conn, req, dn, attrs) {
  const wanted = req.attributes.map(lc)
  const all = wanted.length === 0 || wanted.includes('*')
  const list = []
  for (const [k, a] of attrs) {
    if (all || wanted.includes(k)) list.push(new ldap.Attribute({ type: a.name, values: req.typesOnly ? [] : a.values }))
  }
  conn.write(new messages.SearchResultEntry({ messageId: req.messageId, objectName: dn, attributes: list }).toBer().buffer)
}

function search (conn, req) {
  const base = req.baseObject.toString()
  const filter = req.filter.tree
  if (base === '' && req.scope === 0) {
    const dse = rootDse()
    if (matches(filter, dse)) sendEntry(conn, req, '', dse)
    return {}
  }
  requireBind(conn)
  const top = lookup(base)
  const inScope = e => req.scope === 0 ? e === top : req.scope === 1 ? e.parent === top.key : e === top || e.key.endsWith(`,${top.key}`)
  const found = [...entries.values()].filter(inScope).map(e => [e, view(e)]).filter(([, attrs]) => matches(filter, attrs))

  // Paging: the cookie is the number of entries already sent; size 0 ends the search.
  const paging = req.controls.find(c => c.type === PAGED)
  const start = paging ? Number(paging.value.cookie.toString() || 0) : 0
  let end = paging ? Math.min(found.length, start + paging.value.size) : found.length
  let status = 0
  if (req.sizeLimit > 0 && end > req.sizeLimit) {
    end = Math.max(start, req.sizeLimit)
    status = 4
  }
  for (const [e, attrs] of found.slice(start, end)) sendEntry(conn, req, e.dn, attrs)
  const more = status === 0 && paging && paging.value.size > 0 && end < found.length
  const controls = paging ? [new ldap.PagedResultsControl({ value: { size: 0, cookie: more ? Buffer.from(String(end)) : Buffer.alloc(0) } })] : []
  return { status, controls }
}

function decodePassword (buffer) {
  const text = Buffer.from(buffer || []).toString('utf16le')
  if (!/^".*"$/s.test(text)) throw new LdapError(53, '0000001F: SvcErr: DSID-031A12D2, problem 5003 (WILL_NOT_PERFORM), data 0')
  return text.slice(1, -1)
}

const valuesOf = a => BINARY.has(lc(a.type)) ? a.buffers : a.values

function add (conn, req) {
  requireAdmin(conn)
  let password
  const list = []
  for (const a of req.attributes) {
    if (lc(a.type) === 'unicodepwd') password = decodePassword(a.buffers[0])
    else list.push([a.type, valuesOf(a)])
  }
  createEntry(req.entry.toString(), list, password, genTime(), crypto.randomBytes(16))
  return {}
}

function modify (conn, req) {
  requireAdmin(conn)
  const e = lookup(req.object.toString())
  const work = { attrs: new Map(e.attrs), password: e.password }
  for (const change of req.changes) {
    const a = change.modification
    const name = lc(a.type)
    if (name === 'unicodepwd') {
      if (change.operation !== 'delete') {
        work.password = decodePassword(a.buffers[0])
        setAttr(work, 'pwdLastSet', [fileTime(Date.now())])
      }
      continue
    }
    let values = valuesOf(a)
    if (name === 'member' && change.operation !== 'delete') values = values.map(memberDn)
    const current = get(work, name)
    const has = v => current.some(c => same(name, c, v))
    if (change.operation === 'add') {
      if (values.some(has)) throw new LdapError(20, `00002083: AtrErr: DSID-03151904, #1: 0: 00002083: DSID-03151904, problem 1006 (ATT_OR_VALUE_EXISTS), data 0, Att ${a.type}`)
      setAttr(work, a.type, current.concat(values))
    } else if (change.operation === 'delete') {
      if (current.length === 0 || !values.every(has)) throw new LdapError(16, `00002085: AtrErr: DSID-03152E24, #1: 0: 00002085: DSID-03152E24, problem 1001 (NO_ATTRIBUTE_OR_VAL), data 0, Att ${a.type}`)
      setAttr(work, a.type, values.length ? current.filter(c => !values.some(v => same(name, c, v))) : [])
    } else {
      setAttr(work, a.type, values)
    }
  }
  e.attrs = work.attrs
  e.password = work.password
  setAttr(e, 'whenChanged', [genTime()])
  return {}
}

function del (conn, req) {
  requireAdmin(conn)
  const e = lookup(req.entry.toString())
  if ([...entries.values()].some(x => x.parent === e.key)) {
    throw new LdapError(66, '00000208D: SvcErr: DSID-021B1A0B, problem 5003 (WILL_NOT_PERFORM), data 0, the entry has children')
  }
  entries.delete(e.key)
  for (const g of entries.values()) {
    const members = get(g, 'member')
    const rest = members.filter(m => safeKey(m) !== e.key)
    if (rest.length !== members.length) setAttr(g, 'member', rest)
  }
  return {}
}

const unsupported = () => ({ status: 53, diagnosticMessage: 'operation not supported' })
const operations = {
  BindRequest: [messages.BindResponse, bind],
  SearchRequest: [messages.SearchResultDone, search],
  AddRequest: [messages.AddResponse, add],
  ModifyRequest: [messages.ModifyResponse, modify],
  DeleteRequest: [messages.DeleteResponse, del],
  CompareRequest: [messages.CompareResponse, unsupported],
  ModifyDnRequest: [messages.ModifyDnResponse, unsupported],
  ExtensionRequest: [messages.ExtensionResponse, unsupported]
}

function handle (conn, req) {
  if (req.type === 'UnbindRequest') return conn.end()
  const operation = operations[req.type]
  if (!operation) return
  let result
  try {
    result = operation[1](conn, req)
  } catch (err) {
    result = { status: err instanceof LdapError ? err.code : 1, diagnosticMessage: err.message }
  }
  const res = new operation[0]({ messageId: req.messageId, status: result.status || 0, diagnosticMessage: result.diagnosticMessage || '' })
  for (const control of result.controls || []) res.addControl(control)
  conn.write(res.toBer().buffer)
}

const server = ldap.createServer({
  connectionRouter (conn) {
    const parser = new Parser()
    parser.on('message', req => handle(conn, req))
    parser.on('error', () => conn.destroy())
    conn.on('data', chunk => parser.write(chunk))
    conn.on('error', () => conn.destroy())
  }
})
server.listen(port, '127.0.0.1', () => console.log(`Active Directory stand-in for ${baseDn} (${data.netbiosName}) on ldap://127.0.0.1:${port}`))

#!/usr/bin/env python3
"""Stand-in for the drive device (inverter / soft starter) that ComDLL and
KillFutureTime talk to; it is not the device.

It keeps a small parameter table, an error log, data logger records and an
oscilloscope in memory and computes every reply from that state. It speaks:

  * RTP text commands over TCP (--rtp-port, default 21063): one request line
    ending in "\\n", each reply sent in one write as "\\r\\n" + text + "\\r\\n".
  * USS telegrams over TCP (--uss-port, default 21062) and, with --serial PATH,
    over a pseudo-terminal whose slave is linked at PATH (and PATH.lower()).
    Special telegrams (ADR bit 0x80) tunnel RTP commands in fragments; normal
    telegrams carry PKW parameter tasks and PZD process data.

Standard library only; listens on 127.0.0.1 only.

  python3 stubs/device_stub.py [--rtp-port 21063] [--uss-port 21062]
      [--uss-address 0] [--firmware 1.4.2.7] [--build 2024-03-01T12:00:00]
      [--serial /dev/ttyUSB9]
"""
import argparse
import atexit
import base64
import math
import os
import re
import signal
import socketserver
import struct
import sys
import threading
import time
import tty
from xml.sax.saxutils import escape

HOST = '127.0.0.1'
LOCK = threading.Lock()  # one lock around all device state
OPT = None               # parsed command line

# ---------------------------------------------------------------- data types
BIT, S8, S16, S32, U8, U16, U32, F32 = 1, 2, 3, 4, 5, 6, 7, 8
FLT_MAX = 3.4028234663852886e38
# type -> (size in bytes, struct code, lowest value, highest value)
TYPES = {
    BIT: (1, 'B', 0, 1), S8: (1, 'b', -128, 127), S16: (2, 'h', -32768, 32767),
    S32: (4, 'i', -2**31, 2**31 - 1), U8: (1, 'B', 0, 255), U16: (2, 'H', 0, 65535),
    U32: (4, 'I', 0, 2**32 - 1), F32: (4, 'f', -FLT_MAX, FLT_MAX),
}
PASSWORD_PNU = 2
OSCIABLE = 0x100
SR = 0x10  # location SR (bits 4-7 = 1)
UNIT_NONE, UNIT_SECOND, UNIT_HERTZ, UNIT_VOLT = 0, 4, 20, 21


def f32(v):
    """Round a Python float to single precision."""
    return struct.unpack('>f', struct.pack('>f', v))[0]


def fmt(v):
    """Value as text: ints plainly, floats in the shortest form that reads back."""
    if isinstance(v, int):
        return str(v)
    if v == int(v) and abs(v) < 1e15:
        return str(int(v))
    for p in range(1, 18):
        s = '%.*g' % (p, v)
        if float(s) == v or f32(float(s)) == v:
            return s
    return repr(v)


# ---------------------------------------------------------------- state
PARAMS = {}
ERRORS = []    # dicts, see seed_state
RECORDS = []   # (timestamp, duration in tenths, {(pnu, index): float})
OSCI = {'alloc': 0, 'channels': [], 'rate': 60e-6, 'overall': 0.0, 'after': 0.0,
        'trigger': None, 'samples': []}


def add_param(pnu, name, text, typ, values, dec=0, unit=UNIT_NONE, mn=0, mx=0,
              flags=SR, rwc=1):
    PARAMS[pnu] = {'name': name, 'text': text, 'type': typ, 'array': list(values),
                   'decimal': dec, 'unit': unit, 'min': mn, 'max': mx,
                   'flags': flags, 'rwc': rwc}


def type_code(par):
    """Full data type code: type in the low 4 bits, size in bytes in bits 9..12."""
    return par['type'] | (TYPES[par['type']][0] << 9)


def snapshot():
    return {(p, i): float(get_value(p, i))
            for p, par in PARAMS.items() for i in range(len(par['array']))}


def seed_state():
    add_param(2, 'Password', 'Zugangspasswort; Lesen liefert immer 0.', U32, [0],
              mx=2**32 - 1, flags=SR, rwc=0)
    add_param(110, 'Output frequency', 'Ausgangsfrequenz des Umrichters.', F32, [50.0],
              dec=-2, unit=UNIT_HERTZ, mn=0, mx=650, flags=SR | OSCIABLE, rwc=0)
    add_param(111, 'DC link voltage', 'Spannung im Zwischenkreis – gemessen, in V (ü).',
              U16, [565], unit=UNIT_VOLT, mn=0, mx=1000, flags=SR | OSCIABLE, rwc=0)
    add_param(405, 'Communication mode', 'Kommunikationsmodus je Schnittstelle.', S32,
              [3, 3, 3, 3], mn=0, mx=10, flags=SR | 1)
    add_param(450, 'Data logger control', 'Datenlogger: 1 startet eine Aufzeichnung; '
              'zugleich Aufzeichnungsintervall in s.', S32, [1], unit=UNIT_SECOND,
              mn=0, mx=86400, flags=SR | 1)
    add_param(452, 'Logged parameter numbers', 'Parameternummern, die der Datenlogger '
              'aufzeichnet.', U16, [501, 111] + [0] * 6, mn=0, mx=65535, flags=SR | 1)
    add_param(453, 'Logged parameter indices', 'Indizes zu den aufgezeichneten '
              'Parametern.', U16, [0] * 8, mn=0, mx=65535, flags=SR | 1)
    add_param(473, 'Future time guard', 'Schutz gegen Zeitstempel in der Zukunft.', S32,
              [3], mn=0, mx=10, flags=SR | 1)
    add_param(501, 'Device state', 'Gerätezustand: 0 Aus ... 3 Bereit ... 7 Fehler.',
              U16, [3], mn=0, mx=7, flags=SR | 1, rwc=1)
    now = int(time.time())
    seeds = [  # (code, age in seconds (negative = future), name)
        (0x0A001234, -3 * 86400, 'Overcurrent'), (0x0A002345, -2 * 86400, 'Undervoltage'),
        (0x0B001111, -3600, 'Overtemperature'), (0x0C000001, 86400, 'Clock ahead'),
        (0x0C000002, 30 * 86400, 'Clock far ahead')]
    for k, (code, dt, name) in enumerate(seeds):
        ERRORS.append({'code': code, 'ts': now + dt, 'name': name, 'state_before': 3,
                       'logger_id': k + 1, 'short_value': -5 + 3 * k, 'extended': k % 2,
                       'long_value': 123456 * (k + 1), 'project_value': 7,
                       'strip_state': k, 'control_word': 1150})
    for k, dt in enumerate([-3 * 3600, -2 * 3600, -3600, 86400, 2 * 86400]):
        snap = snapshot()
        snap[(111, 0)] = 560.0 + k
        snap[(110, 0)] = 49.5 + k / 10
        RECORDS.append((now + dt, 36000, snap))


def get_value(pnu, idx):
    return 0 if pnu == PASSWORD_PNU else PARAMS[pnu]['array'][idx]


def check_value(par, v):
    """Value converted to the parameter's type; raises Err when it does not fit."""
    typ = par['type']
    if typ == F32:
        v = float(v)
        if not math.isfinite(v) or abs(v) > FLT_MAX:
            raise Err('value %s out of range for Float32' % fmt(v))
        return f32(v)
    if isinstance(v, float):
        if not v.is_integer():
            raise Err('integer value expected')
        v = int(v)
    lo, hi = TYPES[typ][2], TYPES[typ][3]
    if not lo <= v <= hi:
        raise Err('value %d out of range %d..%d' % (v, lo, hi))
    return v


def set_value(pnu, idx, v):
    """Store a value (caller holds LOCK); returns the value read back."""
    par = PARAMS[pnu]
    v = check_value(par, v)
    if pnu != PASSWORD_PNU:
        par['array'][idx] = v
    if pnu == 450 and idx == 0 and v == 1:
        # 450[0] is also the logging interval, here 1 s = 10 tenths
        RECORDS.append((int(time.time()), 10, snapshot()))
        log('  data logger started: record %d appended' % len(RECORDS))
    return get_value(pnu, idx)


def log(text):
    print(text, flush=True)


# ---------------------------------------------------------------- RTP commands
class Err(Exception):
    """Bad request; the reply is "ERROR: <reason>"."""


def split_args(rest, n=None):
    parts = [a.strip() for a in rest.split(',')] if rest.strip() else []
    if n is not None and len(parts) != n:
        raise Err('expected %d argument(s), got %d' % (n, len(parts)))
    return parts


def to_int(s):
    try:
        return int(s)
    except ValueError:
        raise Err('not an integer: %r' % s)


def to_float(s):
    try:
        v = float(s)
    except ValueError:
        raise Err('not a number: %r' % s)
    if not math.isfinite(v):
        raise Err('not a finite number: %r' % s)
    return v


def to_number(s):
    try:
        return int(s)
    except ValueError:
        return to_float(s)


def param_of(s):
    pnu = to_int(s)
    if pnu not in PARAMS:
        raise Err('unknown parameter %d' % pnu)
    return pnu, PARAMS[pnu]


def index_of(par, s):
    idx = to_int(s)
    if not 0 <= idx < len(par['array']):
        raise Err('index %d out of range 0..%d' % (idx, len(par['array']) - 1))
    return idx


def quoted(s):
    return '"%s"' % s


def b64(data):
    return '<%s>' % base64.b64encode(data).decode('ascii')


def info_xml(par):
    text = base64.b64encode(par['text'].encode('cp1252')).decode('ascii')
    return ('<answer type="ok"><name>%s</name><text>%s</text><arraysize>%d</arraysize>'
            '<datatype>%d</datatype><decimal>%d</decimal><unit>%d</unit><min>%s</min>'
            '<max>%s</max><flags>%d</flags><rwc>%d</rwc></answer>'
            % (escape(par['name']), text, len(par['array']), type_code(par), par['decimal'],
               par['unit'], fmt(par['min']), fmt(par['max']), par['flags'], par['rwc']))


def cmd_set_parameter(rest):
    p, i, v = split_args(rest, 3)
    pnu, par = param_of(p)
    return fmt(set_value(pnu, index_of(par, i), to_number(v)))


def cmd_get_parameter(rest):
    if ':' in rest:  # optimised list form "p:i,p:i,..."
        values = []
        for pair in split_args(rest):
            p, _, i = pair.partition(':')
            pnu, par = param_of(p.strip())
            values.append(fmt(get_value(pnu, index_of(par, i.strip()))))
        return '{%s}' % ','.join(values)
    p, i = split_args(rest, 2)
    pnu, par = param_of(p)
    return fmt(get_value(pnu, index_of(par, i)))


def cmd_string_parameter(rest):
    n = to_int(rest.strip())
    strings = {0: 'FWP ' + OPT.firmware, 20: 'Umrichter', 43: 'SN-000123'}
    if n not in strings:
        raise Err('unknown string parameter %d' % n)
    return quoted(strings[n])


def cmd_parameter_info(rest):
    try:
        pnu = int(rest.strip())
    except ValueError:
        pnu = None
    if pnu not in PARAMS:
        return quoted('<answer type="error"><reason>unknown parameter %s</reason></answer>'
                      % escape(rest.strip()))
    return quoted(info_xml(PARAMS[pnu]))


def cmd_all_parameter_info(rest):
    items = ''.join('<param><usspnu>%d</usspnu>%s<value>%s</value></param>'
                    % (pnu, info_xml(PARAMS[pnu]), fmt(get_value(pnu, 0)))
                    for pnu in sorted(PARAMS))
    return quoted('<allParams>%s</allParams>' % items)


def attr(fn):
    """Per-attribute command PARAM_Get...For N."""
    return lambda rest: fn(param_of(rest.strip())[1])


def error_text(e):
    return '{%d,%d,"%s",%d,%d,%d,%d,%d,%d,%d,%d}' % (
        e['code'], e['ts'], e['name'], e['state_before'], e['logger_id'], e['short_value'],
        e['extended'], e['long_value'], e['project_value'], e['strip_state'],
        e['control_word'])


def last_errors(n):
    if n < 0:
        raise Err('count must not be negative')
    newest = sorted(ERRORS, key=lambda e: e['ts'], reverse=True)[:n]
    return '{%s}' % ','.join(error_text(e) for e in newest)


def cmd_selftests(rest):
    v = rest.strip()
    if v not in ('0', '1'):
        raise Err('expected 0 or 1')
    return v


def cmd_kill_future_times(rest):
    now = time.time()
    before = len(ERRORS) + len(RECORDS)
    ERRORS[:] = [e for e in ERRORS if e['ts'] <= now]
    RECORDS[:] = [r for r in RECORDS if r[0] <= now]
    return quoted('%d future times removed' % (before - len(ERRORS) - len(RECORDS)))


def cmd_osci_alloc(rest):
    n = to_int(rest.strip())
    if n < 0:
        raise Err('channel count must not be negative')
    OSCI.update(alloc=n, channels=[], samples=[])
    return '0'


def cmd_osci_install(rest):
    p, i = split_args(rest, 2)
    pnu, par = param_of(p)
    idx = index_of(par, i)
    if not par['flags'] & OSCIABLE:
        raise Err('parameter %d is not osciable' % pnu)
    if len(OSCI['channels']) >= OSCI['alloc']:
        raise Err('no free channel (%d allocated)' % OSCI['alloc'])
    OSCI['channels'].append((pnu, idx))
    return '0'


def cmd_osci_set_time(rest):
    # The client formats with "N5" and separates by ", ": "1,000.00000, 0.50000, ..."
    parts = rest.split(', ')
    parts = [p.replace(',', '') for p in parts] if len(parts) == 3 else split_args(rest)
    if len(parts) != 3:
        raise Err('expected 3 arguments')
    rate, overall, after = (to_float(p.strip()) for p in parts)
    if overall < 0 or after < 0:
        raise Err('times must not be negative')
    OSCI.update(rate=max(rate, 60e-6), overall=overall, after=after)
    return format(OSCI['rate'], 'g')


def cmd_osci_trigger(rest):
    p, i, threshold, typ = split_args(rest, 4)
    pnu, par = param_of(p)
    OSCI['trigger'] = (pnu, index_of(par, i), to_float(threshold), to_int(typ))
    return '0'


def cmd_osci_start(rest):
    samples = []
    for k in range(4 if OSCI['channels'] else 0):
        row = []
        for pnu, idx in OSCI['channels']:
            par, v = PARAMS[pnu], get_value(pnu, idx)
            if par['type'] == F32:
                row.append(f32(v + 0.1 * k))
            else:
                hi = TYPES[par['type']][3]
                row.append(v + k if v + k <= hi else v - k)
        samples.append(row)
    OSCI['samples'] = samples
    return '0'


def cmd_osci_data(rest):
    if not OSCI['samples']:
        return '<>'
    codes = '>' + ''.join(TYPES[PARAMS[p]['type']][1] for p, _ in OSCI['channels'])
    return b64(b''.join(struct.pack(codes, *row) for row in OSCI['samples']))


def cmd_datlog(rest):
    head, brace, tail = rest.partition('{')
    fields = [f.strip() for f in head.split(',') if f.strip()]
    if len(fields) != 2 or not brace or '}' not in tail:
        raise Err('expected "from, to, {id, ...}"')
    t_from, t_to = (to_number(f) for f in fields)
    ids = [to_int(s) for s in split_args(tail.split('}', 1)[0])]
    keys = [(i & 0xFFFF, i >> 16) for i in ids]
    out = b''
    for ts, duration, snap in sorted(RECORDS, key=lambda r: r[0]):
        if t_from <= ts <= t_to:
            out += struct.pack('>IH', ts, duration)
            out += b''.join(struct.pack('>d', snap.get(k, math.nan)) for k in keys)
    return b64(out) if out else '<>'


REBOOT = object()
COMMANDS = {
    'DORBETEC.GetFirmwareVersion': lambda r: quoted(OPT.firmware),
    'DORBETEC.GetFirmwareBuild': lambda r: quoted(OPT.build),
    'DORBETEC.PARAM_GetPasswordPNU': lambda r: str(PASSWORD_PNU),
    'DORBETEC.SetParameter': cmd_set_parameter,
    'DORBETEC.GetParameter': cmd_get_parameter,
    'DORBETEC.GetStringParameter': cmd_string_parameter,
    'DORBETEC.I2C5200_EEPROM_GetMacAddress': lambda r: quoted('00:1a:2b:3c:4d:5e'),
    'DORBETEC.PARAM_GetNummernListe': lambda r: '{%s}' % ','.join(map(str, sorted(PARAMS))),
    'DORBETEC.PARAM_GetParameterInfo': cmd_parameter_info,
    'DORBETEC.PARAM_GetAllParameterInfo': cmd_all_parameter_info,
    'DORBETEC.PARAM_GetName': attr(lambda p: quoted(p['name'])),
    'DORBETEC.PARAM_GetText': attr(lambda p: b64(p['text'].encode('cp1252'))),
    'DORBETEC.PARAM_GetArraySizeFor': attr(lambda p: str(len(p['array']))),
    'DORBETEC.PARAM_GetDatentypFor': attr(lambda p: str(type_code(p))),
    'DORBETEC.PARAM_GetDezimalfaktorFor': attr(lambda p: str(p['decimal'])),
    'DORBETEC.PARAM_GetEinheitFor': attr(lambda p: str(p['unit'])),
    'DORBETEC.PARAM_GetMinMaxFor': attr(lambda p: '{%s,%s}' % (fmt(p['min']), fmt(p['max']))),
    'DORBETEC.PARAM_GetFlagsFor': attr(lambda p: str(p['flags'])),
    'DORBETEC.PARAM_GetRWCfor': attr(lambda p: str(p['rwc'])),
    'DORBETEC.ERROR_GetLastErrors': lambda r: last_errors(to_int(r.strip())),
    'DORBETEC.GLOBPPC_GetLastError': lambda r: last_errors(1),
    'DORBETEC.GLOBPPC_EnableDisableSelftests': cmd_selftests,
    'DORBETEC.GLOBPPC_Reboot': lambda r: REBOOT,
    'DORBETEC.GLOBPPC_KillAllFutureTimes': cmd_kill_future_times,
    'DORBETEC.OSCI.KleinstePeriode': lambda r: '60',
    'DORBETEC.OSCI.AllocChannels': cmd_osci_alloc,
    'DORBETEC.OSCI.InstallChannels': cmd_osci_install,
    'DORBETEC.OSCI.SetZeit': cmd_osci_set_time,
    'DORBETEC.OSCI.SetTrigger': cmd_osci_trigger,
    'DORBETEC.OSCI.Start': cmd_osci_start,
    'DORBETEC.OSCI.Stop': lambda r: '0',
    'DORBETEC.OSCI.Status': lambda r: '1' if OSCI['samples'] else '0',
    'DORBETEC.OSCI.GetData': cmd_osci_data,
    'DORBETEC.DATLOG_GetData': cmd_datlog,
}


def rtp_execute(line, tag):
    """Run one RTP command; returns the reply text, or REBOOT (no reply)."""
    parts = line.strip().split(None, 1)
    name, rest = (parts + ['', ''])[:2] if parts else ('', '')
    fn = COMMANDS.get(name)
    try:
        if fn is None:
            raise Err('unknown command %r' % name)
        with LOCK:
            reply = fn(rest)
    except Err as e:
        reply = 'ERROR: %s' % e
    shown = 'reboot (no reply)' if reply is REBOOT else reply
    log('%s %s -> %s' % (tag, short(line), short(shown)))
    return reply


def short(s, n=100):
    return s if len(s) <= n else '%s... (%d chars)' % (s[:n], len(s))


class RtpHandler(socketserver.BaseRequestHandler):
    def handle(self):
        tag = '[rtp %s:%d]' % self.client_address
        log('%s connected' % tag)
        buf = b''
        while True:
            data = self.request.recv(4096)
            if not data:
                log('%s closed by client' % tag)
                return
            buf += data
            while b'\n' in buf:
                raw, buf = buf.split(b'\n', 1)
                line = raw.decode('cp1252', 'replace').strip('\r\n')
                if not line.strip():
                    continue
                reply = rtp_execute(line, tag)
                if reply is REBOOT:
                    log('%s rebooting: connection closed' % tag)
                    return
                self.request.sendall(b'\r\n' + reply.encode('cp1252', 'replace') + b'\r\n')


# ---------------------------------------------------------------- USS
STX, TUNNEL, FRAGMENT = 0x02, 0x17, 244
FIRST, LAST, MORE = 0x10, 0x20, 0x40


def bcc(data):
    x = 0
    for b in data:
        x ^= b
    return x


def telegram(adr, net):
    body = bytes([STX, len(net) + 2, adr]) + bytes(net)
    return body + bytes([bcc(body)])


def new_session(tag):
    return {'tag': tag, 'buf': bytearray(), 'req': bytearray(), 'pending': []}


def uss_feed(sess, data, send):
    """Add received bytes; answer every complete telegram found in the stream."""
    buf = sess['buf']
    buf += data
    while True:
        start = buf.find(STX)
        if start < 0:
            buf.clear()
            return
        del buf[:start]
        if len(buf) < 2:
            return
        total = buf[1] + 2
        if buf[1] < 2:          # cannot be a telegram: resynchronise
            del buf[:1]
            continue
        if len(buf) < total:
            return
        tel = bytes(buf[:total])
        if bcc(tel[:-1]) != tel[-1]:
            log('%s bad BCC, skipping byte' % sess['tag'])
            del buf[:1]
            continue
        del buf[:total]
        adr, net = tel[2], tel[3:-1]
        if adr & 0x1F != OPT.uss_address:
            log('%s telegram for address %d ignored' % (sess['tag'], adr & 0x1F))
            continue
        reply = uss_special(sess, net) if adr & 0x80 else uss_normal(sess, net)
        if reply is not None:
            send(telegram(adr, reply))


def uss_special(sess, net):
    """RTP tunnel: [0x17, seq, data...]."""
    if len(net) < 2 or net[0] != TUNNEL:
        log('%s special telegram without tunnel type ignored' % sess['tag'])
        return None
    seq, data = net[1], net[2:]
    if seq & MORE:  # poll for the next reply fragment
        if sess['pending']:
            return sess['pending'].pop(0)
        return [TUNNEL, LAST | (seq & 0x0F)]
    if seq & FIRST:
        sess['req'].clear()
        sess['pending'] = []
    sess['req'] += data
    if not seq & LAST:
        return [TUNNEL, seq & 0x0F]
    line = sess['req'].decode('cp1252', 'replace').strip()
    sess['req'].clear()
    text = rtp_execute(line, sess['tag'])
    if text is REBOOT:
        text = ''
    chunks = [text[i:i + FRAGMENT] for i in range(0, len(text), FRAGMENT)] or ['']
    frags = []
    for k, chunk in enumerate(chunks):
        seq = (k % 16) | (FIRST if k == 0 else 0) | (LAST if k == len(chunks) - 1 else 0)
        frags.append([TUNNEL, seq] + list(chunk.encode('cp1252', 'replace')))
    sess['pending'] = frags[1:]
    return frags[0]


def to_pwe(par, v):
    """Value as the PKW word/dword (float as IEEE bits, signed as two's complement)."""
    if par['type'] == F32:
        return struct.unpack('>I', struct.pack('>f', v))[0]
    return int(v) & (0xFFFF if TYPES[par['type']][0] <= 2 else 0xFFFFFFFF)


def signed(v, bits):
    return v - (1 << bits) if v & (1 << (bits - 1)) else v


def pkw_task(ak, pnu, ind, pwe):
    """One PKW task (caller holds LOCK); returns (reply AK, reply PWE)."""
    if ak == 0:
        return 0, 0
    if ak not in (6, 7, 8):
        return 7, 101
    if pnu not in PARAMS:
        return 7, 0
    par = PARAMS[pnu]
    if ind >= len(par['array']):
        return 7, 3
    typ = par['type']
    try:
        if ak == 6:
            v = get_value(pnu, ind)
            return (4 if TYPES[typ][0] <= 2 else 5), to_pwe(par, v)
        if ak == 7:
            if typ == F32:
                return 7, 101
            v = pwe & 0xFFFF
            if typ in (S8, S16):
                v = signed(v, 16)
            return 4, to_pwe(par, set_value(pnu, ind, v)) & 0xFFFF
        if typ == F32:
            v = struct.unpack('>f', struct.pack('>I', pwe))[0]
        else:
            v = signed(pwe, 32) if typ in (S8, S16, S32) else pwe
        return 5, to_pwe(par, set_value(pnu, ind, v)) & 0xFFFFFFFF
    except Err as e:
        log('  PKW write rejected: %s' % e)
        return 7, 2


def uss_normal(sess, net):
    """PKW (8 bytes) + PZD; reply PKW + 12 bytes PZD."""
    if len(net) < 8:
        log('%s telegram too short for PKW (%d bytes) ignored' % (sess['tag'], len(net)))
        return None
    ak, pnu = net[0] >> 4, ((net[0] & 0x07) << 8) | net[1]
    ind, pwe = struct.unpack('>HI', bytes(net[2:8]))
    with LOCK:
        rak, rpwe = pkw_task(ak, pnu, ind, pwe)
        state = PARAMS[501]['array'][0]
    if ak:
        log('%s PKW task %d pnu %d[%d] pwe 0x%08X -> AK %d pwe 0x%08X'
            % (sess['tag'], ak, pnu, ind, pwe, rak, rpwe))
    pkw = struct.pack('>BBHI', (rak << 4) | (pnu >> 8), pnu & 0xFF, ind, rpwe)
    status = 0x0001 | (0x0002 if state == 3 else 0) | 0x0400
    return list(pkw + struct.pack('>6H', status, state, 0, 0, 0, 0))


class UssHandler(socketserver.BaseRequestHandler):
    def handle(self):
        sess = new_session('[uss %s:%d]' % self.client_address)
        log('%s connected' % sess['tag'])
        while True:
            data = self.request.recv(4096)
            if not data:
                log('%s closed by client' % sess['tag'])
                return
            uss_feed(sess, data, self.request.sendall)


# ---------------------------------------------------------------- serial pty
LINKS = []


def remove_links():
    for link in LINKS:
        try:
            if os.path.islink(link):
                os.unlink(link)
        except OSError:
            pass
    LINKS.clear()


def open_serial(path):
    master, slave = os.openpty()
    tty.setraw(slave)  # slave stays open, so the master never reads EIO on client close
    target = os.ttyname(slave)
    for link in dict.fromkeys([path, path.lower()]):
        if os.path.islink(link):
            os.unlink(link)
        elif os.path.exists(link):
            sys.exit('%s exists and is not a symbolic link; not replacing it' % link)
        os.symlink(target, link)
        LINKS.append(link)
    return master, slave, target


def serial_loop(master, path):
    sess = new_session('[uss serial %s]' % path)

    def send(data):
        while data:
            data = data[os.write(master, data):]
    while True:
        try:
            data = os.read(master, 4096)
        except OSError:
            time.sleep(0.1)
            continue
        if data:
            uss_feed(sess, data, send)


# ---------------------------------------------------------------- main
class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def firmware(s):
    if not re.fullmatch(r'\d+\.\d+\.\d+\.\d+', s):
        raise argparse.ArgumentTypeError('four dotted numbers expected, e.g. 1.4.2.7')
    return s


def uss_address(s):
    v = int(s)
    if not 0 <= v <= 31:
        raise argparse.ArgumentTypeError('USS address must be 0..31')
    return v


def main():
    global OPT
    ap = argparse.ArgumentParser(description=__doc__.split('\n\n')[0])
    ap.add_argument('--rtp-port', type=int, default=21063)
    ap.add_argument('--uss-port', type=int, default=21062)
    ap.add_argument('--uss-address', type=uss_address, default=0)
    ap.add_argument('--firmware', type=firmware, default='1.4.2.7',
                    help='e.g. 300.1.0.5 makes the client use its SR paths')
    ap.add_argument('--build', default='2024-03-01T12:00:00', help='firmware build date')
    ap.add_argument('--serial', metavar='PATH', help='link a pseudo-terminal at PATH')
    OPT = ap.parse_args()
    seed_state()

    atexit.register(remove_links)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    signal.signal(signal.SIGINT, lambda *a: sys.exit(0))

    for port, handler, name in ((OPT.rtp_port, RtpHandler, 'RTP'),
                                (OPT.uss_port, UssHandler, 'USS')):
        server = Server((HOST, port), handler)
        threading.Thread(target=server.serve_forever, daemon=True).start()
        log('listening on %s:%d (%s)' % (HOST, port, name))
    if OPT.serial:
        master, slave, target = open_serial(OPT.serial)
        threading.Thread(target=serial_loop, args=(master, OPT.serial), daemon=True).start()
        log('listening on %s -> %s (USS serial)' % (' and '.join(LINKS), target))
    log('device firmware %s, USS address %d' % (OPT.firmware, OPT.uss_address))
    while True:
        time.sleep(3600)


if __name__ == '__main__':
    main()

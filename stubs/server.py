#!/usr/bin/env python3
# STAND-IN web server for every outside service the program calls, chosen by the Host header
# (start.sh points the names at 127.0.0.1 and makes the TLS certificate). Answers are computed from the
# request and the catalogues in data/:
#   license-server.example  licence activate/validate: ALWAYS 403 {"valid": false, "reason": ...};
#                           /api/update/latest from data/update.json; /downloads/<file> small archives
#   api4.thetvdb.com        /v4/login (any key), /v4/search, /v4/series/<id>[/extended|/episodes/<type>] (data/shows.json)
#   www.omdbapi.com         ?s= ?t=[&y=] ?i= [&type=movie] (data/movies.json); posters point back here
#   api.telegram.org        /bot<token>/getMe|getUpdates|sendMessage (each message appended to run/telegram-messages.jsonl)
#   /posters/<name>.jpg|png on any host: a small generated poster
#   anything else: the file data/www/<host>/<url path>[@<query as sent>] (a path ending in "/" adds index.html)
# Usage: server.py [http_port [https_port]]   (default 80 443; cert/key from run/certs/)
import hashlib, io, json, os, re, ssl, struct, sys, tarfile, threading, time, urllib.parse, zipfile, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
ROOT = os.path.dirname(os.path.realpath(__file__)); DATA = os.path.join(ROOT, 'data'); RUN = os.path.join(ROOT, 'run')
CHAT = {'id': 424242001, 'first_name': 'Tester', 'username': 'autoripper_tester', 'type': 'private'}
lock = threading.Lock()

def load(name): return json.load(open(os.path.join(DATA, name)))
def words_in(q, name): return all(w in name.lower() for w in re.findall(r'\w+', q.lower()))
def norm(s): return re.sub(r'[^a-z0-9]', '', (s or '').lower())

def png(seed, w=68, h=100):
    c = hashlib.md5(seed.encode()).digest()
    rows = b''.join(b'\0' + bytes((c[0], c[1], c[2]) if 20 <= y < 40 else (c[3] // 3, c[4] // 3, c[5] // 3)) * w for y in range(h))
    chunk = lambda t, d: struct.pack('>I', len(d)) + t + d + struct.pack('>I', zlib.crc32(t + d))
    return b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', w, h, 8, 2, 0, 0, 0)) + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b'')

def archive(name, version):
    buf, text = io.BytesIO(), ('AutoRipper %s (stand-in download)\n' % version).encode()
    if name.endswith('.zip'):
        with zipfile.ZipFile(buf, 'w') as z: z.writestr('AutoRipper-%s/README.txt' % version, text)
    else:
        with tarfile.open(fileobj=buf, mode='w:gz') as t:
            info = tarfile.TarInfo('AutoRipper-%s/README.txt' % version); info.size = len(text); t.addfile(info, io.BytesIO(text))
    return buf.getvalue()

class H(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def send(self, code, body, ctype='application/json', pieces=1):
        if not isinstance(body, bytes): body = json.dumps(body).encode()
        self.send_response(code); self.send_header('Content-Type', ctype); self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        n = max(1, -(-len(body) // pieces))
        for i in range(0, len(body) if self.command != 'HEAD' else 0, n):
            if pieces > 1: time.sleep(0.15)
            self.wfile.write(body[i:i + n])

    def body(self):
        if 'chunked' in self.headers.get('Transfer-Encoding', ''):
            data = b''
            while True:
                n = int(self.rfile.readline().split(b';')[0].strip() or b'0', 16)
                if not n: break
                data += self.rfile.read(n); self.rfile.readline()
            while self.rfile.readline().strip(): pass
            return data
        return self.rfile.read(int(self.headers.get('Content-Length') or 0))

    def form(self):
        raw, ctype = self.body(), self.headers.get('Content-Type', '')
        args = {k: v[-1] for k, v in urllib.parse.parse_qs(self.url.query).items()}
        try:
            if 'json' in ctype: args.update(json.loads(raw or b'{}'))
            else: args.update({k: v[-1] for k, v in urllib.parse.parse_qs(raw.decode()).items()})
        except ValueError: args['_malformed'] = True
        return args

    def handle_any(self):
        self.url = urllib.parse.urlsplit(self.path)
        self.host = (self.headers.get('Host') or '').split(':')[0].lower()
        self.q = {k: v[-1] for k, v in urllib.parse.parse_qs(self.url.query).items()}
        m = re.match(r'^/posters/([\w.-]+)\.(jpg|png)$', self.url.path)
        if m: return self.send(200, png(m.group(1)), 'image/png')
        route = {'license-server.example': self.licence, 'api4.thetvdb.com': self.tvdb, 'www.omdbapi.com': self.omdb,
                 'omdbapi.com': self.omdb, 'api.telegram.org': self.telegram}.get(self.host)
        if not (route and route() is not False): self.static()
    do_GET = do_POST = do_HEAD = handle_any

    def static(self):
        if self.command == 'POST': self.body()
        base = os.path.realpath(os.path.join(DATA, 'www', self.host))
        p = urllib.parse.unquote(self.url.path) + ('index.html' if self.url.path.endswith('/') else '')
        f = os.path.realpath(base + p + ('@' + self.url.query if self.url.query else ''))
        if not f.startswith(base + os.sep) or not os.path.isfile(f): return self.send(404, b'Not Found', 'text/plain')
        ext = os.path.splitext(p)[1].lower()
        self.send(200, open(f, 'rb').read(), {'.json': 'application/json', '.html': 'text/html', '.php': 'text/html'}.get(ext, 'application/octet-stream'))

    def licence(self):
        path = self.url.path.rstrip('/')
        if path in ('/api/license/activate', '/api/license/validate'):
            if self.command != 'POST': return self.send(405, {'valid': False, 'reason': 'Method not allowed'})
            a = self.form()
            reason = ('Malformed request' if a.get('_malformed') else 'No license key supplied' if not str(a.get('key') or '').strip()
                      else 'License key not recognised')
            return self.send(403, {'valid': False, 'reason': reason})
        u = load('update.json'); url = 'https://license-server.example/downloads/'
        if path == '/api/update/latest':
            return self.send(200, {'version': u['version'], 'mandatory': u['mandatory'], 'notes': u['notes'],
                                   'downloads': {k: url + v for k, v in u['files'].items()}})
        name = path[len('/downloads/'):] if path.startswith('/downloads/') else None
        # sent in ten pieces over about 1.5 s, so the program's download progress is seen moving
        if name in u['files'].values(): return self.send(200, archive(name, u['version']), 'application/octet-stream', 10)
        return False

    def tvdb(self):
        fail = lambda code, m: self.send(code, {'status': 'failure', 'message': m, 'data': None})
        if self.url.path == '/v4/login' and self.command == 'POST':
            key = str(self.form().get('apikey') or '')
            if not key: return fail(401, 'InvalidAPIKey')
            return self.send(200, {'status': 'success', 'data': {'token': 'standin-' + hashlib.sha1(key.encode()).hexdigest()}})
        if not self.url.path.startswith('/v4/'): return False
        if not re.match(r'^Bearer standin-[0-9a-f]{40}$', self.headers.get('Authorization', '')): return fail(401, 'Unauthorized')
        shows = load('shows.json')
        def brief(s): return {'id': s['id'], 'name': s['name'], 'slug': norm(s['name']), 'year': s['year'], 'overview': s['overview'],
                              'image': 'https://api4.thetvdb.com/posters/%d.jpg' % s['id'], 'firstAired': s['seasons']['1'][0][2]}
        if self.url.path == '/v4/search':
            q, typ = self.q.get('query') or self.q.get('q') or '', self.q.get('type', 'series')
            hits = sorted((s for s in shows if typ == 'series' and q and words_in(q, s['name'])), key=lambda s: (norm(s['name']) != norm(q), s['name']))
            return self.send(200, {'status': 'success', 'data': [
                {'objectID': 'series-%d' % s['id'], 'id': 'series-%d' % s['id'], 'tvdb_id': str(s['id']), 'name': s['name'], 'type': 'series',
                 'year': s['year'], 'image_url': 'https://api4.thetvdb.com/posters/%d.jpg' % s['id'], 'overview': s['overview'],
                 'primary_language': 'eng', 'first_air_time': s['seasons']['1'][0][2]} for s in hits],
                'links': {'prev': None, 'next': None, 'total_items': len(hits), 'page_size': 50}})
        m = re.match(r'^/v4/series/(\d+)(/extended|/episodes/\w+(?:/\w+)?)?/?$', self.url.path)
        show = m and next((s for s in shows if s['id'] == int(m.group(1))), None)
        if not show: return fail(404, 'NotFoundException: series not found')
        data = brief(show)
        if m.group(2) == '/extended':
            data['seasons'] = [{'id': show['id'] * 100 + int(n), 'seriesId': show['id'], 'number': int(n), 'type': {'type': 'official'}} for n in show['seasons']]
        if m.group(2) and m.group(2).startswith('/episodes'):
            season, page = self.q.get('season'), int(self.q.get('page') or 0)
            eps = [{'id': show['id'] * 10000 + int(n) * 100 + i, 'seriesId': show['id'], 'name': e[0], 'runtime': e[1], 'aired': e[2],
                    'seasonNumber': int(n), 'number': i, 'overview': '', 'image': None}
                   for n, rows in show['seasons'].items() if season in (None, '', n) for i, e in enumerate(rows, 1)] if page == 0 else []
            return self.send(200, {'status': 'success', 'data': {'series': data, 'episodes': eps},
                                   'links': {'prev': None, 'self': self.path, 'next': None, 'total_items': len(eps), 'page_size': 500}})
        return self.send(200, {'status': 'success', 'data': data})

    def omdb(self):
        if self.url.path not in ('/', ''): return False
        q = self.q
        poster = lambda m: 'http://www.omdbapi.com/posters/%s.jpg' % m['imdb']
        movies = [m for m in load('movies.json') if q.get('type', 'movie') == 'movie' and (not q.get('y') or m['year'] == q['y'])]
        if q.get('s'):
            hits = sorted((m for m in movies if words_in(q['s'], m['title'])), key=lambda m: (norm(m['title']) != norm(q['s']), m['title']))
            page = hits[(int(q.get('page') or 1) - 1) * 10:][:10]
            if not page: return self.send(200, {'Response': 'False', 'Error': 'Movie not found!'})
            return self.send(200, {'Search': [{'Title': m['title'], 'Year': m['year'], 'imdbID': m['imdb'], 'Type': 'movie', 'Poster': poster(m)}
                                              for m in page], 'totalResults': str(len(hits)), 'Response': 'True'})
        m = next((m for m in movies if q.get('i') == m['imdb'] or q.get('t') and norm(q['t']) == norm(m['title'])), None)
        if not (q.get('t') or q.get('i')): return self.send(200, {'Response': 'False', 'Error': 'Incorrect IMDb ID.'})
        if not m: return self.send(200, {'Response': 'False', 'Error': 'Movie not found!'})
        na = 'N/A'
        return self.send(200, {'Title': m['title'], 'Year': m['year'], 'Rated': 'PG-13', 'Released': '01 Jan %s' % m['year'],
                               'Runtime': '%d min' % m['runtime'], 'Genre': m['genre'], 'Director': m['director'], 'Writer': na, 'Actors': na,
                               'Plot': m['plot'], 'Language': 'English', 'Country': na, 'Awards': na, 'Poster': poster(m), 'Ratings': [],
                               'Metascore': na, 'imdbRating': na, 'imdbVotes': na, 'imdbID': m['imdb'], 'Type': 'movie', 'DVD': na,
                               'BoxOffice': na, 'Production': na, 'Website': na, 'Response': 'True'})

    def telegram(self):
        m = re.match(r'^/bot([^/]*)/(\w+)$', self.url.path)
        if not m or not re.match(r'^\d{5,}:[\w-]{20,}$', m.group(1)):
            return self.send(404, {'ok': False, 'error_code': 404, 'description': 'Not Found'})
        bot = {'id': int(m.group(1).split(':')[0]), 'is_bot': True, 'first_name': 'AutoRipper Stand-in', 'username': 'autoripper_standin_bot'}
        a, now = self.form(), int(time.time())
        if m.group(2) == 'getMe': return self.send(200, {'ok': True, 'result': dict(bot, can_join_groups=True, can_read_all_group_messages=False)})
        if m.group(2) == 'getUpdates':
            user = {k: CHAT[k] for k in ('id', 'first_name', 'username')}
            return self.send(200, {'ok': True, 'result': [{'update_id': 900000001, 'message': {
                'message_id': 1, 'from': dict(user, is_bot=False), 'chat': CHAT, 'date': now - 60, 'text': '/start'}}]})
        if m.group(2) == 'sendMessage':
            bad = lambda d: self.send(400, {'ok': False, 'error_code': 400, 'description': 'Bad Request: ' + d})
            if not str(a.get('text') or '').strip(): return bad('message text is empty')
            if str(a.get('chat_id')) != str(CHAT['id']): return bad('chat not found')
            with lock:
                with open(os.path.join(RUN, 'telegram-messages.jsonl'), 'a') as f:
                    f.write(json.dumps({'time': now, 'bot': bot['id'], 'chat_id': a['chat_id'], 'text': a['text'], 'parse_mode': a.get('parse_mode')}) + '\n')
                n = sum(1 for _ in open(os.path.join(RUN, 'telegram-messages.jsonl')))
            return self.send(200, {'ok': True, 'result': {'message_id': n + 1, 'from': bot, 'chat': CHAT, 'date': now, 'text': a['text']}})
        return self.send(404, {'ok': False, 'error_code': 404, 'description': 'Not Found: method not found'})

if __name__ == '__main__':
    ports = [int(p) for p in sys.argv[1:3]] + [80, 443][len(sys.argv[1:3]):]
    os.makedirs(RUN, exist_ok=True)
    plain, tls = ThreadingHTTPServer(('127.0.0.1', ports[0]), H), ThreadingHTTPServer(('127.0.0.1', ports[1]), H)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(os.path.join(RUN, 'certs', 'server.crt'), os.path.join(RUN, 'certs', 'server.key'))
    tls.socket = ctx.wrap_socket(tls.socket, server_side=True, do_handshake_on_connect=False)
    threading.Thread(target=plain.serve_forever, daemon=True).start()
    print('stand-in server on 127.0.0.1:%d and :%d' % tuple(ports), flush=True)
    tls.serve_forever()

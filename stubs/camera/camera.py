#!/usr/bin/python3
# Stand-in for a network camera (the device ReolinkClient and the ONVIF discovery talk to), on one loopback
# address: the HTTP API /api.cgi on :80, a WS-Discovery responder on :3702/udp and the RTSP live stream
# rtsp://<address>:554/Preview_01_main (GStreamer RTSP server looping a recording). The recordings are made
# with ffmpeg at start-up. Run as root (ports 80 and 554). Needs ffmpeg, python3-gi, gir1.2-gst-rtsp-server-1.0,
# python3-gst-1.0 and gstreamer1.0-plugins-{good,bad,ugly}, gstreamer1.0-libav.
import argparse, datetime as dt, glob, json, os, re, secrets, socket, subprocess, sys, tempfile, threading, time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlparse
import gi
gi.require_version('Gst', '1.0'); gi.require_version('GstRtspServer', '1.0')
from gi.repository import GLib, Gst, GstRtspServer

ap = argparse.ArgumentParser()
ap.add_argument('--address', default=os.environ.get('CAMERA_ADDRESS', '127.0.0.2'))
ap.add_argument('--user', default=os.environ.get('CAMERA_USER', 'admin'))
ap.add_argument('--password', default=os.environ.get('CAMERA_PASSWORD', 'camera'))
ap.add_argument('--dir', help='recordings folder (default: <tmp>/standin-camera-<address>)')
a = ap.parse_args()
if not a.address.startswith('127.'): sys.exit('loopback addresses only')
folder = a.dir or os.path.join(tempfile.gettempdir(), 'standin-camera-' + a.address)
os.makedirs(folder, exist_ok=True)

# Recordings: two back-to-back clips inside the console program's fixed window, one later in it, and two today.
today = dt.date.today().strftime('%Y%m%d')
clips = []
for day, start in [('20250620', '110000'), ('20250620', '110006'), ('20250701', '093000'), (today, '100000'), (today, '100006')]:
    s = dt.datetime.strptime(day + start, '%Y%m%d%H%M%S'); e = s + dt.timedelta(seconds=6)
    path = os.path.join(folder, f'RecM01_{day}_{start}_{e:%H%M%S}_6D28808000_A1B2C3.mp4')
    if not os.path.exists(path):
        subprocess.run(['ffmpeg', '-v', 'error', '-y', '-f', 'lavfi', '-i', 'testsrc=size=640x360:rate=25', '-f', 'lavfi',
                        '-i', 'sine=frequency=440', '-t', '6', '-c:v', 'libx264', '-pix_fmt', 'yuv420p', '-c:a', 'aac',
                        '-movflags', '+faststart', path + '.part.mp4'], check=True)
        os.replace(path + '.part.mp4', path)
    clips.append((s, e, f'/mnt/sda/Mp4Record/{s:%Y-%m-%d}/' + os.path.basename(path)))
snaps = sorted(glob.glob(os.path.join(folder, 'snap_*.jpg')))
if not snaps:
    subprocess.run(['ffmpeg', '-v', 'error', '-y', '-i', path, '-vf', 'fps=1', os.path.join(folder, 'snap_%d.jpg')], check=True)
    snaps = sorted(glob.glob(os.path.join(folder, 'snap_*.jpg')))

rec = {'enable': 1, 'channel': 0, 'overwrite': 1, 'packTime': '60s', 'postRec': '15s', 'preRec': 1, 'saveDay': 30,
       'schedule': {'channel': 0, 'table': {'AI_PEOPLE': '0' * 168, 'AI_VEHICLE': '0' * 168, 'MD': '0' * 168, 'TIMING': '1' * 168}}}
stamp = lambda t: {'year': t.year, 'mon': t.month, 'day': t.day, 'hour': t.hour, 'min': t.minute, 'sec': t.second}
unstamp = lambda d: dt.datetime(d['year'], d['mon'], d['day'], d['hour'], d['min'], d['sec'])


class Api(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args): pass

    def send(self, status, body, ctype='application/json', headers={}):
        self.send_response(status)
        self.send_header('Content-Type', ctype); self.send_header('Content-Length', str(len(body)))
        for k, v in headers.items(): self.send_header(k, v)
        self.end_headers()
        if self.command != 'HEAD': self.wfile.write(body)

    def reply(self, cmd, code=0, value=None, error=None):
        r = {'cmd': cmd, 'code': code}
        r.update({'value': value} if error is None else {'error': {'detail': error[0], 'rspCode': error[1]}})
        self.send(200, json.dumps([r]).encode())

    def handle_cmd(self):
        q = {k: v[0] for k, v in parse_qs(urlparse(self.path).query).items()}
        cmd = q.get('cmd', '')
        n = int(self.headers.get('Content-Length') or 0)
        body = json.loads(self.rfile.read(n) or 'null') if n else None
        print(self.command, cmd, flush=True)
        if urlparse(self.path).path != '/api.cgi': return self.send(404, b'')
        if cmd == 'Login':
            u = (body or [{}])[0].get('param', {}); u = u.get('user') or u.get('User') or {}
            if (u.get('username', u.get('userName')), u.get('password')) != (a.user, a.password):
                return self.reply(cmd, 1, error=('login failed', -7))
            return self.reply(cmd, value={'Token': {'leaseTime': 3600, 'name': secrets.token_hex(8)}})
        if cmd == 'Logout': return self.reply(cmd, value={'rspCode': 200})
        if (q.get('user'), q.get('password')) != (a.user, a.password): return self.reply(cmd, 1, error=('please login first', -6))
        if cmd == 'GetRecV20': return self.reply(cmd, value={'Rec': rec})
        if cmd == 'SetRecV20':
            if not 0 <= body[0]['param']['Rec'].get('saveDay', rec['saveDay']) <= 31: return self.reply(cmd, 1, error=('param error', -4))
            rec.update(body[0]['param']['Rec'])
            return self.reply(cmd, value={'rspCode': 200})
        if cmd == 'Snap':
            with open(snaps[int(time.time()) % len(snaps)], 'rb') as f: return self.send(200, f.read(), 'image/jpeg')
        if cmd == 'Search':
            w = body[0]['param']['Search']; s, e = unstamp(w['StartTime']), unstamp(w['EndTime'])
            files = [{'name': name, 'StartTime': stamp(cs), 'EndTime': stamp(ce), 'size': os.path.getsize(os.path.join(folder, os.path.basename(name))),
                      'type': 'main', 'frameRate': 25, 'width': 640, 'height': 360} for cs, ce, name in clips if cs <= e and ce >= s]
            return self.reply(cmd, value={'SearchResult': {'channel': 0, **({'File': files} if files else {})}})
        if cmd == 'Playback':
            path = os.path.join(folder, os.path.basename(q.get('source', '')))
            if not path.endswith('.mp4') or not os.path.isfile(path): return self.send(404, b'', 'text/plain')
            with open(path, 'rb') as f: data = f.read()
            m = re.match(r'bytes=(\d*)-(\d*)', self.headers.get('Range', ''))
            if not m: return self.send(200, data, 'video/mp4', {'Accept-Ranges': 'bytes'})
            lo = int(m[1] or 0); hi = min(int(m[2]) if m[2] else len(data) - 1, len(data) - 1)
            if lo >= len(data): return self.send(416, b'', 'text/plain', {'Content-Range': f'bytes */{len(data)}'})
            return self.send(206, data[lo:hi + 1], 'video/mp4', {'Accept-Ranges': 'bytes', 'Content-Range': f'bytes {lo}-{hi}/{len(data)}'})
        self.reply(cmd, 1, error=('not support', -9))

    do_GET = do_POST = do_HEAD = handle_cmd


def discovery(sock):
    ns = {'a': 'http://schemas.xmlsoap.org/ws/2004/08/addressing', 'd': 'http://schemas.xmlsoap.org/ws/2005/04/discovery'}
    while True:
        data, peer = sock.recvfrom(65536)
        try: env = ET.fromstring(data)
        except ET.ParseError: continue
        mid, types = env.find('.//a:MessageID', ns), env.find('.//d:Probe/d:Types', ns)
        if mid is None or env.find('.//d:Probe', ns) is None or (types is not None and types.text and 'NetworkVideoTransmitter' not in types.text): continue
        scopes = ' '.join('onvif://www.onvif.org/' + s for s in ['type/video_encoder', 'hardware/' + quote('SC-1'), 'name/' + quote('Standin Camera'), 'mfr/Standin'])
        sock.sendto(f'''<?xml version="1.0" encoding="UTF-8"?><s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope" xmlns:a="{ns['a']}" xmlns:d="{ns['d']}" xmlns:dn="http://www.onvif.org/ver10/network/wsdl">
<s:Header><a:MessageID>uuid:{secrets.token_hex(16)}</a:MessageID><a:RelatesTo>{mid.text}</a:RelatesTo><a:To>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:To>
<a:Action>{ns['d']}/ProbeMatches</a:Action></s:Header><s:Body><d:ProbeMatches><d:ProbeMatch><a:EndpointReference><a:Address>urn:uuid:standin-{a.address}</a:Address></a:EndpointReference>
<d:Types>dn:NetworkVideoTransmitter</d:Types><d:Scopes>{scopes}</d:Scopes><d:XAddrs>http://{a.address}/onvif/device_service</d:XAddrs><d:MetadataVersion>1</d:MetadataVersion>
</d:ProbeMatch></d:ProbeMatches></s:Body></s:Envelope>'''.encode(), peer)


# Live: one pipeline plays the last recording in a loop (segment seeks) into an inter-pipeline channel; the RTSP
# media encodes that channel, so every client sees the same live picture. RTSP requires the camera's credentials.
Gst.init(None)
feed = Gst.parse_launch(f'filesrc location="{path}" ! qtdemux ! h264parse ! avdec_h264 ! videoconvert ! intervideosink channel=live')
loop_seek = lambda flags: feed.seek_simple(Gst.Format.TIME, flags | Gst.SeekFlags.SEGMENT, 0)
feed.get_bus().add_signal_watch()
feed.get_bus().connect('message::segment-done', lambda *_: loop_seek(Gst.SeekFlags.NONE))
feed.set_state(Gst.State.PAUSED); feed.get_state(Gst.CLOCK_TIME_NONE)
loop_seek(Gst.SeekFlags.FLUSH); feed.set_state(Gst.State.PLAYING)
factory = GstRtspServer.RTSPMediaFactory(shared=True)
# Sender reports (RTCP, the stream's clock anchors for timestamp sync) every half second from the start.
factory.connect('media-configure', lambda f, m: m.connect('prepared', lambda m: [m.get_stream(i).get_rtpsession().set_property('rtcp-min-interval', 500000000) for i in range(m.n_streams())]))
factory.set_launch('( intervideosrc channel=live ! videorate ! video/x-raw,framerate=25/1 ! videoconvert ! x264enc tune=zerolatency speed-preset=ultrafast key-int-max=25 ! rtph264pay name=pay0 pt=96 config-interval=1 )')
perms = GstRtspServer.RTSPPermissions()
perms.add_role_from_structure(Gst.Structure.from_string('user, media.factory.access=(boolean)true, media.factory.construct=(boolean)true')[0])
factory.set_permissions(perms)
auth, token = GstRtspServer.RTSPAuth(), GstRtspServer.RTSPToken()
token.set_string('media.factory.role', 'user')
auth.add_basic(GstRtspServer.RTSPAuth.make_basic(a.user, a.password), token)
rtsp = GstRtspServer.RTSPServer(address=a.address, service='554')
rtsp.set_auth(auth)
rtsp.get_mount_points().add_factory('/Preview_01_main', factory)
if rtsp.attach(None) == 0: sys.exit('cannot listen on RTSP port 554')

http = ThreadingHTTPServer((a.address, 80), Api)
threading.Thread(target=http.serve_forever, daemon=True).start()
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM); udp.bind((a.address, 3702))
threading.Thread(target=discovery, args=(udp,), daemon=True).start()
print(f'camera ready: http://{a.address}/api.cgi  rtsp://{a.address}:554/Preview_01_main  user {a.user}  recordings {folder}', flush=True)
GLib.MainLoop().run()

# Stand-in for the vendor's APNs certificate server, which can't be had here.
# Usage: python3 stubs/apns_server.py PORT DIR
# Serves HTTPS on 127.0.0.1:PORT with a self-signed certificate for localhost, kept in DIR
# (trust it with SSL_CERT_FILE=DIR/server.pem), and accepts only the client certificate in apcert.pfx.
import base64, http.server, os, ssl, subprocess, sys

PFX = os.path.join(os.path.dirname(__file__), '..', 'src', 'milaro', 'APNs-Cert-Upload', 'apcert.pfx')
PFX_PASSWORD = 'PFX_PASSWORD_PLACEHOLDER'  # the password that Program.cs holds

class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != '/':
            self.send_error(404, 'No APNs certificate service at ' + self.path)
            return
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if body:
            answer = 'CSR verify message received\nMessage:' + base64.b64encode(body).decode()
        else:
            answer = 'CSR verify message is empty: no certificate message'
        data = answer.encode()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

def main(port, folder):
    os.makedirs(folder, exist_ok=True)
    pem, key, client = (os.path.join(folder, n) for n in ('server.pem', 'server.key', 'client.pem'))
    if not os.path.exists(pem) or not os.path.exists(key):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650',
                        '-subj', '/CN=localhost', '-addext', 'subjectAltName=DNS:localhost',
                        '-keyout', key, '-out', pem], check=True, capture_output=True)
    subprocess.run(['openssl', 'pkcs12', '-in', PFX, '-nokeys', '-passin', 'pass:' + PFX_PASSWORD,
                    '-out', client], check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(pem, key)
    context.verify_mode = ssl.CERT_REQUIRED
    context.load_verify_locations(client)
    server = http.server.HTTPServer(('127.0.0.1', port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()

if __name__ == '__main__':
    main(int(sys.argv[1]), sys.argv[2])

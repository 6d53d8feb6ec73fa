#!/usr/bin/env python3
"""Stand-in for the card server that card2 downloads cards from, which cannot be reached here.

It answers GET http://vcf-files.example/VCF/<BID>/<name> with the file <folder>/<BID>/<name>, and
404 when there is none. Run card2 with http_proxy=http://127.0.0.1:<port>, so the URL in its code
stays as it is.

  python3 stubs/card_server.py FOLDER [--port 8080]
"""
import argparse
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urllib.parse.urlsplit(self.path).path.split('/')
        path = os.path.join(self.server.folder, *parts[2:]) if len(parts) == 4 and parts[1] == 'VCF' else ''
        if not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, 'rb') as card:
            body = card.read()
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    parser = argparse.ArgumentParser(description='card server stand-in')
    parser.add_argument('folder')
    parser.add_argument('--port', type=int, default=8080)
    options = parser.parse_args()
    server = http.server.ThreadingHTTPServer(('127.0.0.1', options.port), Handler)
    server.folder = options.folder
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    sys.exit(main())

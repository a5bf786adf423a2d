#!/usr/bin/env python3
"""Stand-in for the Yahoo Finance web pages that YahooQuote reads.

An HTTP proxy on 127.0.0.1: WebClient reaches it through http_proxy, so YahooQuote's own URLs
stay as written. It serves the ticker lookup pages (/lookup?s=&t=&m=) and the historical price
pages (/q/hp?s=&a=&b=&c=&d=&e=&f=&g=d, months zero-based, newest first), paged with Next links,
from yahoo-tickers.csv and yahoo-quotes.csv beside this file.

Usage: yahoo.py PORT
"""
import csv
import datetime
import html
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
LOOKUP_PAGE = 2
QUOTE_PAGE = 66


def read_csv(name):
    with open(os.path.join(HERE, name), newline='', encoding='utf-8') as f:
        return list(csv.DictReader(f))


TICKERS = read_csv('yahoo-tickers.csv')
QUOTES = read_csv('yahoo-quotes.csv')


def next_link(path, query, offset_key, offset):
    query = dict(query, **{offset_key: str(offset)})
    return '<a href="%s"> Next</a>' % html.escape(path + '?' + urlencode(query))


def lookup(q):
    name = q.get('s', '').lower()
    found = [t for t in TICKERS
             if (name in t['code'].lower() or name in t['name'].lower())
             and t['type'] == q.get('t') and (q.get('m') == 'ALL' or t['market'] == q.get('m'))]
    offset = int(q.get('b', 0))
    rows = ''.join('<tr><td><a href="/q?s=%s">%s</a></td><td>%s</td><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>\n'
                   % tuple(html.escape(t[k]) for k in ('code', 'code', 'name', 'market', 'industry', 'type', 'exchange'))
                   for t in found[offset:offset + LOOKUP_PAGE])
    more = offset + LOOKUP_PAGE < len(found)
    return '<table>\n' + rows + '</table>\n' + (next_link('/lookup', q, 'b', offset + LOOKUP_PAGE) if more else '')


def history(q):
    start = datetime.date(int(q['c']), int(q['a']) + 1, int(q['b']))
    end = datetime.date(int(q['f']), int(q['d']) + 1, int(q['e']))
    found = [r for r in QUOTES if r['code'] == q.get('s')
             and start <= datetime.date.fromisoformat(r['date']) <= end]
    found.sort(key=lambda r: r['date'], reverse=True)
    offset = int(q.get('y', 0))
    cell = '<td class="yfnc_tabledata1" align="right">%s</td>'
    rows = ''
    for r in found[offset:offset + QUOTE_PAGE]:
        date = datetime.date.fromisoformat(r['date'])
        rows += '<tr><td class="yfnc_tabledata1" nowrap align="right">%d/%d/%d</td>' % (date.month, date.day, date.year)
        rows += ''.join(cell % r[k] for k in ('open', 'high', 'low', 'close', 'volume', 'adjclose')) + '</tr>\n'
    more = offset + QUOTE_PAGE < len(found)
    return '<table>\n' + rows + '</table>\n' + (next_link('/q/hp', q, 'y', offset + QUOTE_PAGE) if more else '')


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        try:
            if url.path == '/lookup':
                body = lookup(q)
            elif url.path == '/q/hp':
                body = history(q)
            else:
                self.send_error(404)
                return
        except (KeyError, ValueError):
            self.send_error(400)
            return
        data = ('<html><body>\n' + body + '</body></html>\n').encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == '__main__':
    port = int(sys.argv[1])
    server = ThreadingHTTPServer(('127.0.0.1', port), Handler)
    print('Yahoo Finance stand-in on 127.0.0.1:%d' % port, flush=True)
    server.serve_forever()

#!/usr/bin/env python3
"""Stand-in for Fixer's web API (data.fixer.io), reached through the site's proxy setting.

python3 stubs/fixer.py [port]   (default 8099, on 127.0.0.1 only)
Answers /api/latest?access_key=..&base=..&symbols=.. with compact JSON, "rates" last, each rate
computed from its own table of euro rates as table[symbol] / table[base]; an unknown base or
symbol gets Fixer's error answer.
"""
import datetime, json, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

EURO = {"EUR": 1.0, "USD": 1.08, "GBP": 0.85, "CHF": 0.94, "JPY": 162.5, "CAD": 1.47, "AUD": 1.63,
        "SEK": 11.45, "NOK": 11.7, "DKK": 7.46, "PLN": 4.32, "CNY": 7.8}


def latest(query):
    base = query.get("base", ["EUR"])[0]
    symbols = [s for s in query.get("symbols", [""])[0].split(",") if s] or sorted(EURO)
    if base not in EURO or any(s not in EURO for s in symbols):
        return {"success": False, "error": {"code": 202, "type": "invalid_currency_codes"}}
    rates = {s: round(EURO[s] / EURO[base], 6) for s in symbols}
    return {"success": True, "base": base, "date": datetime.date.today().isoformat(), "rates": rates}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/api/latest":
            self.send_error(404)
            return
        body = json.dumps(latest(urllib.parse.parse_qs(url.query)), separators=(",", ":")).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8099), Handler).serve_forever()

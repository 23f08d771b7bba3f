# Stand-in for the SCORM engine's web service, which can't be had here: a GET or POST to /ScormEngine
# answers 200 text/xml with a SOAP envelope echoing the method, SOAPAction and body it received;
# any other path gets a 404. Usage: python3 stubs/scorm_engine.py PORT
import sys
from html import escape
from http.server import BaseHTTPRequestHandler, HTTPServer


class Engine(BaseHTTPRequestHandler):
    def answer(self):
        if self.path != "/ScormEngine":
            self.send_error(404)
            return
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8")
        envelope = (
            '<?xml version="1.0" encoding="utf-8"?>'
            '<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body>'
            "<Echo><Method>%s</Method><SOAPAction>%s</SOAPAction><Body>%s</Body></Echo>"
            "</soap:Body></soap:Envelope>"
            % (escape(self.command), escape(self.headers.get("SOAPAction", "")), escape(body))
        ).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(envelope)))
        self.end_headers()
        self.wfile.write(envelope)

    do_GET = do_POST = answer


HTTPServer(("127.0.0.1", int(sys.argv[1])), Engine).serve_forever()

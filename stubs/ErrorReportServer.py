# Stand-in for the maker's error-report server, which can't be had. It takes the messages that
# AppErrorReport.SubmitError sends through the DTClient stand-in (a 4-byte big-endian length, then
# UTF-8 text): "NewCrash2:name:version:reports" or "NewCrash:reports". Each message's reports are
# stored as one file in the reports folder. It answers "AppUpdate:URL" when started with a newer
# version and its URL and the report's version is lower, else "allok".
# Usage: python3 ErrorReportServer.py REPORTS_DIR [PORT [NEW_VERSION URL]]
import os, socketserver, struct, sys

folder = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 4501
newVersion = sys.argv[3] if len(sys.argv) > 4 else None
updateUrl = sys.argv[4] if len(sys.argv) > 4 else None


def versionTuple(text):
    return tuple(int(part) for part in text.split(".") if part.isdigit())


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        head = self.rfile.read(4)
        if len(head) < 4:
            return
        text = self.rfile.read(struct.unpack(">i", head)[0]).decode("utf-8")
        reply = "allok"
        if text.startswith("NewCrash2:"):
            _, name, version, reports = text.split(":", 3)
            if newVersion and versionTuple(version) < versionTuple(newVersion):
                reply = "AppUpdate:" + updateUrl
        else:
            name, reports = "", text[len("NewCrash:"):]
        os.makedirs(folder, exist_ok=True)
        count = len(os.listdir(folder))
        with open(os.path.join(folder, "report_%d_%s.txt" % (count, name)), "w", encoding="utf-8") as f:
            f.write(reports)
        data = reply.encode("utf-8")
        self.wfile.write(struct.pack(">i", len(data)) + data)
        self.rfile.read(1)


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer(("127.0.0.1", port), Handler).serve_forever()

"""Stand-in for the build tools' perf_report.py (usr/share/longshot/nx2 in the Linux builder), run by the launcher
before a game starts when reports wait (PerfReports.SendCommand), as python -I perf_report.py <game folder> --send
in the tools folder, with the game's environment. It posts each report the game left in <game folder>/perf_pending/
(*.json, oldest first) to the team's endpoint, https://data-services.example/telemetry/perf: here to the stand-in
release server that STUB_PERF_SERVER=127.0.0.1:<port> names, with that host in the Host header. A report the server
took is moved to perf_sent/, or deleted when the folder's longshot_perf.ini says keep_sent=0; one it did not take
stays pending for the next start, and the script ends with 1.
"""
import argparse
import glob
import os
import sys
import urllib.error
import urllib.request

HOST, PATH = "data-services.example", "/telemetry/perf"

p = argparse.ArgumentParser(description="Sends a game folder's performance reports (stand-in)")
p.add_argument("folder")
p.add_argument("--send", action="store_true", required=True)
a = p.parse_args()
server = os.environ.get("STUB_PERF_SERVER")
if not server:
    sys.exit("performance reports: not sent, STUB_PERF_SERVER names no server")
choice = os.path.join(a.folder, "longshot_perf.ini")
keep = not (os.path.exists(choice) and "keep_sent=0" in (l.strip() for l in open(choice, encoding="utf-8")))
failed = False
for report in sorted(glob.glob(os.path.join(a.folder, "perf_pending", "*.json"))):
    name = os.path.basename(report)
    with open(report, "rb") as f:
        request = urllib.request.Request(f"http://{server}{PATH}", data=f.read(), method="POST",
                                         headers={"Host": HOST, "Content-Type": "application/json"})
    try:
        urllib.request.urlopen(request, timeout=30).close()
    except (urllib.error.URLError, OSError) as e:
        print(f"{name}: not sent: {e}", file=sys.stderr)
        failed = True
        continue
    if keep:
        os.makedirs(os.path.join(a.folder, "perf_sent"), exist_ok=True)
        os.replace(report, os.path.join(a.folder, "perf_sent", name))
    else:
        os.remove(report)
    print(f"{name}: sent")
sys.exit(1 if failed else 0)

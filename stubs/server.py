#!/usr/bin/env python3
"""Stand-in for the launcher's update server. From a game folder it writes a channel's
launcher.json, manifest.json and files/ to OUT (files under system-ru/ and system-en/ belong to
that language), offers a Launcher.exe, signs both JSON files with stubs/dev_private_key.xml
(RSA PKCS#1 v1.5, SHA-256, base64 in <file>.sig) and serves OUT on 127.0.0.1.
A higher --version publishes a newer manifest."""
import argparse, base64, functools, hashlib, http.server, json, os, re, shutil
import xml.etree.ElementTree as ET
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa


def private_key(path):
    n = {e.tag: int.from_bytes(base64.b64decode(e.text), "big") for e in ET.parse(path).getroot()}
    public = rsa.RSAPublicNumbers(n["Exponent"], n["Modulus"])
    return rsa.RSAPrivateNumbers(n["P"], n["Q"], n["D"], n["DP"], n["DQ"], n["InverseQ"], public).private_key()


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def write_signed(key, path, value):
    data = json.dumps(value, ensure_ascii=False, indent=1).encode()
    with open(path, "wb") as f:
        f.write(data)
    with open(path + ".sig", "w") as f:
        f.write(base64.b64encode(key.sign(data, padding.PKCS1v15(), hashes.SHA256())).decode())


def main():
    a = argparse.ArgumentParser()
    a.add_argument("game")
    a.add_argument("out")
    a.add_argument("--port", type=int, default=8080)
    a.add_argument("--channel", default="main")
    a.add_argument("--version", type=int, default=1)
    a.add_argument("--launcher", required=True)
    a.add_argument("--launcher-version", default="1.0.0")
    a.add_argument("--name", default="Talnenor")
    a.add_argument("--link", action="append", default=[])
    o = a.parse_args()
    channel = os.path.join(o.out, o.channel)
    shutil.rmtree(channel, ignore_errors=True)
    files = []
    for folder, _, names in os.walk(o.game):
        for name in names:
            src = os.path.join(folder, name)
            rel = os.path.relpath(src, o.game).replace(os.sep, "/")
            dst = os.path.join(channel, "files", rel)
            os.makedirs(os.path.dirname(dst), exist_ok=True)
            shutil.copyfile(src, dst)
            lang = re.match(r"system-(ru|en)/", rel)
            files.append({"path": rel, "size": os.path.getsize(src), "sha256": sha256(src), "lang": lang and lang.group(1)})
    shutil.copyfile(o.launcher, os.path.join(channel, "Launcher.exe"))
    key = private_key(os.path.join(os.path.dirname(os.path.abspath(__file__)), "dev_private_key.xml"))
    write_signed(key, os.path.join(channel, "manifest.json"),
                 {"channel": o.channel, "version": o.version, "filesUrl": o.channel + "/files/", "files": files})
    write_signed(key, os.path.join(channel, "launcher.json"), {
        "channel": o.channel, "serverName": o.name, "manifestUrl": o.channel + "/manifest.json",
        "launcher": {"version": o.launcher_version, "url": o.channel + "/Launcher.exe",
                     "size": os.path.getsize(o.launcher), "sha256": sha256(o.launcher)},
        "links": [dict(zip(("id", "url", "ru", "en"), link.split(",", 3))) for link in o.link], "launch": {}})
    print(f"serving {o.out} on http://127.0.0.1:{o.port}/", flush=True)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=o.out)
    http.server.ThreadingHTTPServer(("127.0.0.1", o.port), handler).serve_forever()


if __name__ == "__main__":
    main()

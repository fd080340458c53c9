#!/usr/bin/env python3
"""Stand-in for the cloud service that the PriteTro agent talks to (EvbeVoApi, the confirm desk
page and the update manifest). It is a small local replacement for running and testing the agent,
not the service itself: Python 3 standard library only, bound to 127.0.0.1.

    python3 stubs/server/server.py --port 18080 [--accounts FILE] [--data DIR] [--releases DIR]

  --accounts  JSON list of {phone, password, tenantId, tenantName, nickname}
              (default: accounts.json beside this file, e.g. 13800000000 / demo123)
  --data      where drafts (<id>.json) and their images are stored (default: a new temp folder)
  --releases  folder holding update builds (default: none, so the manifest answers 404)

What it does:
  POST /api/v1/auth/phone/login            JSON {phone, password} -> random token, kept in memory
  POST /api/v1/admin/his-capture/drafts    multipart upload as EvbeVoApi.UploadCapture writes it;
      the same image bytes (SHA-256) twice is a duplicate; recognition reads the `text` field, or
      else the image through `tesseract IMG stdout -l chi_sim+eng --psm 6` (falls back to -l eng), and
      takes the pet name line and the order lines (items; the drip/infusion ones are also the
      infusion groups). Nothing found -> FAILED. async=true -> PENDING at once, done in a thread.
  GET  /api/v1/admin/his-capture/drafts/ID the draft's current state
  GET  /api/v1/agent/update/latest         version, downloadUrl, sha256 of the newest release
  GET  /api/v1/agent/update/download/FILE  that file's bytes (no token needed)
  GET  /his-capture/confirm[?draftId=ID]   HTML desk: one draft with its image, or the list
  GET  /his-capture/image/ID               the stored image
API calls need "Authorization: Bearer <token>"; a missing or unknown token answers body code 401.
Tokens live in memory only, so restarting the stand-in logs every client out. Drafts are kept in
the data folder (<id>.json beside its image) and read back at start.
Answers are HTTP 200 with the outcome in the body's "code", which is what the client reads.

Release version: taken from the file name, the last dotted number in it
(PriteTro-2.4.0.exe -> 2.4.0); files without one are ignored; the newest is the highest version.
"""
import argparse, hashlib, html, json, os, re, secrets, subprocess, sys, tempfile, threading, time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlparse

ARGS = None
ACCOUNTS = {}
TOKENS = {}      # token -> phone
DRAFTS = {}      # draft id -> dict
BY_HASH = {}     # sha256 of image -> draft id
LOCK = threading.Lock()

# ---------------------------------------------------------------- recognition
PET_RE = re.compile(r"^(?:宠物名称|宠物名字|宠物姓名|宠物名|患宠|患畜|宠物(?=\s*:)|pet\s*name|pet(?=\s*:|\s))\s*:?\s*(.+)$", re.I)
NEXT_LABEL_RE = re.compile(r"\s*(?:品种|性别|年龄|体重|主人|畜主|病历号|科室|医生|日期|breed|sex|age|weight|owner)\s*:|[,，;；]", re.I)
DOSE_RE = re.compile(r"\d\s*(?:mg|m[l1I]|g|ug|μg|mcg|iu|片|支|粒|袋|瓶|单位)(?![a-z])", re.I)
ROUTE_RE = re.compile(r"口服|皮下|静滴|输液|注射|肌注|静注|滴注|点滴|外用|雾化|\bpo\b|\biv\b|\bsc\b|drip", re.I)
DRIP_RE = re.compile(r"静滴|滴注|输液|点滴|drip|\bIV\b", re.I)
NUMBERED_RE = re.compile(r"^\(?\d{1,2}\s*[.)、，,]\s*\S")
CJK = r"[\u3400-\u9fff\uff00-\uffef\u3000-\u303f]"


def normalise(line):
    line = line.replace("：", ":").replace("（", "(").replace("）", ")").replace("\u3000", " ")
    line = re.sub(r"(?<=%s)\s+(?=%s)" % (CJK, CJK), "", line)  # OCR spaces inside Chinese text
    return re.sub(r"\s+", " ", line).strip(" |_-—")


def parse_prescription(text):
    pet, items, groups = "", [], []
    for raw in text.splitlines():
        line = normalise(raw)
        if not line:
            continue
        m = PET_RE.match(line)
        if m and not pet:
            # keep the name only: stop at a following known "label:" or a comma
            pet = NEXT_LABEL_RE.split(m.group(1).strip(" :"))[0].strip()
            continue
        if NUMBERED_RE.match(line) or DOSE_RE.search(line) or ROUTE_RE.search(line):
            drip = bool(DRIP_RE.search(line))
            items.append({"lineNo": len(items) + 1, "text": line, "infusion": drip})
            if drip:
                groups.append({"groupNo": len(groups) + 1, "items": [line]})
    return {"petName": pet, "items": items, "infusionGroups": groups}


def ocr(path):
    for lang in ("chi_sim+eng", "eng"):
        try:
            p = subprocess.run(["tesseract", path, "stdout", "-l", lang, "--psm", "6"],
                               capture_output=True, timeout=90)
        except FileNotFoundError:
            raise RuntimeError("服务器未安装 tesseract，无法识别图片")
        if p.returncode == 0:
            return p.stdout.decode("utf-8", "replace")
    raise RuntimeError("图片识别失败：" + p.stderr.decode("utf-8", "replace").strip()[-200:])


def recognise(draft_id, text):
    try:
        if not (text or "").strip():
            text = ocr(DRAFTS[draft_id]["imagePath"])
        rec = parse_prescription(text)
        err = "" if rec["petName"] or rec["items"] else "未识别到宠物名或处方内容，请确认截图清晰完整"
    except Exception as e:  # tesseract missing, timeout...
        rec, err = None, str(e) or "识别异常"
    with LOCK:
        d = DRAFTS[draft_id]
        d["rawText"] = text
        d["status"], d["errorMessage"], d["recognized"] = ("FAILED", err, None) if err else ("DONE", "", rec)
        d["updatedAt"] = time.strftime("%Y-%m-%d %H:%M:%S")
        save_draft(d)


# ---------------------------------------------------------------- storage
def save_draft(d):
    with open(os.path.join(ARGS.data, d["draftId"] + ".json"), "w", encoding="utf-8") as f:
        json.dump(d, f, ensure_ascii=False, indent=1)


def load_drafts():
    for name in os.listdir(ARGS.data):
        if name.endswith(".json"):
            with open(os.path.join(ARGS.data, name), encoding="utf-8") as f:
                d = json.load(f)
            DRAFTS[d["draftId"]] = d
            BY_HASH.setdefault(d["sha256"], d["draftId"])


def draft_view(d, duplicate_of=None):
    data = {"draftId": d["draftId"], "status": d["status"], "duplicateDetected": False,
            "duplicateMessage": "", "matchedPetName": "", "sourceType": d["sourceType"],
            "sourceApp": d["sourceApp"], "createdAt": d["createdAt"],
            "confirmUrl": "/his-capture/confirm?draftId=" + d["draftId"]}
    if d["status"] == "FAILED":
        data["errorMessage"] = d["errorMessage"]
    if d["status"] == "DONE" and d.get("recognized"):
        data["recognized"] = d["recognized"]
        data["matchedPetName"] = d["recognized"]["petName"]
    if duplicate_of:
        data["duplicateDetected"] = True
        data["duplicateMessage"] = "该处方图片已于 %s 上传过（草稿 %s），未重复入库" % (d["createdAt"], d["draftId"])
    return data


def parse_multipart(body, content_type):
    m = re.search(r'boundary="?([^";]+)"?', content_type or "")
    if not m:
        return {}, {}
    fields, files = {}, {}
    for part in body.split(b"--" + m.group(1).encode())[1:]:
        if part.startswith(b"--"):
            break
        head, _, value = part[2:].partition(b"\r\n\r\n")
        if value.endswith(b"\r\n"):
            value = value[:-2]
        head = head.decode("utf-8", "replace")
        name = re.search(r'\bname="([^"]*)"', head)
        fname = re.search(r'filename="([^"]*)"', head)
        ctype = re.search(r"Content-Type:\s*(\S+)", head, re.I)
        if not name:
            continue
        if fname:
            files[name.group(1)] = (fname.group(1), ctype.group(1) if ctype else "application/octet-stream", value)
        else:
            fields[name.group(1)] = value.decode("utf-8", "replace")
    return fields, files


def store_draft(fields, image, sha):  # called with LOCK held
    fname, ctype, img = image
    draft_id = uuid.uuid4().hex[:12]
    ext = os.path.splitext(fname)[1].lower() or ".png"
    image_path = os.path.join(ARGS.data, draft_id + re.sub(r"[^.a-z0-9]", "", ext))
    with open(image_path, "wb") as f:
        f.write(img)
    d = {"draftId": draft_id, "status": "PENDING", "sha256": sha, "imagePath": image_path,
         "imageName": fname, "imageType": ctype, "sourceType": fields.get("sourceType", ""),
         "sourceApp": fields.get("sourceApp", ""), "workstationName": fields.get("workstationName", ""),
         "clientDraftId": fields.get("clientDraftId", ""), "createdAt": time.strftime("%Y-%m-%d %H:%M:%S"),
         "errorMessage": "", "recognized": None, "rawText": fields.get("text", "")}
    DRAFTS[draft_id], BY_HASH[sha] = d, draft_id
    save_draft(d)
    return draft_id



def latest_release():
    folder = ARGS.releases
    if not folder or not os.path.isdir(folder):
        return None
    best = None
    for name in os.listdir(folder):
        m = re.findall(r"\d+(?:\.\d+)+", name)
        if name.startswith(".") or not m or not os.path.isfile(os.path.join(folder, name)):
            continue
        key = tuple(int(x) for x in m[-1].split("."))
        if best is None or key > best[0]:
            best = (key, m[-1], name)
    return best


# ---------------------------------------------------------------- HTTP
class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    body_code = ""

    def log_request(self, code="-", size="-"):
        sys.stderr.write("[stub-server] %s %s %s -> %s %s\n" % (time.strftime("%H:%M:%S"), self.command,
                         self.path, code, self.body_code))

    def send(self, body, ctype="application/json; charset=utf-8", status=200):
        if isinstance(body, dict):
            self.body_code = "code=%s" % body.get("code")
            body = json.dumps(body, ensure_ascii=False)
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def fail(self, code, message):
        self.send({"code": code, "message": message})

    def authorised(self):
        auth = self.headers.get("Authorization", "")
        token = auth[7:].strip() if auth.startswith("Bearer ") else ""
        with LOCK:
            if token in TOKENS:
                return True
        self.fail(401, "登录已过期，请重新登录")
        return False

    def read_body(self):
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_POST(self):
        path, body = urlparse(self.path).path, self.read_body()
        if path == "/api/v1/auth/phone/login":
            return self.login(body)
        if path == "/api/v1/admin/his-capture/drafts":
            return self.authorised() and self.upload(body)
        self.fail(404, "接口不存在：" + path)

    def login(self, body):
        try:
            req = json.loads(body.decode("utf-8"))
            phone, password = str(req.get("phone", "")).strip(), str(req.get("password", ""))
        except Exception:
            return self.fail(400, "请求格式错误")
        if not phone or not password:
            return self.fail(400, "请输入手机号和密码")
        acc = ACCOUNTS.get(phone)
        if not acc or acc.get("password") != password:
            return self.fail(401, "手机号或密码错误")
        token = secrets.token_hex(24)
        with LOCK:
            TOKENS[token] = phone
        self.send({"code": 200, "data": {"token": token, "refreshToken": secrets.token_hex(24),
                   "tenantId": acc.get("tenantId", 0), "tenantName": acc.get("tenantName", ""),
                   "nickname": acc.get("nickname", phone)}})

    def upload(self, body):
        fields, files = parse_multipart(body, self.headers.get("Content-Type"))
        if "image" not in files or not files["image"][2]:
            return self.fail(400, "缺少处方图片")
        sha = hashlib.sha256(files["image"][2]).hexdigest()
        with LOCK:
            earlier = BY_HASH.get(sha)
            if earlier:
                view = draft_view(DRAFTS[earlier], duplicate_of=True)
            else:
                draft_id = store_draft(fields, files["image"], sha)
        if earlier:
            return self.send({"code": 200, "data": view})
        if fields.get("async", "").lower() == "true":
            threading.Thread(target=recognise, args=(draft_id, fields.get("text")), daemon=True).start()
        else:
            recognise(draft_id, fields.get("text"))
        with LOCK:
            view = draft_view(DRAFTS[draft_id])
        self.send({"code": 200, "data": view})

    def do_GET(self):
        url = urlparse(self.path)
        path, query = url.path, parse_qs(url.query)
        if path.startswith("/api/v1/admin/his-capture/drafts/"):
            if not self.authorised():
                return
            with LOCK:
                d = DRAFTS.get(unquote(path.rsplit("/", 1)[1]))
                view = draft_view(d) if d else None
            return self.send({"code": 200, "data": view}) if view else self.fail(404, "草稿不存在或已删除")
        if path == "/api/v1/agent/update/latest":
            if not self.authorised():
                return
            rel = latest_release()
            if not rel:
                return self.fail(404, "暂无可用的更新版本")
            with open(os.path.join(ARGS.releases, rel[2]), "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            url = "http://127.0.0.1:%d/api/v1/agent/update/download/%s" % (ARGS.port, quote(rel[2]))
            return self.send({"code": 200, "data": {"version": rel[1], "downloadUrl": url, "sha256": sha,
                                                   "fileName": rel[2]}})
        if path.startswith("/api/v1/agent/update/download/"):
            name = os.path.basename(unquote(path.rsplit("/", 1)[1]))
            full = os.path.join(ARGS.releases or "", name)
            if not ARGS.releases or not name or not os.path.isfile(full):
                return self.fail(404, "更新文件不存在")
            with open(full, "rb") as f:
                return self.send(f.read(), "application/octet-stream")
        if path.startswith("/his-capture/image/"):
            with LOCK:
                d = DRAFTS.get(unquote(path.rsplit("/", 1)[1]))
            if not d or not os.path.isfile(d["imagePath"]):
                return self.send("not found", "text/plain; charset=utf-8", 404)
            with open(d["imagePath"], "rb") as f:
                return self.send(f.read(), d["imageType"])
        if path == "/his-capture/confirm":
            return self.send(confirm_page((query.get("draftId") or [""])[0].strip()), "text/html; charset=utf-8")
        self.fail(404, "接口不存在：" + path)


def confirm_page(draft_id):
    e = html.escape
    with LOCK:
        d = DRAFTS.get(draft_id) if draft_id else None
        drafts = sorted(DRAFTS.values(), key=lambda x: x["createdAt"], reverse=True)
    head = ('<!DOCTYPE html><html lang="zh-CN"><head><meta charset="utf-8">%s<title>处方确认台%s</title>'
            '<style>body{font-family:sans-serif;margin:24px;color:#222}img{max-width:100%%;border:1px solid #ccc}'
            'td,th{padding:4px 10px;border-bottom:1px solid #eee;text-align:left}</style></head><body>')
    if not d:
        rows = "".join('<tr><td><a href="/his-capture/confirm?draftId=%s">%s</a></td><td>%s</td><td>%s</td><td>%s</td></tr>'
                       % (x["draftId"], x["draftId"], e(x["status"]),
                          e((x.get("recognized") or {}).get("petName", "")), e(x["createdAt"])) for x in drafts)
        note = "<p>未找到草稿 %s</p>" % e(draft_id) if draft_id else ""
        return (head % ("", "") + "<h1>处方确认台</h1>" + note + "<table><tr><th>草稿</th><th>状态</th><th>宠物</th>"
                "<th>上传时间</th></tr>" + (rows or '<tr><td colspan="4">暂无草稿</td></tr>') + "</table></body></html>")
    rec = d.get("recognized") or {"petName": "", "items": [], "infusionGroups": []}
    items = "".join("<li>%s%s</li>" % (e(i["text"]), "（输液）" if i.get("infusion") else "") for i in rec["items"])
    groups = "".join("<li>第 %d 组：%s</li>" % (g["groupNo"], e("；".join(g["items"]))) for g in rec["infusionGroups"])
    refresh = '<meta http-equiv="refresh" content="2">' if d["status"] == "PENDING" else ""
    return (head % (refresh, " - " + e(d["draftId"])) + '<h1>处方确认台</h1><p><a href="/his-capture/confirm">全部草稿</a></p>'
            "<table><tr><th>草稿</th><td>%s</td></tr><tr><th>状态</th><td>%s</td></tr><tr><th>来源</th><td>%s / %s / %s</td></tr>"
            "<tr><th>宠物名</th><td>%s</td></tr>%s</table><h2>医嘱（%d 条）</h2><ol>%s</ol><h2>输液分组（%d 组）</h2><ul>%s</ul>"
            '<h2>原图</h2><img src="/his-capture/image/%s" alt="处方截图"></body></html>'
            % (e(d["draftId"]), e(d["status"]), e(d["sourceType"]), e(d["sourceApp"]), e(d["workstationName"]),
               e(rec["petName"] or "（未识别）"),
               '<tr><th>错误</th><td>%s</td></tr>' % e(d["errorMessage"]) if d["errorMessage"] else "",
               len(rec["items"]), items, len(rec["infusionGroups"]), groups, e(d["draftId"])))


def main():
    global ARGS
    ap = argparse.ArgumentParser(description="PriteTro cloud service stand-in")
    ap.add_argument("--port", type=int, required=True)
    ap.add_argument("--accounts", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json"))
    ap.add_argument("--data", default=None)
    ap.add_argument("--releases", default=None)
    ARGS = ap.parse_args()
    ARGS.data = ARGS.data or tempfile.mkdtemp(prefix="pritetro-server-")
    os.makedirs(ARGS.data, exist_ok=True)
    with open(ARGS.accounts, encoding="utf-8") as f:
        ACCOUNTS.update({str(a["phone"]): a for a in json.load(f)})
    load_drafts()
    server = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    sys.stderr.write("[stub-server] http://127.0.0.1:%d  accounts=%s  data=%s  releases=%s\n"
                     % (ARGS.port, ARGS.accounts, ARGS.data, ARGS.releases or "-"))
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()

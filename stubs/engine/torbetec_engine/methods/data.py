"""Stand-in engine methods of the data area (the real engine is a PyTorch program that is not in
this repository): raw text (source.preview, the text catalogue, a bounded web crawl, a quality
check), tokenizers (tokenizer.*) and tokenized datasets (dataset.*). Tokenizer and dataset
folders are in the format of _tok.py. Standard library only.

Texts. A file is one document, except JSON Lines (.jsonl/.ndjson), where each record's "text"
is one; records without a text are skipped. A folder stands for the text files in it
(.txt/.text/.jsonl/.ndjson/.md, recursively). Bytes that are not UTF-8 are replaced and counted.

Catalogue. A catalogue is a JSON object {"datasets": [entry, ...]} (or a bare list) of Core
CatalogEntry objects in snake_case. The stand-in carries a small one of its own texts
(../catalog/catalog.json); the setting TORBETEC_CATALOG_URL (an environment variable of the engine
process) names another, a local path or an address such as http://127.0.0.1:PORT/catalog.json.
An entry's "url" may be relative to the catalogue's. Downloads go to <directory>/<file_name>,
through <file_name>.part, resume with an HTTP Range request, and are checked against "sha256"
when the entry has one.

Quality check (corpus.assess, and every crawled page). The text (tags stripped for HTML) is
cleaned of boilerplate lines and runs of blank space, then measured; it is kept when it has at
least 50 words, a mean word length of 3 to 10, at most 0.1 '#'/ellipsis symbols per word, at
least 80% words with a letter, 2 or more of 8 common English words, at most 90% bullet lines,
30% lines ending in an ellipsis, 30% repeated lines, 20% of its bigrams one phrase, and fewer
than 3 boilerplate markers.

Crawl. Breadth-first from the seeds, at most max_depth links away, max_pages fetched and
max_bytes read; with same_host_only, only the seeds' hosts and extra_hosts; robots.txt is
honoured; delay_seconds between requests. The corpus folder holds corpus.jsonl ({url, title,
text} per kept page), pages.txt (every address fetched), skip.<reason>.txt (addresses never
fetched) and report.json (the Core CrawlResult, also the marker that this app crawled it).
"""

import datetime
import hashlib
import html.parser
import json
import os
import re
import shutil
import time
import urllib.error
import urllib.parse
import urllib.request
import urllib.robotparser
from collections import Counter

from ..core import EngineError, JobCancelled, job, method, param
from . import _tok
from .models import _sha256_file

TEXT_EXTENSIONS = (".txt", ".text", ".jsonl", ".ndjson", ".md")
CATALOG_SETTING = "TORBETEC_CATALOG_URL"
BUILT_IN_CATALOG = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "catalog", "catalog.json")
USER_AGENT = "TORBETEC-engine-standin/0.1"
UNK = "<|unk|>"
EOT = "<|endoftext|>"


def _now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def _str_list(params, name):
    value = param(params, name, list, [])
    if not all(isinstance(v, str) for v in value):
        raise EngineError("bad_params", "Parameter '%s' must be a list of strings." % name)
    return value


# ---------------------------------------------------------------- texts

def _expand(paths):
    """The files the given paths stand for: files as given, folders by their text files."""
    files = []
    for path in paths:
        if os.path.isdir(path):
            for folder, dirs, names in os.walk(path):
                dirs.sort()
                files.extend(os.path.join(folder, n) for n in sorted(names) if n.lower().endswith(TEXT_EXTENSIONS))
        elif os.path.isfile(path):
            files.append(path)
        else:
            raise EngineError("not_found", "%s does not exist." % path)
    return files


def _read_text(path):
    """(text, replaced characters)."""
    with open(path, "rb") as f:
        raw = f.read()
    try:
        return raw.decode("utf-8-sig"), 0
    except UnicodeDecodeError:
        text = raw.decode("utf-8", errors="replace")
        return text, text.count("\ufffd") - raw.decode("utf-8", errors="ignore").count("\ufffd")


def _documents(files, stats, ctx=None):
    """Yields each document's text; stats gets file_count, characters, documents,
    replaced_characters and skipped_records."""
    for path in files:
        if ctx is not None:
            ctx.check()
        text, replaced = _read_text(path)
        stats["file_count"] += 1
        stats["replaced_characters"] += replaced
        if path.lower().endswith((".jsonl", ".ndjson")):
            for line in text.splitlines():
                if not line.strip():
                    continue
                try:
                    record = json.loads(line)
                except ValueError:
                    record = None
                value = record.get("text") if isinstance(record, dict) else None
                if not isinstance(value, str) or not value:
                    stats["skipped_records"] += 1
                    continue
                stats["documents"] += 1
                stats["characters"] += len(value)
                yield value
        elif text:
            stats["documents"] += 1
            stats["characters"] += len(text)
            yield text


def _new_stats():
    return {"file_count": 0, "characters": 0, "documents": 0, "replaced_characters": 0, "skipped_records": 0}


@method("source.preview")
def source_preview(params):
    characters = param(params, "characters", int, 2000)
    out = []
    for path in _expand(_str_list(params, "files")):
        with open(path, "rb") as f:
            head = f.read(max(0, characters) * 4 + 4)
        preview = head.decode("utf-8", errors="ignore").lstrip("\ufeff")[:max(0, characters)]
        out.append({"path": os.path.abspath(path), "bytes": os.path.getsize(path), "preview": preview})
    return {"files": out}


# ---------------------------------------------------------------- tokenizers

def _listing(root, marker, load):
    items, broken = [], []
    if os.path.isdir(root):
        for name in sorted(os.listdir(root)):
            folder = os.path.join(root, name)
            if not os.path.isfile(os.path.join(folder, marker)):
                continue
            try:
                items.append(load(folder))
            except (OSError, ValueError, KeyError, TypeError) as e:
                broken.append({"directory": os.path.abspath(folder), "reason": str(e)})
    return items, broken


def _tokenizer_info(folder):
    info = _tok.read_json(os.path.join(folder, _tok.TOKENIZER_FILE))
    if not isinstance(info, dict) or "tokenizer_id" not in info:
        raise ValueError("tokenizer.json has no tokenizer_id.")
    return dict(info, directory=os.path.abspath(folder))


@method("tokenizer.list")
def tokenizer_list(params):
    tokenizers, broken = _listing(param(params, "root", str), _tok.TOKENIZER_FILE, _tokenizer_info)
    return {"tokenizers": tokenizers, "broken": broken}


def _load_tokenizer(directory):
    try:
        return _tok.load_tokenizer(directory)
    except (OSError, ValueError, KeyError, TypeError) as e:
        raise EngineError("not_a_tokenizer", "No tokenizer can be read from %s: %s" % (directory, e))


@method("tokenizer.info")
def tokenizer_info(params):
    tokenizer = _load_tokenizer(param(params, "directory", str))
    return {"tokenizer": tokenizer.info, "directory": tokenizer.directory}


@method("tokenizer.encode")
def tokenizer_encode(params):
    tokenizer = _load_tokenizer(param(params, "directory", str))
    text = param(params, "text", str, "")
    limit = max(0, param(params, "limit", int, 512))
    spans = tokenizer.encode_spans(text)
    shown = spans[:limit]
    end = shown[-1][2] if shown else 0
    ids = [i for i, _, _ in shown]
    pieces = [text[s:e] for _, s, e in shown]
    return {
        "tokenizer": tokenizer.info,
        "count": len(spans),
        "returned": len(shown),
        "ids": ids,
        "pieces": pieces,
        "tokens": [tokenizer.piece(i) for i in ids],
        "offsets": [[s, e] for _, s, e in shown],
        "characters": len(text),
        "characters_per_token": len(text) / len(spans) if spans else 0.0,
        "roundtrip_ok": tokenizer.decode(ids) == text[:end],
        "pieces_reconstruct_input": "".join(pieces) == text[:end],
    }


def _train_bpe(chunks, base, vocab_size, ctx, progress):
    """Merges (a, b) learnt from chunk counts, most frequent pair first, until the vocabulary
    (base plus merges) reaches vocab_size or no pair occurs twice."""
    words = [list(w) for w in chunks]
    counts = list(chunks.values())
    pairs = Counter()
    where = {}
    for index, word in enumerate(words):
        for pair in zip(word, word[1:]):
            pairs[pair] += counts[index]
            where.setdefault(pair, set()).add(index)
    import heapq
    heap = [(-n, pair) for pair, n in pairs.items()]
    heapq.heapify(heap)
    known = set(base)
    merges = []
    while len(known) < vocab_size and heap:
        n, pair = heapq.heappop(heap)
        if -n != pairs.get(pair, 0):
            continue
        if -n < 2:
            break
        if len(merges) % 50 == 0:
            ctx.check()
            progress(len(known))
        merged = pair[0] + pair[1]
        merges.append(pair)
        known.add(merged)
        changed = Counter()
        for index in where.pop(pair, ()):
            word, count = words[index], counts[index]
            for old in zip(word, word[1:]):
                changed[old] -= count
            i, out = 0, []
            while i < len(word):
                if i + 1 < len(word) and word[i] == pair[0] and word[i + 1] == pair[1]:
                    out.append(merged)
                    i += 2
                else:
                    out.append(word[i])
                    i += 1
            words[index] = out
            for new in zip(out, out[1:]):
                changed[new] += count
                where.setdefault(new, set()).add(index)
        pairs.pop(pair, None)
        for p, delta in changed.items():
            if p == pair or delta == 0:
                continue
            pairs[p] += delta
            if pairs[p] <= 0:
                pairs.pop(p)
            else:
                heapq.heappush(heap, (-pairs[p], p))
    return merges


@job("tokenizer.train")
def tokenizer_train(params, ctx):
    kind = param(params, "kind", str, "bpe").lower()
    if kind == "gpt2":
        raise EngineError("no_network", "The GPT-2 tokenizer cannot be downloaded: this engine has no network "
                                        "access. Train a BPE or character tokenizer on your texts instead.")
    if kind not in ("bpe", "char"):
        raise EngineError("bad_params", "Unknown tokenizer kind '%s'." % kind)
    output = param(params, "output", str)
    name = param(params, "name", str, "") or os.path.basename(output)
    vocab_size = param(params, "vocab_size", int, 4096)
    files = _expand(_str_list(params, "files"))
    if not files:
        raise EngineError("no_files", "There are no text files to train the tokenizer on.")
    stats = _new_stats()
    characters = Counter()
    chunks = Counter()
    for text in _documents(files, stats, ctx):
        characters.update(text)
        if kind == "bpe":
            chunks.update(m.group(0) for m in _tok._CHUNK.finditer(text))
        ctx.progress(stage="reading", characters=stats["characters"], documents=stats["documents"], tokens=0)
    if not characters:
        raise EngineError("no_text", "The chosen files hold no text.")
    special = [UNK, EOT]
    room = max(1, vocab_size - len(special))
    base = [c for c, _ in sorted(characters.items(), key=lambda kv: (-kv[1], kv[0]))[:room]]
    merges = []
    if kind == "bpe":
        base_set = set(base)
        # A chunk with a character outside the base alphabet cannot merge across it; its parts
        # are counted separately.
        usable = Counter()
        for chunk, n in chunks.items():
            part = ""
            for c in list(chunk) + [None]:
                if c in base_set:
                    part += c
                    continue
                if len(part) > 1:
                    usable[part] += n
                part = ""

        def progress(size):
            ctx.progress(stage="merging", characters=stats["characters"], documents=stats["documents"],
                         tokens=size + len(special))

        merges = _train_bpe(usable, base, room, ctx, progress)
    pieces = list(dict.fromkeys(special + base + [a + b for a, b in merges]))
    ctx.check()
    info = {
        "tokenizer_id": os.path.basename(os.path.normpath(output)),
        "kind": kind,
        "name": name,
        "created_utc": _now(),
        "trained_on_characters": stats["characters"],
    }
    info = _tok.write_tokenizer(output, info, pieces, special, UNK, EOT, merges)
    ctx.progress(force=True, stage="done", characters=stats["characters"], documents=stats["documents"],
                 tokens=len(pieces))
    return {"tokenizer": dict(info, directory=os.path.abspath(output)), "directory": os.path.abspath(output)}


# ---------------------------------------------------------------- datasets

def _dataset_meta(folder):
    meta = _tok.read_json(os.path.join(folder, _tok.MANIFEST_FILE))
    if not isinstance(meta, dict) or not isinstance(meta.get("splits"), dict):
        raise ValueError("manifest.json has no splits.")
    folder = os.path.abspath(folder)
    splits = {}
    for name, split in meta["splits"].items():
        shards = [dict(s, file=os.path.join(folder, s["file"])) for s in split.get("shards") or []]
        splits[name] = dict(split, shards=shards)
    return dict(meta, splits=splits, directory=folder)


@method("dataset.list")
def dataset_list(params):
    datasets, broken = _listing(param(params, "root", str), _tok.MANIFEST_FILE, _dataset_meta)
    return {"datasets": datasets, "broken": broken}


@method("dataset.info")
def dataset_info(params):
    directory = param(params, "directory", str)
    try:
        meta = _dataset_meta(directory)
    except (OSError, ValueError, KeyError, TypeError) as e:
        raise EngineError("not_a_dataset", "No dataset can be read from %s: %s" % (directory, e))
    width = 4 if meta.get("dtype") == "uint32" else 2
    checks = {}
    for name, split in meta["splits"].items():
        tokens, reason = 0, None
        for shard in split["shards"]:
            if not os.path.isfile(shard["file"]):
                reason = "%s is missing." % os.path.basename(shard["file"])
                break
            size = os.path.getsize(shard["file"])
            if size != shard.get("tokens", 0) * width:
                reason = "%s holds %d bytes, the manifest says %d tokens." % (os.path.basename(shard["file"]), size, shard.get("tokens", 0))
                break
            tokens += shard.get("tokens", 0)
        if reason is None and tokens != split.get("token_count", tokens):
            reason = "The shards hold %d tokens, the manifest says %d." % (tokens, split.get("token_count"))
        checks[name] = {"ok": reason is None, "tokens": tokens, "shards": len(split["shards"]), "reason": reason}
    return {"dataset": meta, "directory": meta["directory"], "splits": checks}


def _read_slice(meta, split, offset, length):
    """Ids [offset, offset+length) of a split, read from its shards without loading them all."""
    dtype = meta.get("dtype", "uint16")
    width = 4 if dtype == "uint32" else 2
    ids, skip = [], offset
    for shard in meta["splits"][split]["shards"]:
        count = shard.get("tokens", 0)
        if skip >= count:
            skip -= count
            continue
        take = min(count - skip, length - len(ids))
        with open(shard["file"], "rb") as f:
            f.seek(skip * width)
            data = f.read(take * width)
        part = _tok.array.array(_tok._typecode(dtype))
        part.frombytes(data)
        if _tok.sys.byteorder != "little":
            part.byteswap()
        ids.extend(part.tolist())
        skip = 0
        if len(ids) >= length:
            break
    return ids


@method("dataset.sample")
def dataset_sample(params):
    directory = param(params, "directory", str)
    tokenizer = _load_tokenizer(param(params, "tokenizer", str))
    length = max(0, param(params, "length", int, 400))
    offset = max(0, param(params, "offset", int, 0))
    try:
        meta = _dataset_meta(directory)
    except (OSError, ValueError, KeyError, TypeError) as e:
        raise EngineError("not_a_dataset", "No dataset can be read from %s: %s" % (directory, e))
    split = "train" if "train" in meta["splits"] else next(iter(meta["splits"]), None)
    if split is None:
        raise EngineError("empty_dataset", "%s has no splits." % directory)
    total = meta["splits"][split].get("token_count", 0)
    offset = min(offset, max(0, total - 1))
    ids = _read_slice(meta, split, offset, length)
    return {"split": split, "offset": offset, "ids": ids, "text": tokenizer.decode(ids)}


@job("dataset.tokenize")
def dataset_tokenize(params, ctx):
    output = param(params, "output", str)
    tokenizer = _load_tokenizer(param(params, "tokenizer", str))
    fraction = param(params, "validation_fraction", float, 0.0)
    if not 0.0 <= fraction < 1.0:
        raise EngineError("bad_params", "The validation fraction must be at least 0 and below 1.")
    files = _expand(_str_list(params, "files"))
    if not files:
        raise EngineError("no_files", "There are no text files to tokenize.")
    stats = _new_stats()
    ids = []
    for text in _documents(files, stats, ctx):
        ids.extend(tokenizer.encode(text))
        if tokenizer.eot_id is not None:
            ids.append(tokenizer.eot_id)
        ctx.progress(stage="tokenizing", characters=stats["characters"], documents=stats["documents"], tokens=len(ids))
    if not ids:
        raise EngineError("no_text", "The chosen files hold no text.")
    ctx.check()
    held = int(len(ids) * fraction)
    splits = {"train": ids[:len(ids) - held]}
    if held > 0:
        splits["val"] = ids[len(ids) - held:]
    manifest = {
        "schema_version": 1,
        "dataset_id": os.path.basename(os.path.normpath(output)),
        "name": param(params, "name", str, "") or os.path.basename(os.path.normpath(output)),
        "tokenizer_id": tokenizer.info.get("tokenizer_id", ""),
        "dtype": "uint16" if tokenizer.vocab_size <= 65536 else "uint32",
        "created_utc": _now(),
        "source": stats,
    }
    _tok.write_dataset(output, manifest, splits)
    ctx.progress(force=True, stage="done", characters=stats["characters"], documents=stats["documents"], tokens=len(ids))
    warnings = []
    unknown = ids.count(tokenizer.unk_id) if tokenizer.unk_id is not None else 0
    if unknown:
        warnings.append("%d token(s) are unknown: the tokenizer has no piece for some characters." % unknown)
    if stats["replaced_characters"] or stats["skipped_records"]:
        warnings.append("%d character(s) were not UTF-8 and %d record(s) had no text." % (stats["replaced_characters"], stats["skipped_records"]))
    if fraction > 0 and held == 0:
        warnings.append("The text is too short to hold any tokens back for validation.")
    meta = _dataset_meta(output)
    return {"dataset": meta, "directory": meta["directory"],
            "characters_per_token": stats["characters"] / len(ids),
            "warning": " ".join(warnings) or None}


# ---------------------------------------------------------------- catalogue

def _fetch(url, timeout=30, headers=None):
    request = urllib.request.Request(url, headers=dict({"User-Agent": USER_AGENT}, **(headers or {})))
    return urllib.request.urlopen(request, timeout=timeout)


def _catalog_entries():
    """(entries, catalogue url). Raises EngineError when the catalogue cannot be read."""
    source = os.environ.get(CATALOG_SETTING, "").strip() or BUILT_IN_CATALOG
    if "://" not in source:
        source = urllib.parse.urljoin("file:", urllib.request.pathname2url(os.path.abspath(source)))
    try:
        with _fetch(source) as response:
            document = json.loads(response.read().decode("utf-8"))
    except (OSError, ValueError, urllib.error.URLError) as e:
        raise EngineError("catalog_unavailable", "Could not read the catalogue at %s: %s" % (source, e))
    entries = document.get("datasets") if isinstance(document, dict) else document
    if not isinstance(entries, list):
        raise EngineError("catalog_unavailable", "The catalogue at %s holds no list of texts." % source)
    out = []
    for entry in entries:
        if not isinstance(entry, dict) or not entry.get("dataset_id") or not entry.get("url"):
            continue
        entry = dict(entry, url=urllib.parse.urljoin(source, entry["url"]))
        name = os.path.basename(entry.get("file_name") or urllib.parse.urlparse(entry["url"]).path) or entry["dataset_id"] + ".txt"
        entry["file_name"] = name
        out.append(entry)
    return out, source


def _local_state(entry, directory):
    final = os.path.join(directory, entry["file_name"])
    partial = final + ".part"
    done = os.path.isfile(final)
    return dict(entry,
                downloaded=done,
                path=os.path.abspath(final) if done else "",
                partial_bytes=0 if done or not os.path.isfile(partial) else os.path.getsize(partial))


@method("catalog.list")
def catalog_list(params):
    directory = param(params, "directory", str)
    entries, source = _catalog_entries()
    datasets = [_local_state(e, directory) for e in entries]
    downloaded = []
    for entry in datasets:
        if entry["downloaded"] or entry["partial_bytes"]:
            path = os.path.join(directory, entry["file_name"]) + ("" if entry["downloaded"] else ".part")
            downloaded.append({"dataset_id": entry["dataset_id"], "path": os.path.abspath(path),
                               "size_bytes": os.path.getsize(path), "complete": entry["downloaded"],
                               "partial_bytes": entry["partial_bytes"]})
    note = "Texts from the catalogue at %s." % source
    return {"note": note, "count": len(datasets), "datasets": datasets, "downloaded": downloaded,
            "directory": os.path.abspath(directory)}


def _find_entry(entry_id):
    entries, source = _catalog_entries()
    for entry in entries:
        if entry["dataset_id"] == entry_id:
            return entry
    raise EngineError("not_found", "The catalogue at %s has no text '%s'." % (source, entry_id))


@job("catalog.download")
def catalog_download(params, ctx):
    directory = param(params, "directory", str)
    entry = _find_entry(param(params, "id", str))
    os.makedirs(directory, exist_ok=True)
    final = os.path.join(directory, entry["file_name"])
    partial = final + ".part"
    if not os.path.isfile(final):
        have = os.path.getsize(partial) if os.path.isfile(partial) else 0
        headers = {"Range": "bytes=%d-" % have} if have else {}
        try:
            response = _fetch(entry["url"], headers=headers)
        except urllib.error.HTTPError as e:
            if e.code != 416:
                raise EngineError("download_failed", "%s answered HTTP %d." % (entry["url"], e.code))
            response = None  # the part is already whole
        except (OSError, urllib.error.URLError) as e:
            raise EngineError("download_failed", "Could not reach %s: %s" % (entry["url"], e))
        if response is not None:
            with response:
                if have and response.status != 206:
                    have = 0  # the source ignored the range: start over
                length = response.headers.get("Content-Length")
                total = have + int(length) if length and length.isdigit() else entry.get("size_bytes") or 0
                if have:
                    ctx.log("Continuing from %d bytes already downloaded." % have)
                with open(partial, "ab" if have else "wb") as f:
                    done = have
                    while True:
                        if ctx.cancelled:
                            raise JobCancelled()
                        block = response.read(64 * 1024)
                        if not block:
                            break
                        f.write(block)
                        done += len(block)
                        ctx.progress(stage="downloading", bytes_downloaded=done, bytes_total=total)
                ctx.progress(force=True, stage="downloading", bytes_downloaded=done, bytes_total=total)
        verified = False
        if entry.get("sha256"):
            ctx.progress(force=True, stage="verifying", bytes_downloaded=os.path.getsize(partial),
                         bytes_total=os.path.getsize(partial))
            if _sha256_file(partial) != entry["sha256"].lower():
                os.remove(partial)
                raise EngineError("checksum_mismatch", "The download of %s does not match the catalogue's "
                                                       "SHA-256; it was removed." % entry.get("name", entry["dataset_id"]))
            verified = True
        os.replace(partial, final)
    else:
        verified = False
    return {"dataset": _local_state(entry, directory), "path": os.path.abspath(final),
            "size_bytes": os.path.getsize(final), "verified": verified}


@method("catalog.delete")
def catalog_delete(params):
    directory = param(params, "directory", str)
    entry_id = param(params, "id", str)
    entries, _ = _catalog_entries()
    names = [e["file_name"] for e in entries if e["dataset_id"] == entry_id]
    removed = []
    for name in names:
        for file in (name, name + ".part"):
            path = os.path.join(directory, file)
            if os.path.isfile(path):
                os.remove(path)
                removed.append(file)
    return {"deleted": bool(removed), "removed": removed}


# ---------------------------------------------------------------- quality

STOPWORDS = ("the", "be", "to", "of", "and", "that", "have", "with")
BOILERPLATE = ("cookie", "privacy policy", "terms of use", "all rights reserved", "subscribe",
               "sign up", "log in", "javascript", "newsletter", "copyright")
_WORD = re.compile(r"\S+")
_SKIP_TAGS = {"script", "style", "noscript", "nav", "header", "footer", "aside", "form", "svg", "template"}
_BLOCK_TAGS = {"p", "div", "br", "li", "h1", "h2", "h3", "h4", "h5", "h6", "tr", "section", "article",
               "blockquote", "pre", "ul", "ol", "table", "title"}


class _Page(html.parser.HTMLParser):
    """Text, title and links of an HTML page."""

    def __init__(self):
        super().__init__(convert_charrefs=True)
        self.parts, self.links, self.title = [], [], ""
        self._skip = 0
        self._in_title = False

    def handle_starttag(self, tag, attrs):
        if tag in _SKIP_TAGS:
            self._skip += 1
        if tag == "title":
            self._in_title = True
        if tag == "a":
            href = dict(attrs).get("href")
            if href:
                self.links.append(href)
        if tag in _BLOCK_TAGS:
            self.parts.append("\n")

    def handle_endtag(self, tag):
        if tag in _SKIP_TAGS and self._skip:
            self._skip -= 1
        if tag == "title":
            self._in_title = False
        if tag in _BLOCK_TAGS:
            self.parts.append("\n")

    def handle_data(self, data):
        if self._in_title:
            self.title += data
        elif not self._skip:
            self.parts.append(data)

    def text(self):
        return "".join(self.parts)


def assess(text, is_html):
    original = text
    if is_html:
        page = _Page()
        page.feed(text)
        page.close()
        text = page.text()
    lines = [re.sub(r"[ \t\r\f\v]+", " ", line).strip() for line in text.split("\n")]
    lines = [line for line in lines if line]
    markers = sorted({m for m in BOILERPLATE for line in lines if m in line.lower()})
    kept_lines = [line for line in lines if not (len(_WORD.findall(line)) < 12 and any(m in line.lower() for m in BOILERPLATE))]
    cleaned = "\n".join(kept_lines)
    words = _WORD.findall(cleaned)
    lower = [w.lower().strip(".,;:!?\"'()[]") for w in words]
    n = len(words)
    line_count = len(kept_lines)
    symbols = cleaned.count("#") + cleaned.count("...") + cleaned.count("\u2026")
    bigrams = Counter(zip(lower, lower[1:]))
    signals = {
        "original_word_count": len(_WORD.findall(page.text() if is_html else original)),
        "original_character_count": len(original),
        "word_count": n,
        "character_count": len(cleaned),
        "line_count": line_count,
        "mean_word_length": sum(len(w) for w in words) / n if n else 0.0,
        "symbol_to_word_ratio": symbols / n if n else 0.0,
        "alphabetic_word_fraction": sum(1 for w in words if any(c.isalpha() for c in w)) / n if n else 0.0,
        "stopword_count": sum(1 for s in STOPWORDS if s in set(lower)),
        "bullet_line_fraction": sum(1 for l in kept_lines if l[:1] in "-*\u2022") / line_count if line_count else 0.0,
        "ellipsis_line_fraction": sum(1 for l in kept_lines if l.endswith(("...", "\u2026"))) / line_count if line_count else 0.0,
        "duplicate_line_fraction": (line_count - len(set(kept_lines))) / line_count if line_count else 0.0,
        "top_bigram_fraction": max(bigrams.values()) * 2 / n if bigrams and n else 0.0,
        "boilerplate_markers": markers,
        "characters_removed": max(0, len(original) - len(cleaned)),
    }
    checks = [
        ("short", n < 50, "it has %d words, fewer than 50" % n),
        ("word_length", n > 0 and not 3 <= signals["mean_word_length"] <= 10,
         "its words are %.1f characters long on average, outside 3 to 10" % signals["mean_word_length"]),
        ("symbols", signals["symbol_to_word_ratio"] > 0.1, "it has more than one '#' or ellipsis per ten words"),
        ("not_prose", n > 0 and signals["alphabetic_word_fraction"] < 0.8, "fewer than 80% of its words have a letter"),
        ("no_stopwords", signals["stopword_count"] < 2, "it uses %d of 8 common English words" % signals["stopword_count"]),
        ("bullets", signals["bullet_line_fraction"] > 0.9, "it is mostly bullet points"),
        ("ellipsis", signals["ellipsis_line_fraction"] > 0.3, "many lines trail off with an ellipsis"),
        ("repetition", signals["duplicate_line_fraction"] > 0.3, "many lines repeat"),
        ("repeated_phrase", signals["top_bigram_fraction"] > 0.2, "one phrase makes up much of it"),
        ("boilerplate", len(markers) >= 3, "it reads like site furniture (%s)" % ", ".join(markers)),
    ]
    failed = [(reason, explanation) for reason, hit, explanation in checks if hit]
    return {"passed": not failed, "reasons": [r for r, _ in failed], "explanations": [e for _, e in failed],
            "signals": signals, "cleaned_text": cleaned}


@method("corpus.assess")
def corpus_assess(params):
    return assess(param(params, "text", str, ""), param(params, "html", bool, False))


# ---------------------------------------------------------------- corpora

CORPUS_FILE = "corpus.jsonl"
REPORT_FILE = "report.json"


def _corpus_entry(folder):
    folder = os.path.abspath(folder)
    path = os.path.join(folder, CORPUS_FILE)
    report_path = os.path.join(folder, REPORT_FILE)
    report = _tok.read_json(report_path) if os.path.isfile(report_path) else None
    created = datetime.datetime.fromtimestamp(os.path.getctime(folder), datetime.timezone.utc)
    return {"corpus_id": os.path.basename(folder), "directory": folder, "corpus_path": path,
            "size_bytes": os.path.getsize(path), "created_utc": created.isoformat(), "report": report}


@method("corpus.list")
def corpus_list(params):
    root = param(params, "root", str)
    corpora, _ = _listing(root, CORPUS_FILE, _corpus_entry)
    return {"root": os.path.abspath(root), "count": len(corpora), "corpora": corpora}


@method("corpus.delete")
def corpus_delete(params):
    directory = os.path.abspath(param(params, "directory", str))
    if not os.path.isfile(os.path.join(directory, REPORT_FILE)):
        return {"directory": directory, "deleted": False, "reason": "refused"}
    try:
        shutil.rmtree(directory)
    except OSError:
        return {"directory": directory, "deleted": False, "reason": "failed"}
    return {"directory": directory, "deleted": True, "reason": ""}


SKIP_EXPLANATIONS = {
    "other_host": "on a host the crawl was told to stay away from",
    "disallowed": "robots.txt asks crawlers not to fetch it",
    "not_http": "not an http or https address",
    "page_limit": "the page limit was reached first",
    "byte_limit": "the byte limit was reached first",
    "not_text": "not an HTML or text page",
    "cancelled": "the crawl was stopped first",
}


@job("corpus.crawl")
def corpus_crawl(params, ctx):
    output = os.path.abspath(param(params, "output", str))
    seeds = _str_list(params, "seeds")
    max_depth = max(0, param(params, "max_depth", int, 2))
    max_pages = max(1, param(params, "max_pages", int, 50))
    max_bytes = max(1, param(params, "max_bytes", int, 50 * 1024 * 1024))
    same_host = param(params, "same_host_only", bool, True)
    delay = max(0.0, param(params, "delay_seconds", float, 1.0))
    hosts = {urllib.parse.urlsplit(s).hostname for s in seeds} | {h.lower() for h in _str_list(params, "extra_hosts")}
    if not seeds:
        raise EngineError("bad_params", "Give at least one start address.")
    os.makedirs(output, exist_ok=True)
    corpus_path = os.path.join(output, CORPUS_FILE)
    pages_path = os.path.join(output, "pages.txt")
    counts = Counter()
    reasons = Counter()
    skipped_pages = []
    seen_urls, seen_texts = set(), set()
    robots = {}
    queue = []
    for seed in seeds:
        url = urllib.parse.urldefrag(seed.strip())[0]
        if url not in seen_urls:
            seen_urls.add(url)
            queue.append((url, 0))
    state = {"bytes": 0, "characters": 0, "last": 0.0}

    def skip(url, reason, detail=""):
        counts["skipped"] += 1
        skipped_pages.append({"url": url, "reason": reason, "explanation": SKIP_EXPLANATIONS.get(reason, reason),
                              "detail": detail})

    def wait():
        pause = state["last"] + delay - time.monotonic()
        while pause > 0:
            ctx.check()
            time.sleep(min(pause, 0.1))
            pause = state["last"] + delay - time.monotonic()
        state["last"] = time.monotonic()

    def report(current=""):
        ctx.progress(stage="crawling", fetched=counts["fetched"], skipped=counts["skipped"], queued=len(queue),
                     bytes_read=state["bytes"], current_url=current, kept=counts["kept"],
                     rejected=counts["rejected"], duplicates=counts["duplicates"], characters=state["characters"])

    def allowed(url):
        parts = urllib.parse.urlsplit(url)
        key = (parts.scheme, parts.netloc)
        if key not in robots:
            parser = urllib.robotparser.RobotFileParser()
            wait()
            try:
                with _fetch("%s://%s/robots.txt" % key, timeout=15) as response:
                    body = response.read(512 * 1024)
                    state["bytes"] += len(body)
                    parser.parse(body.decode("utf-8", errors="replace").splitlines())
            except urllib.error.HTTPError as e:
                parser.parse([] if e.code >= 400 and e.code != 401 and e.code != 403 else ["User-agent: *", "Disallow: /"])
            except (OSError, urllib.error.URLError):
                parser.parse([])
            robots[key] = parser
        return robots[key].can_fetch(USER_AGENT, url)

    cancelled = False
    with open(corpus_path, "w", encoding="utf-8", newline="\n") as corpus, \
            open(pages_path, "w", encoding="utf-8", newline="\n") as pages:
        try:
            while queue:
                ctx.check()
                url, depth = queue.pop(0)
                parts = urllib.parse.urlsplit(url)
                if parts.scheme not in ("http", "https"):
                    skip(url, "not_http")
                    continue
                if same_host and (parts.hostname or "").lower() not in hosts:
                    skip(url, "other_host")
                    continue
                if counts["fetched"] >= max_pages:
                    skip(url, "page_limit")
                    continue
                if state["bytes"] >= max_bytes:
                    skip(url, "byte_limit")
                    continue
                if not allowed(url):
                    skip(url, "disallowed")
                    continue
                report(url)
                wait()
                pages.write(url + "\n")
                counts["fetched"] += 1
                try:
                    with _fetch(url, timeout=30) as response:
                        body = response.read(max_bytes - state["bytes"] + 1)
                        kind = response.headers.get_content_type()
                        charset = response.headers.get_content_charset() or "utf-8"
                        final_url = response.geturl()
                except urllib.error.HTTPError as e:
                    counts["rejected"] += 1
                    reasons["http %d" % e.code] += 1
                    continue
                except (OSError, urllib.error.URLError) as e:
                    counts["rejected"] += 1
                    reasons["unreachable"] += 1
                    continue
                state["bytes"] += len(body)
                if state["bytes"] > max_bytes:
                    state["bytes"] = max_bytes
                    counts["rejected"] += 1
                    reasons["byte_limit"] += 1
                    continue
                if kind not in ("text/html", "application/xhtml+xml", "text/plain"):
                    counts["rejected"] += 1
                    reasons["not_text"] += 1
                    continue
                text = body.decode(charset, errors="replace")
                is_html = kind != "text/plain"
                title = ""
                if is_html:
                    page = _Page()
                    page.feed(text)
                    page.close()
                    title = page.title.strip()
                    if depth < max_depth:
                        for href in page.links:
                            link = urllib.parse.urldefrag(urllib.parse.urljoin(final_url, href.strip()))[0]
                            if link not in seen_urls:
                                seen_urls.add(link)
                                queue.append((link, depth + 1))
                verdict = assess(text, is_html)
                if not verdict["passed"]:
                    counts["rejected"] += 1
                    for reason in verdict["reasons"]:
                        reasons[reason] += 1
                    continue
                digest = hashlib.sha256(verdict["cleaned_text"].encode("utf-8")).hexdigest()
                if digest in seen_texts:
                    counts["duplicates"] += 1
                    continue
                seen_texts.add(digest)
                counts["kept"] += 1
                state["characters"] += len(verdict["cleaned_text"])
                corpus.write(json.dumps({"url": final_url, "title": title, "text": verdict["cleaned_text"]},
                                        ensure_ascii=False) + "\n")
                corpus.flush()
        except JobCancelled:
            # What was kept stays in the corpus; the report says the crawl was stopped.
            cancelled = True
        for url, _ in queue:
            skip(url, "cancelled")
    ctx.progress(force=True, stage="finishing", fetched=counts["fetched"], skipped=counts["skipped"], queued=0,
                 bytes_read=state["bytes"], current_url="", kept=counts["kept"], rejected=counts["rejected"],
                 duplicates=counts["duplicates"], characters=state["characters"])
    by_reason = {}
    for page in skipped_pages:
        by_reason.setdefault(page["reason"], []).append(page["url"])
    for reason, urls in by_reason.items():
        with open(os.path.join(output, "skip.%s.txt" % reason), "w", encoding="utf-8", newline="\n") as f:
            f.write("\n".join(urls) + "\n")
    result = {"directory": output, "corpus_path": corpus_path, "pages_path": pages_path,
              "fetched": counts["fetched"], "kept": counts["kept"], "rejected": counts["rejected"],
              "duplicates": counts["duplicates"], "skipped": counts["skipped"], "characters": state["characters"],
              "bytes_read": state["bytes"], "cancelled": cancelled, "reasons": dict(reasons),
              "skipped_pages": skipped_pages}
    _tok.write_json(os.path.join(output, REPORT_FILE), result)
    if cancelled:
        raise JobCancelled()
    return result

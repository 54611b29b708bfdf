"""Stand-in engine methods (the real engine is a PyTorch program that is not in this
repository) for the model library and outside models: model.export/import/inspect/imported and
external.devices/load/status/unload/generate/chat/catalog_list/catalog_download.

Model packages (.torbetec) are zip files:
    manifest.json   ModelPackage (snake_case); "files" maps each member below to its SHA-256
    model/...       the checkpoint folder's files (weights, trainer.json, ...)
    tokenizer/...   the tokenizer folder's files
model.import checks every member against the manifest, then unpacks into
<models_dir>/<name>/ (model files at the top, tokenizer/ below, manifest.json beside them), the
folder model.imported lists.

Outside models are Hugging Face-style safetensors folders (config.json, tokenizer.json,
model.safetensors or an index with shards). The stand-in cannot run a transformer. external.load
really checks the linked files (size, and the SHA-256 of small files and of safetensors
headers), reads config.json and the safetensors headers, and holds the session in _state.py.
Generation then samples from something computed from the files, kept small: the next-token
scores are dot products between the last token's row of the embedding matrix
(model.embed_tokens.weight), plus the mean of the whole context's rows, and the output rows
(lm_head.weight, or the embedding when tied), over at most MAX_CANDIDATES tokens and the first
MAX_DIMS components of each row. Tokens come from the folder's tokenizer.json vocabulary (greedy
longest match; "Ġ"/"Ċ"/"▁" read as space, newline, space) or, without one, from bytes. Chat
prompts are rendered as "role: content" lines; a Jinja chat template is not run.

The catalogue (external.catalog_list/catalog_download) is built in and needs no network: two
tiny models (a Llama and a Qwen2 layout, random float32 weights from a fixed seed) that the
stand-in writes once under <root>/.source/ and copies into <root>/<folder_name> with progress,
verifying what is already there.
"""

import datetime
import hashlib
import json
import os
import platform
import random
import shutil
import struct
import time
import uuid
import zipfile

from . import _state, _tok
from .residency import _meminfo
from .sampling import _filter, _options
from ..core import ENGINE_VERSION, EngineError, job, method, param

MAX_CANDIDATES = 512
MAX_DIMS = 64
_CHUNK = 1 << 16
_WIDTHS = {"F32": 4, "F16": 2, "BF16": 2}
_DTYPE_NAMES = {"F32": "float32", "F16": "float16", "BF16": "bfloat16"}


def _now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat().replace("+00:00", "Z")


def _sha256_file(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(_CHUNK), b""):
            h.update(block)
    return h.hexdigest()


def _files_under(folder):
    """(relative path with '/', absolute path) of every regular file below folder, sorted."""
    found = []
    for d, dirs, names in os.walk(folder):
        dirs[:] = sorted(x for x in dirs if not os.path.islink(os.path.join(d, x)))
        for n in sorted(names):
            p = os.path.join(d, n)
            if os.path.isfile(p) and not os.path.islink(p):
                found.append((os.path.relpath(p, folder).replace(os.sep, "/"), p))
    return found


# --- model packages ---------------------------------------------------------------------------

def _parameters(config):
    """GPT parameter count for a ModelConfig dict (embeddings, blocks, final norm, head)."""
    try:
        v, t, e, l = (int(config[k]) for k in ("vocab_size", "block_size", "n_embd", "n_layer"))
    except (KeyError, TypeError, ValueError):
        return 0
    bias = 1 if config.get("bias", True) else 0
    block = 12 * e * e + (4 + bias * 9) * e
    head = 0 if config.get("tie_weights", True) else v * e
    return v * e + t * e + l * block + 2 * e + head


def _manifest_for(model_dir, tokenizer_dir, name, notes):
    trainer = {}
    if os.path.isfile(os.path.join(model_dir, "trainer.json")):
        trainer = _tok.read_json(os.path.join(model_dir, "trainer.json"))
    tokenizer = None
    if os.path.isfile(os.path.join(tokenizer_dir, "tokenizer.json")):
        tokenizer = _tok.read_json(os.path.join(tokenizer_dir, "tokenizer.json"))
        tokenizer.pop("directory", None)
    config = (trainer.get("settings") or {}).get("model") or None
    metrics = trainer.get("metrics") or {}
    return {
        "schema_version": 1, "package_id": uuid.uuid4().hex, "name": name or trainer.get("name") or os.path.basename(model_dir),
        "notes": notes or "", "created_utc": _now(), "kind": trainer.get("kind") or "pretrain", "model": config,
        "tokenizer": tokenizer, "step": int(trainer.get("step") or 0), "train_loss": metrics.get("train_loss"),
        "val_loss": metrics.get("val_loss"), "is_best": bool(trainer.get("is_best")),
        "parameters": _parameters(config or {}), "run_id": trainer.get("run_id") or "", "run_name": trainer.get("name") or "",
        "dataset_name": os.path.basename(trainer.get("dataset_dir") or ""),
        "tokenizer_name": (tokenizer or {}).get("name") or (tokenizer or {}).get("tokenizer_id") or "",
        "files": {}, "total_bytes": 0,
    }


@job("model.export")
def model_export(params, ctx):
    model_dir = param(params, "model_dir", str)
    tokenizer_dir = param(params, "tokenizer_dir", str)
    destination = os.path.abspath(param(params, "destination", str))
    if not os.path.isdir(model_dir):
        raise EngineError("not_found", "No model folder at %s." % model_dir)
    if not os.path.isdir(tokenizer_dir):
        raise EngineError("not_found", "No tokenizer folder at %s." % tokenizer_dir)
    manifest = _manifest_for(model_dir, tokenizer_dir, params.get("name"), params.get("notes"))
    members = [("model/" + r, p) for r, p in _files_under(model_dir)] + \
              [("tokenizer/" + r, p) for r, p in _files_under(tokenizer_dir)]
    total = sum(os.path.getsize(p) for _, p in members) or 1
    partial = destination + ".part"
    done = 0
    try:
        with zipfile.ZipFile(partial, "w", zipfile.ZIP_DEFLATED) as archive:
            for arcname, path in members:
                ctx.check()
                h = hashlib.sha256()
                with open(path, "rb") as src, archive.open(arcname, "w", force_zip64=True) as dst:
                    for block in iter(lambda: src.read(_CHUNK), b""):
                        h.update(block)
                        dst.write(block)
                        done += len(block)
                        ctx.progress(fraction=done / total)
                manifest["files"][arcname] = h.hexdigest()
                manifest["total_bytes"] += os.path.getsize(path)
            archive.writestr("manifest.json", json.dumps(manifest, indent=2))
        os.replace(partial, destination)
    except BaseException:
        if os.path.exists(partial):
            os.remove(partial)
        raise
    ctx.progress(force=True, fraction=1.0)
    return {"path": destination, "manifest": manifest, "size_bytes": os.path.getsize(destination)}


def _open_package(path):
    """(zip, manifest) after checking every member the manifest lists; EngineError otherwise."""
    try:
        archive = zipfile.ZipFile(path)
    except (OSError, zipfile.BadZipFile) as e:
        raise EngineError("not_a_package", "%s is not a model package: %s" % (path, e))
    try:
        manifest = json.loads(archive.read("manifest.json").decode("utf-8"))
        files = manifest.get("files")
        if not isinstance(files, dict) or not files:
            raise ValueError("the manifest lists no files")
        names = set(archive.namelist())
        for name in files:
            if name not in names:
                raise ValueError("%s is missing" % name)
            if not _safe_member(name):
                raise ValueError("unsafe member name %s" % name)
        if not any(n.startswith("model/") for n in files) or not any(n.startswith("tokenizer/") for n in files):
            raise ValueError("it needs both a model and a tokenizer")
        return archive, manifest
    except (KeyError, ValueError, UnicodeDecodeError, AttributeError) as e:
        archive.close()
        raise EngineError("not_a_package", "%s is not a model package: %s" % (path, e))


def _safe_member(name):
    parts = name.split("/")
    return (parts[0] in ("model", "tokenizer") and len(parts) > 1 and "\\" not in name and ":" not in name
            and all(p not in ("", ".", "..") for p in parts[1:]))


@method("model.inspect")
def model_inspect(params):
    path = param(params, "package", str)
    archive, manifest = _open_package(path)
    archive.close()
    return {"path": os.path.abspath(path), "manifest": manifest, "size_bytes": os.path.getsize(path)}


def _folder_name(name):
    clean = "".join(c if c.isalnum() or c in "-_" else "-" for c in name).strip("-").lower()
    return clean or "model"


@job("model.import")
def model_import(params, ctx):
    path = param(params, "package", str)
    models_dir = param(params, "models_dir", str)
    archive, manifest = _open_package(path)
    os.makedirs(models_dir, exist_ok=True)
    base = _folder_name(manifest.get("name") or os.path.splitext(os.path.basename(path))[0])
    target, n = os.path.join(models_dir, base), 1
    while os.path.exists(target):
        n += 1
        target = os.path.join(models_dir, "%s-%d" % (base, n))
    staging = os.path.join(models_dir, ".importing-" + uuid.uuid4().hex)
    files = manifest["files"]
    total = sum(archive.getinfo(name).file_size for name in files) or 1
    done = 0
    try:
        with archive:
            for name, expected in files.items():
                ctx.check()
                kind, rest = name.split("/", 1)
                out = os.path.join(staging, *rest.split("/")) if kind == "model" else \
                    os.path.join(staging, "tokenizer", *rest.split("/"))
                os.makedirs(os.path.dirname(out), exist_ok=True)
                h = hashlib.sha256()
                with archive.open(name) as src, open(out, "wb") as dst:
                    for block in iter(lambda: src.read(_CHUNK), b""):
                        h.update(block)
                        dst.write(block)
                        done += len(block)
                        ctx.progress(fraction=done / total)
                if h.hexdigest() != expected:
                    raise EngineError("corrupt_package", "%s does not match its manifest checksum." % name)
        with open(os.path.join(staging, "manifest.json"), "w", encoding="utf-8") as f:
            json.dump(manifest, f, indent=2)
        os.replace(staging, target)
    except BaseException:
        shutil.rmtree(staging, ignore_errors=True)
        raise
    ctx.progress(force=True, fraction=1.0)
    return {"directory": os.path.abspath(target), "tokenizer_dir": os.path.abspath(os.path.join(target, "tokenizer")),
            "manifest": manifest}


@method("model.imported")
def model_imported(params):
    root = param(params, "models_dir", str)
    models, broken = [], []
    if os.path.isdir(root):
        for name in sorted(os.listdir(root)):
            folder = os.path.abspath(os.path.join(root, name))
            if name.startswith(".") or not os.path.isdir(folder):
                continue
            try:
                manifest = _tok.read_json(os.path.join(folder, "manifest.json"))
                if not isinstance(manifest, dict):
                    raise ValueError("manifest.json is not an object")
                tokenizer = os.path.join(folder, "tokenizer")
                if not os.path.isdir(tokenizer):
                    raise ValueError("the tokenizer folder is missing")
            except (OSError, ValueError) as e:
                broken.append({"directory": folder, "reason": str(e)})
                continue
            models.append({"directory": folder, "tokenizer_dir": tokenizer, "manifest": manifest,
                           "size_bytes": sum(os.path.getsize(p) for _, p in _files_under(folder))})
    return {"root": os.path.abspath(root), "models": models, "broken": broken}


# --- outside models: devices and sessions ------------------------------------------------------

def _cpu_name():
    try:
        with open("/proc/cpuinfo", encoding="utf-8", errors="replace") as f:
            for line in f:
                if line.startswith("model name"):
                    return line.split(":", 1)[1].strip()
    except OSError:
        pass
    return platform.processor() or platform.machine() or "CPU"


@method("external.devices")
def external_devices(params):
    return {"backend_available": True, "backend_version": "stand-in %s (Python %s)" % (ENGINE_VERSION, platform.python_version()),
            "devices": [{"id": "cpu", "name": _cpu_name(), "is_gpu": False, "supports_bfloat16": False,
                         "total_bytes": _meminfo("MemTotal"), "available_bytes": _meminfo("MemAvailable")}]}


def _header(path):
    """(header dict, header bytes, payload start) of a safetensors file."""
    with open(path, "rb") as f:
        (length,) = struct.unpack("<Q", f.read(8))
        raw = f.read(length)
    if len(raw) != length:
        raise EngineError("bad_model", "%s has a truncated safetensors header." % os.path.basename(path))
    return json.loads(raw.decode("utf-8")), raw, 8 + length


class _Matrix:
    """Rows of one 2-D tensor, read from its file on demand (first MAX_DIMS components)."""

    def __init__(self, path, start, info):
        self.path, self.dtype = path, info["dtype"]
        if self.dtype not in _WIDTHS or len(info["shape"]) != 2:
            raise EngineError("bad_model", "Unsupported embedding tensor %s %s." % (self.dtype, info["shape"]))
        self.rows, self.cols = info["shape"]
        self.offset = start + info["data_offsets"][0]
        self.dims = min(MAX_DIMS, self.cols)
        self._cache = {}

    def row(self, index):
        if index not in self._cache:
            width = _WIDTHS[self.dtype]
            with open(self.path, "rb") as f:
                f.seek(self.offset + index * self.cols * width)
                raw = f.read(self.dims * width)
            if self.dtype == "F32":
                values = struct.unpack("<%df" % self.dims, raw)
            elif self.dtype == "F16":
                values = struct.unpack("<%de" % self.dims, raw)
            else:
                values = tuple(struct.unpack("<f", b"\0\0" + raw[i:i + 2])[0] for i in range(0, len(raw), 2))
            self._cache[index] = values
        return self._cache[index]


class _Vocabulary:
    def __init__(self, folder, vocab_size):
        self.pieces, self.special = {}, set()
        try:
            data = _tok.read_json(os.path.join(folder, "tokenizer.json"))
            vocab = (data.get("model") or {}).get("vocab")
            if isinstance(vocab, dict):
                self.pieces = {i: p for p, i in vocab.items() if isinstance(i, int)}
            elif isinstance(vocab, list):
                self.pieces = {i: p[0] for i, p in enumerate(vocab) if isinstance(p, list) and p}
            for added in data.get("added_tokens") or []:
                self.pieces[added["id"]] = added["content"]
                if added.get("special"):
                    self.special.add(added["id"])
        except (OSError, ValueError, KeyError, TypeError, AttributeError):
            self.pieces = {}
        self.bytes = not self.pieces
        self.size = vocab_size
        self.table = {self.text(i): i for i in self.pieces if i not in self.special and i < vocab_size}
        self.table.pop("", None)
        self.longest = max((len(p) for p in self.table), default=1)

    def text(self, token_id):
        if self.bytes:
            return bytes([token_id % 256]).decode("latin-1")
        if token_id in self.special:
            return ""
        return self.pieces.get(token_id, "").replace("\u0120", " ").replace("\u010a", "\n").replace("\u2581", " ")

    def raw(self, token_id):
        return self.pieces.get(token_id, "") if not self.bytes else self.text(token_id)

    def encode(self, text):
        if self.bytes:
            return [b % self.size for b in text.encode("utf-8")]
        ids, i = [], 0
        while i < len(text):
            for n in range(min(self.longest, len(text) - i), 0, -1):
                if text[i:i + n] in self.table:
                    ids.append(self.table[text[i:i + n]])
                    i += n
                    break
            else:
                i += 1  # a character the vocabulary cannot spell is dropped
        return ids


def _check_files(folder, files, ctx):
    """Each linked file still there at its size; small files and safetensors headers by hash."""
    for i, f in enumerate(files):
        ctx.check()
        name = f["name"]
        path = os.path.join(folder, name)
        ctx.progress(stage="weights" if name.endswith(".safetensors") else "files", file=name, completed=i, total=len(files))
        _state.update(stage="files", file=name, completed=i, total=len(files))
        expected_bytes = f.get("bytes")
        if not os.path.isfile(path) or (expected_bytes is not None and os.path.getsize(path) != expected_bytes):
            raise EngineError("source_changed", "%s changed since it was linked." % name)
        expected = (f.get("fingerprint") or "").lower()
        header_only = f.get("header_only")
        actual = hashlib.sha256(_header(path)[1]).hexdigest() if header_only else _sha256_file(path)
        if expected and actual != expected:
            raise EngineError("source_changed", "%s changed since it was linked." % name)


def _tensor_index(folder):
    """name -> (path, payload start, info) over model.safetensors or the index's shards."""
    index = os.path.join(folder, "model.safetensors.index.json")
    shards = sorted(set(_tok.read_json(index)["weight_map"].values())) if os.path.isfile(index) else ["model.safetensors"]
    found = {}
    for shard in shards:
        path = os.path.join(folder, shard)
        header, _, start = _header(path)
        for name, info in header.items():
            if name != "__metadata__":
                found[name] = (path, start, info)
    return found


@job("external.load")
def external_load(params, ctx):
    source = param(params, "source", dict)
    folder = source.get("folder") or ""
    source_id = source.get("id") or ""
    fingerprint = source.get("fingerprint") or ""
    files = source.get("files") or []
    if not os.path.isdir(folder):
        raise EngineError("not_found", "The linked folder %s is gone." % folder)
    started = time.time()
    dtype = params.get("dtype") or "float32"
    context = int(params.get("context_tokens") or 2048)
    _state.hold("external", session_id=None, source_id=source_id, source_fingerprint=fingerprint, folder=folder,
                device=params.get("device_id") or "cpu", device_name=_cpu_name(), backend="stand-in",
                state="loading", stage="files")
    try:
        _check_files(folder, files, ctx)
        config = _tok.read_json(os.path.join(folder, "config.json"))
        tensors = _tensor_index(folder)
        embed = tensors.get("model.embed_tokens.weight")
        if embed is None:
            raise EngineError("bad_model", "The model has no model.embed_tokens.weight.")
        inputs = _Matrix(*embed)
        outputs = _Matrix(*tensors["lm_head.weight"]) if "lm_head.weight" in tensors else inputs
        vocab = _Vocabulary(folder, outputs.rows)
        chat = os.path.isfile(os.path.join(folder, "chat_template.jinja"))
        try:
            chat = chat or isinstance(_tok.read_json(os.path.join(folder, "tokenizer_config.json")).get("chat_template"), str)
        except (OSError, ValueError, AttributeError):
            pass
    except BaseException:
        _state.release("external")
        raise
    hidden, heads = int(config.get("hidden_size", 0)), int(config.get("num_attention_heads", 1)) or 1
    kv, layers = int(config.get("num_key_value_heads", heads)), int(config.get("num_hidden_layers", 0))
    width = 2 if dtype in ("float16", "bfloat16") else 4
    eos = config.get("eos_token_id")
    model = {"backend": "stand-in", "backend_version": ENGINE_VERSION, "device": params.get("device_id") or "cpu",
             "device_name": _cpu_name(), "weight_dtype": _DTYPE_NAMES.get(embed[2]["dtype"], embed[2]["dtype"]),
             "compute_dtype": dtype, "cache_dtype": dtype, "context_limit": context,
             "load_seconds": round(time.time() - started, 3)}
    session = {"session_id": uuid.uuid4().hex, "source_id": source_id, "source_fingerprint": fingerprint,
               "capabilities": {"chat": bool(chat), "generate": True}, "model": model, **model}
    _state.hold("external", session_id=session["session_id"], source_id=source_id, source_fingerprint=fingerprint,
                folder=folder, device=model["device"], device_name=model["device_name"], backend="stand-in",
                weight_dtype=model["weight_dtype"], compute_dtype=dtype, cache_dtype=dtype, context_limit=context,
                context_used=0, cache_budget_bytes=2 * layers * kv * (hidden // heads) * width * context,
                cache_tensor_bytes=0, state="idle", session=session,
                weights={"inputs": inputs, "outputs": outputs, "vocab": vocab,
                         "eos": set(eos if isinstance(eos, list) else [eos] if isinstance(eos, int) else [])})
    ctx.progress(force=True, stage="ready", completed=len(files), total=len(files))
    return session


def _held(session_id=None):
    held = _state.snapshot()
    if not held or held.get("kind") != "external" or held.get("session") is None:
        return None
    if session_id is not None and held.get("session_id") != session_id:
        return None
    return held


@method("external.status")
def external_status(params):
    held = _held()
    return held["session"] if held else None


@method("external.unload")
def external_unload(params):
    session_id = (params or {}).get("session_id")
    if _held(session_id) is None:
        return {"unloaded": False}
    return {"unloaded": _state.release("external") is not None}


# --- outside models: generation ----------------------------------------------------------------

def _distribution(weights, context_ids, rng_ids):
    """(candidate ids, probabilities) for the next token after context_ids."""
    inputs, outputs = weights["inputs"], weights["outputs"]
    last = context_ids[-1] if context_ids else 0
    h = inputs.row(last % inputs.rows)
    if context_ids:  # the whole context weighs in: the mean of its rows is added to the last token's
        rows = [inputs.row(i % inputs.rows) for i in context_ids]
        h = [a + sum(column) / len(rows) for a, column in zip(h, zip(*rows))]
    if outputs.rows <= MAX_CANDIDATES:
        candidates = list(range(outputs.rows))
    else:
        candidates = sorted(set(rng_ids.sample(range(outputs.rows), MAX_CANDIDATES)) | weights["eos"])
    scale = 1.0 / max(1.0, len(h) ** 0.5)
    scores = [sum(a * b for a, b in zip(outputs.row(c), h)) * scale for c in candidates]
    top = max(scores)
    exps = [2.718281828459045 ** (s - top) for s in scores]
    total = sum(exps)
    return candidates, [e / total for e in exps]


def _render(messages):
    return "".join("%s: %s\n" % (m.get("role", "user"), m.get("content", "")) for m in messages) + "assistant: "


def _generate(params, ctx, chat):
    session_id = param(params, "session_id", str)
    held = _held(session_id)
    if held is None:
        raise EngineError("not_loaded", "No outside model is loaded under session %s." % session_id)
    weights, session = held["weights"], held["session"]
    vocab = weights["vocab"]
    options = _options(params)
    prompt = _render(param(params, "messages", list)) if chat else (params.get("prompt") or "")
    alternatives = int(params.get("alternatives") or 0)
    limit = held.get("context_limit") or 2048
    ids = vocab.encode(prompt)
    prompt_tokens = len(ids)
    rng = random.Random(options["seed"] if options["seed"] is not None else time.time_ns())
    rng_ids = random.Random(held["source_fingerprint"])
    text, tokens, stop_reason = "", [], "length"
    started = time.time()
    _state.update(state="generating", context_used=prompt_tokens)
    try:
        for _ in range(options["max_new_tokens"]):
            if ctx.cancelled:
                stop_reason = "cancelled"
                break
            if len(ids) >= limit:
                stop_reason = "context"
                break
            candidates, probs = _distribution(weights, ids, rng_ids)
            kept = {c: q for c, q in zip(candidates, _filter(probs, options)) if q > 0}
            choice = rng.choices(list(kept), weights=list(kept.values()))[0]
            raw_p = dict(zip(candidates, probs))
            if options["stop_at_eot"] and choice in weights["eos"]:
                stop_reason = "end_of_text"
                break
            ids.append(choice)
            piece = vocab.text(choice)
            text += piece
            ranked = sorted(raw_p, key=lambda c: -raw_p[c])[:alternatives]
            tokens.append({"token_id": choice, "text": piece, "raw": vocab.raw(choice), "probability": raw_p[choice],
                           "sampling_probability": kept[choice], "alternatives_status": "recorded" if alternatives else "not_requested",
                           "alternatives": [{"token_id": c, "text": vocab.text(c), "probability": raw_p[c],
                                             "sampling_probability": kept.get(c, 0.0), "survives_filter": c in kept}
                                            for c in ranked]})
            _state.update(context_used=len(ids))
            telemetry = {"context_limit": limit, "context_used": len(ids), "context_remaining": limit - len(ids),
                         "memory": {"process_working_set_bytes": None, "system_available_bytes": _meminfo("MemAvailable")}}
            ctx.progress(text=text, telemetry=telemetry)
            hit = next((s for s in options["stop"] if s in text), None)
            if hit is not None:
                text = text[:text.index(hit)]
                stop_reason = "stop_sequence"
                break
    finally:
        _state.update(state="idle")
    seconds = time.time() - started
    return {"text": text, "stop_reason": stop_reason, "prompt_tokens": prompt_tokens, "generated_tokens": len(tokens),
            "generation_seconds": seconds, "tokens": tokens, "options": options, "rendered_prompt": prompt,
            "chat_template": "role: content lines (stand-in)" if chat else "", "model": session["model"],
            "diagnostics": {"alternatives": "recorded" if alternatives else "not_requested", "tokens_recorded": len(tokens),
                            "tokens_generated": len(tokens), "attention": "unsupported", "hidden_states": "unsupported"},
            "telemetry": {"context_limit": limit, "context_used": len(ids), "context_remaining": limit - len(ids),
                          "memory": {"system_available_bytes": _meminfo("MemAvailable")}}}


@job("external.generate")
def external_generate(params, ctx):
    return _generate(params, ctx, chat=False)


@job("external.chat")
def external_chat(params, ctx):
    return _generate(params, ctx, chat=True)


# --- the built-in catalogue --------------------------------------------------------------------

_WORDS = ("the a and of to in is it that was he she they you I on for with as his her at by from this "
          "not but be had have one all we there what said so when up out if no will can my were about "
          "time day little once upon big small happy sad dog cat tree house boy girl friend play saw").split()

_CATALOGUE = [
    {"model_id": "standin-tiny-llama", "name": "Stand-in tiny Llama", "repo": "torbetec-standin/tiny-llama",
     "family_label": "Llama", "model_type": "llama", "chat": False, "good_first_model": True,
     "summary": {"en": "A tiny Llama-layout model with random weights, built by the stand-in engine. It shows the "
                       "download, link and load steps; its text is not meaningful.",
                 "de": "Ein winziges Modell im Llama-Aufbau mit Zufallsgewichten, vom Ersatz-Engine erzeugt. Es "
                       "zeigt Herunterladen, Verknüpfen und Laden; sein Text ist bedeutungslos.",
                 "ro": "Un model minuscul cu structură Llama și ponderi aleatoare, creat de motorul înlocuitor. "
                       "Arată descărcarea, legarea și încărcarea; textul lui nu are sens."}},
    {"model_id": "standin-tiny-qwen2-chat", "name": "Stand-in tiny Qwen2 chat", "repo": "torbetec-standin/tiny-qwen2-chat",
     "family_label": "Qwen2", "model_type": "qwen2", "chat": True, "good_first_model": False,
     "summary": {"en": "A tiny Qwen2-layout model with a chat template and random weights, built by the stand-in engine.",
                 "de": "Ein winziges Modell im Qwen2-Aufbau mit Chatvorlage und Zufallsgewichten, vom Ersatz-Engine erzeugt.",
                 "ro": "Un model minuscul cu structură Qwen2, cu șablon de chat și ponderi aleatoare, creat de motorul înlocuitor."}},
]
_SHAPE = {"hidden_size": 16, "intermediate_size": 32, "num_hidden_layers": 2, "num_attention_heads": 4,
          "num_key_value_heads": 2, "max_position_embeddings": 512}


def _write_safetensors(path, tensors, rng):
    header, offset = {}, 0
    for name, shape in tensors:
        count = 1
        for d in shape:
            count *= d
        header[name] = {"dtype": "F32", "shape": list(shape), "data_offsets": [offset, offset + 4 * count]}
        offset += 4 * count
    raw = json.dumps(header, separators=(",", ":")).encode("utf-8")
    raw += b" " * (-len(raw) % 8)
    with open(path, "wb") as f:
        f.write(struct.pack("<Q", len(raw)))
        f.write(raw)
        for name, shape in tensors:
            count = header[name]["data_offsets"][1] // 4 - header[name]["data_offsets"][0] // 4
            if name.endswith("norm.weight"):
                values = [1.0] * count
            else:
                values = [rng.gauss(0.0, 0.5) for _ in range(count)]
            f.write(struct.pack("<%df" % count, *values))


def _build_source(entry, folder):
    """Writes the entry's files into folder (deterministic: the weights' seed is the model id)."""
    tmp = folder + ".tmp"
    shutil.rmtree(tmp, ignore_errors=True)
    os.makedirs(tmp)
    specials = ["<unk>", "<s>", "</s>"] + (["<|im_start|>", "<|im_end|>"] if entry["chat"] else [])
    pieces = ["\u2581" + w for w in _WORDS] + [chr(c) for c in range(33, 127)] + ["\u2581", "\n"]
    vocab = {p: i for i, p in enumerate(pieces, start=len(specials))}
    size = len(specials) + len(pieces)
    eos = specials.index("<|im_end|>") if entry["chat"] else 2
    config = dict(_SHAPE, architectures=["Qwen2ForCausalLM" if entry["chat"] else "LlamaForCausalLM"],
                  model_type=entry["model_type"], vocab_size=size, tie_word_embeddings=True, rms_norm_eps=1e-6,
                  bos_token_id=1, eos_token_id=eos, torch_dtype="float32", _name_or_path=entry["repo"])
    if entry["model_type"] == "qwen2":
        config["use_sliding_window"] = False
    tokenizer = {"version": "1.0", "added_tokens": [{"id": i, "content": t, "special": True} for i, t in enumerate(specials)],
                 "pre_tokenizer": {"type": "Metaspace", "replacement": "\u2581"}, "decoder": {"type": "Metaspace", "replacement": "\u2581"},
                 "model": {"type": "BPE", "vocab": vocab, "merges": [], "unk_token": "<unk>"}}
    tokenizer_config = {"bos_token": "<s>", "eos_token": specials[eos], "unk_token": "<unk>", "model_max_length": 512}
    if entry["chat"]:
        tokenizer_config["chat_template"] = ("{% for m in messages %}<|im_start|>{{ m['role'] }}\n{{ m['content'] }}<|im_end|>\n"
                                             "{% endfor %}{% if add_generation_prompt %}<|im_start|>assistant\n{% endif %}")
    for name, value in (("config.json", config), ("tokenizer.json", tokenizer), ("tokenizer_config.json", tokenizer_config),
                        ("generation_config.json", {"bos_token_id": 1, "eos_token_id": eos})):
        with open(os.path.join(tmp, name), "w", encoding="utf-8") as f:
            json.dump(value, f, indent=2, ensure_ascii=False)
    h, inter = _SHAPE["hidden_size"], _SHAPE["intermediate_size"]
    kv_out = h // _SHAPE["num_attention_heads"] * _SHAPE["num_key_value_heads"]
    tensors = [("model.embed_tokens.weight", (size, h)), ("model.norm.weight", (h,))]
    for layer in range(_SHAPE["num_hidden_layers"]):
        p = "model.layers.%d." % layer
        tensors += [(p + "input_layernorm.weight", (h,)), (p + "post_attention_layernorm.weight", (h,)),
                    (p + "self_attn.q_proj.weight", (h, h)), (p + "self_attn.k_proj.weight", (kv_out, h)),
                    (p + "self_attn.v_proj.weight", (kv_out, h)), (p + "self_attn.o_proj.weight", (h, h)),
                    (p + "mlp.gate_proj.weight", (inter, h)), (p + "mlp.up_proj.weight", (inter, h)),
                    (p + "mlp.down_proj.weight", (h, inter))]
        if entry["model_type"] == "qwen2":
            tensors += [(p + "self_attn.q_proj.bias", (h,)), (p + "self_attn.k_proj.bias", (kv_out,)),
                        (p + "self_attn.v_proj.bias", (kv_out,))]
    _write_safetensors(os.path.join(tmp, "model.safetensors"), sorted(tensors), random.Random(entry["model_id"]))
    with open(os.path.join(tmp, "README.md"), "w", encoding="utf-8") as f:
        f.write("# %s\n\n%s\n\nLicence: MIT.\n" % (entry["name"], entry["summary"]["en"]))
    shutil.rmtree(folder, ignore_errors=True)
    os.replace(tmp, folder)


def _source(root, entry):
    folder = os.path.join(root, ".source", entry["model_id"])
    if not os.path.isfile(os.path.join(folder, "README.md")):
        os.makedirs(os.path.dirname(folder), exist_ok=True)
        _build_source(entry, folder)
    return folder


def _listing_entry(root, entry):
    source = _source(root, entry)
    files = [{"name": n, "size_bytes": os.path.getsize(p), "sha256": _sha256_file(p)} for n, p in _files_under(source)]
    config = _tok.read_json(os.path.join(source, "config.json"))
    target = os.path.join(root, entry["model_id"])
    present = 0
    complete = True
    for f in files:
        path = os.path.join(target, f["name"])
        if os.path.isfile(path) and os.path.getsize(path) == f["size_bytes"]:
            present += f["size_bytes"]
        else:
            complete = False
            if os.path.isfile(path + ".part"):
                present += os.path.getsize(path + ".part")
    revision = hashlib.sha1("".join(f["sha256"] for f in files).encode("ascii")).hexdigest()
    return {"model_id": entry["model_id"], "name": entry["name"], "repo": entry["repo"], "revision": revision,
            "family_label": entry["family_label"], "layers": config["num_hidden_layers"],
            "heads": config["num_attention_heads"], "kv_heads": config["num_key_value_heads"],
            "licence": "MIT", "licence_url": "https://opensource.org/license/mit",
            "card_url": "file:///" + os.path.abspath(os.path.join(source, "README.md")).lstrip("/").replace(os.sep, "/"),
            "source_url": "file:///" + os.path.abspath(source).lstrip("/").replace(os.sep, "/"),
            "summary": entry["summary"], "good_first_model": entry["good_first_model"], "chat_template": entry["chat"],
            "size_bytes": sum(f["size_bytes"] for f in files), "folder_name": entry["model_id"], "files": files,
            "downloaded": complete, "partial_bytes": 0 if complete else present, "source": source}


@method("external.catalog_list")
def external_catalog_list(params):
    root = param(params, "root", str)
    os.makedirs(root, exist_ok=True)
    models = [_listing_entry(root, e) for e in _CATALOGUE]
    for m in models:
        del m["source"]
    return {"models": models, "free_bytes": shutil.disk_usage(root).free}


@job("external.catalog_download")
def external_catalog_download(params, ctx):
    root = param(params, "root", str)
    wanted = param(params, "model_id", str)
    entry = next((e for e in _CATALOGUE if wanted in (e["model_id"], e["repo"])), None)
    if entry is None:
        raise EngineError("not_found", "The catalogue has no model %s." % wanted)
    os.makedirs(root, exist_ok=True)
    listed = _listing_entry(root, entry)
    target = os.path.join(root, params.get("folder") or listed["folder_name"])
    os.makedirs(target, exist_ok=True)
    total = listed["size_bytes"]
    done = 0
    for f in listed["files"]:
        ctx.check()
        path = os.path.join(target, f["name"])
        # A file already there is kept only when it matches its pinned size and hash.
        if os.path.isfile(path) and os.path.getsize(path) == f["size_bytes"] and _sha256_file(path) == f["sha256"]:
            done += f["size_bytes"]
            continue
        part = path + ".part"
        with open(os.path.join(listed["source"], f["name"]), "rb") as src, open(part, "ab") as dst:
            src.seek(dst.tell())
            done += dst.tell()
            for block in iter(lambda: src.read(_CHUNK), b""):
                ctx.check()
                dst.write(block)
                done += len(block)
                ctx.progress(downloaded_bytes=done, total_bytes=total, phase="download", file=f["name"])
        if _sha256_file(part) != f["sha256"]:
            os.remove(part)
            raise EngineError("checksum_mismatch", "%s did not match its pinned SHA-256." % f["name"])
        os.replace(part, path)
    ctx.progress(force=True, downloaded_bytes=done, total_bytes=total, phase="download-commit")
    return {"folder": os.path.abspath(target), "model_id": entry["model_id"], "size_bytes": total}

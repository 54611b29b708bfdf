"""Stand-in engine methods for Trace and the Explorer window (the real engine runs the PyTorch
model and reads its activations; this stand-in's model is the count-based n-gram of _ngram.py):
trace.capture/token/layer/attention/sample/release, trace.explorer/learning/brain,
trace.generation (job), trace.generation_plan/generation_detail, external.explorer_capture/
detail/sample and external.brain_* over the loaded external session.

What a "pass" is here. The vectors live in the vocabulary's space (one number per token id):
    token embedding     one-hot of the token id ("which token")
    position embedding  a small sinusoid over the first 16 ids ("where it sits")
    block l's output    the model's next-token distribution from the last min(l+1, order-1)
                        tokens up to this position, plus the position embedding
So block 0 turns the token into what follows it (the feed-forward half: it reads only its own
position) and block l >= 1 adds what the token l places back changes (the attention half: it
reads another position). Blocks past the model's order add nothing. A head's attention over the
positions is a softmax that favours the distance its block reads (sharper for higher heads) and
tokens the model has seen often as a context.

External sessions (no weights the stand-in can run): the model is a cache model, an n-gram of
order 3 counted from the text it is given, over the vocabulary external.load read from the
linked folder (models._Vocabulary); layers and heads come from its config.json.
External brain recordings are JSON files <store_root>/<recording_id>.json.
"""

import math
import os
import random
import threading
import time
import uuid

from ..core import method, job, param, EngineError, BadParams
from . import _ngram, _tok, _state
from .sampling import _filter as _sampler, _options

SHOWN = 8
MAX_ROUNDS = 64

_lock = threading.Lock()
_passes = {}        # snapshot_id -> Pass
_recordings = {}    # recording_id -> local generation recording
_models = {}        # checkpoint_dir -> (mtime, Model)


# --- vectors: x[w] = c + d.get(w, 0) over `size` ids -------------------------------------

class Vec:
    __slots__ = ("c", "d", "size")

    def __init__(self, c, d, size):
        self.c, self.d, self.size = c, d, size

    def __add__(self, o):
        return Vec(self.c + o.c, {k: self.d.get(k, 0.0) + o.d.get(k, 0.0) for k in set(self.d) | set(o.d)}, self.size)

    def __sub__(self, o):
        return Vec(self.c - o.c, {k: self.d.get(k, 0.0) - o.d.get(k, 0.0) for k in set(self.d) | set(o.d)}, self.size)

    def dot(self, o):
        both = sum(v * o.d[k] for k, v in self.d.items() if k in o.d)
        return self.size * self.c * o.c + self.c * sum(o.d.values()) + o.c * sum(self.d.values()) + both

    def norm(self):
        return math.sqrt(max(0.0, self.dot(self)))

    def at(self, k):
        return self.c + self.d.get(k, 0.0)

    def wire(self):
        shown = min(SHOWN, self.size)
        present = [self.c + v for v in self.d.values()]
        if len(self.d) < self.size:
            present.append(self.c)
        return {"dimensions": self.size, "shown": shown, "values": [self.at(k) for k in range(shown)],
                "norm": self.norm(), "mean": self.c + sum(self.d.values()) / self.size,
                "min": min(present), "max": max(present)}


def _cos_distance(a, b):
    na, nb = a.norm(), b.norm()
    return 0.0 if na == 0 or nb == 0 else 1.0 - a.dot(b) / (na * nb)


def _softmax(scores):
    top = max(scores)
    e = [math.exp(s - top) for s in scores]
    total = sum(e)
    return [v / total for v in e]


# --- models ------------------------------------------------------------------------------

class Model:
    """An n-gram with its text side and the shape the checkpoint (or config) declares."""

    def __init__(self, ngram, piece, encode, n_layer, n_head, block_size, eot_id=None, info=None):
        self.ngram, self.piece, self.encode = ngram, piece, encode
        self.n_layer, self.n_head, self.block_size = max(1, n_layer), max(1, n_head), max(1, block_size)
        self.eot_id, self.info = eot_id, info or {}
        self.vocab = ngram.vocab_size

    def dist(self, context, k=None):
        """Next-token distribution from the last k tokens of context (k capped by the order)."""
        ng = self.ngram
        k = ng.order - 1 if k is None else min(k, ng.order - 1)
        context = list(context)[-k:] if k > 0 else []
        c, d = 1.0 / self.vocab, {}
        for n in range(ng.order):
            if n > len(context):
                break
            h = tuple(context[len(context) - n:]) if n else ()
            total = ng.totals[n].get(h)
            if total is None:
                break
            scale = total[1] / (total[0] + total[1])
            c *= scale
            d = {w: v * scale for w, v in d.items()}
            for w, seen in ng.counts[n][h].items():
                d[w] = d.get(w, 0.0) + seen / (total[0] + total[1])
        return Vec(c, d, self.vocab)

    def dense(self, context):
        return self.ngram.distribution(list(context)[-(self.ngram.order - 1):] if self.ngram.order > 1 else [])

    def seen_as_context(self, token):
        total = self.ngram.totals[1].get((token,)) if self.ngram.order > 1 else None
        return total[0] if total else 0


def _local_model(checkpoint_dir, tokenizer_dir):
    path = os.path.join(checkpoint_dir, _ngram.MODEL_FILE)
    try:
        mtime = os.path.getmtime(path)
    except OSError:
        raise EngineError("not_a_checkpoint", "%s holds no model file (%s)" % (checkpoint_dir, _ngram.MODEL_FILE))
    key = os.path.abspath(checkpoint_dir)
    with _lock:
        cached = _models.get(key)
    if cached and cached[0] == mtime:
        return cached[1]
    try:
        trainer = _tok.read_json(os.path.join(checkpoint_dir, "trainer.json"))
    except (OSError, ValueError):
        trainer = {}
    config = (trainer.get("settings") or {}).get("model") or {}
    tokenizer_dir = tokenizer_dir or trainer.get("tokenizer_dir") or ""
    try:
        tokenizer = _tok.load_tokenizer(tokenizer_dir)
    except (OSError, ValueError, KeyError) as e:
        raise EngineError("tokenizer_unreadable", "the tokenizer at %r could not be read: %s" % (tokenizer_dir, e))
    ngram = _ngram.NGramModel.load(checkpoint_dir)
    info = {"checkpoint_dir": key, "tokenizer_dir": os.path.abspath(tokenizer_dir), "step": trainer.get("step", 0),
            "run_id": trainer.get("run_id", ""), "parameters": ngram.entries, "block_size": config.get("block_size", 256),
            "vocab_size": ngram.vocab_size, "n_layer": config.get("n_layer", ngram.order - 1),
            "n_head": config.get("n_head", 1), "n_embd": ngram.vocab_size, "tokenizer_kind": tokenizer.kind,
            "tokenizer_id": tokenizer.info.get("tokenizer_id", ""),
            "tokenizer_verified": tokenizer.info.get("tokenizer_id", "") == trainer.get("tokenizer_id", ""),
            "dtype": "float64"}
    model = Model(ngram, tokenizer.piece, tokenizer.encode, info["n_layer"], info["n_head"], info["block_size"],
                  tokenizer.eot_id, info)
    with _lock:
        _models[key] = (mtime, model)
    return model


def _session(session_id):
    held = _state.snapshot()
    if not held or held.get("kind") != "external" or held.get("session_id") != session_id:
        raise EngineError("not_loaded", "no external model is loaded under session %r" % session_id)
    return held


def _cache_model(side, ids):
    """The external stand-in's model for one text: an order-3 n-gram counted from that text."""
    size, piece, encode, layers, heads, block = side
    ngram = _ngram.NGramModel(3, size)
    ngram.add(ids)
    return Model(ngram, piece, encode, layers, heads, block)


# --- one pass ------------------------------------------------------------------------------

def _position_embedding(i, size):
    return Vec(0.0, {j: 0.05 * math.sin((i + 1) * (j + 1) * 0.7) for j in range(min(16, size))}, size)


class Pass:
    def __init__(self, model, ids, text="", truncated=False, snapshot_id=None):
        self.model, self.ids, self.text, self.truncated = model, list(ids), text, truncated
        self.snapshot_id = snapshot_id or uuid.uuid4().hex
        self.created = time.time()
        size, L = model.vocab, model.n_layer
        self.token = [Vec(0.0, {t: 1.0}, size) for t in self.ids]
        self.pos = [_position_embedding(i, size) for i in range(len(self.ids))]
        # states[l][i]: what enters block l at position i (states[L] leaves the last block)
        dists = {}

        def dist(i, k):
            k = min(k, i + 1, model.ngram.order - 1)
            if (i, k) not in dists:
                dists[(i, k)] = model.dist(self.ids[:i + 1], k)
            return dists[(i, k)]
        self.states = [[self.token[i] + self.pos[i] for i in range(len(self.ids))]]
        self.attn, self.mlp = [], []
        for layer in range(L):
            after, attn, mlp = [], [], []
            for i in range(len(self.ids)):
                now = dist(i, layer + 1)
                if layer == 0:
                    mlp.append(now - self.token[i])
                    attn.append(Vec(0.0, {}, size))
                else:
                    attn.append(now - dist(i, layer))
                    mlp.append(Vec(0.0, {}, size))
                after.append(now + self.pos[i])
            self.states.append(after)
            self.attn.append(attn)
            self.mlp.append(mlp)

    @property
    def count(self):
        return len(self.ids)

    def held_bytes(self):
        entries = sum(len(v.d) + 1 for layer in self.states for v in layer)
        entries += sum(len(v.d) + 1 for layer in self.attn + self.mlp for v in layer)
        return 16 * entries + 8 * len(self.ids)

    def tokens(self):
        return [{"position": i, "token_id": t, "text": self.model.piece(t)} for i, t in enumerate(self.ids)]

    def overview(self, layer):
        before, after = self.states[layer], self.states[layer + 1]
        change = [after[i] - before[i] for i in range(self.count)]
        rel = [change[i].norm() / before[i].norm() if before[i].norm() else 0.0 for i in range(self.count)]
        return {"index": layer,
                "before_norm": [v.norm() for v in before], "after_norm": [v.norm() for v in after],
                "change_norm": [v.norm() for v in change],
                "attention_share": [v.norm() for v in self.attn[layer]],
                "mlp_share": [v.norm() for v in self.mlp[layer]],
                "relative_change": rel,
                "neighbour_change": [0.0] + [_cos_distance(after[i], after[i - 1]) for i in range(1, self.count)]}

    def attention(self, layer, head, position):
        """Weights over positions 0..position, as a list."""
        model = self.model
        sharp = 1.0 + head
        scores = [-abs((position - j) - layer) * sharp + 0.5 * math.log1p(model.seen_as_context(self.ids[j]))
                  for j in range(position + 1)]
        return _softmax(scores)

    def snapshot(self):
        info = dict(self.model.info)
        return {"snapshot_id": self.snapshot_id, "text": self.text, "tokens": self.tokens(),
                "token_count": self.count, "truncated": self.truncated,
                "layers": [self.overview(l) for l in range(self.model.n_layer)],
                "layer_count": self.model.n_layer, "n_head": self.model.n_head, "n_embd": self.model.vocab,
                "step": info.get("step", 0), "dtype": "float64", "device": "cpu",
                "held_bytes": self.held_bytes(), "model": info or None, "held": _held()}


def _held():
    with _lock:
        passes = list(_passes.values())
    return [{"snapshot_id": p.snapshot_id, "step": p.model.info.get("step", 0), "token_count": p.count,
             "checkpoint_dir": p.model.info.get("checkpoint_dir", "")} for p in passes]


def _pass(snapshot_id):
    with _lock:
        found = _passes.get(snapshot_id)
    if found is None:
        raise EngineError("unknown_snapshot", "no recording %r is held; record the pass again" % snapshot_id)
    return found


def _position(p, params):
    position = param(params, "position", int, p.count - 1)
    if p.count == 0 or not 0 <= position < p.count:
        raise BadParams("position %s is outside the %d recorded tokens" % (position, p.count))
    return position


def _layer(p, params):
    layer = param(params, "layer", int)
    if not 0 <= layer < p.model.n_layer:
        raise BadParams("layer %d is outside the %d blocks" % (layer, p.model.n_layer))
    return layer


def _head(p, params, name="head"):
    head = param(params, name, int)
    if not 0 <= head < p.model.n_head:
        raise BadParams("head %d is outside the %d heads" % (head, p.model.n_head))
    return head


def _weights(p, layer, head, position):
    weights = p.attention(layer, head, position)
    rows = [{"position": j, "token_id": p.ids[j], "text": p.model.piece(p.ids[j]), "weight": w}
            for j, w in enumerate(weights)]
    return sorted(rows, key=lambda r: -r["weight"])


def _capture(model, text, keep=(), snapshot_id=None):
    ids = model.encode(text)
    truncated = len(ids) > model.block_size
    p = Pass(model, ids[-model.block_size:], text, truncated, snapshot_id)
    with _lock:
        for sid in [s for s in _passes if s not in keep]:
            del _passes[sid]
        _passes[p.snapshot_id] = p
    return p


# --- sampling ------------------------------------------------------------------------------

def _filter(probs, options):
    """(sampling probabilities of the tokens left in play, how many) under sampling.py's filter."""
    sampled = _sampler(probs, _options({"options": options}))
    kept = {w: q for w, q in enumerate(sampled) if q > 0}
    return kept, len(kept)


def _sampling(model, context, options, candidates, snapshot_id="", position=0):
    probs = model.dense(context)
    sampled, in_play = _filter(probs, options)
    top = sorted(range(len(probs)), key=lambda w: -probs[w])[:max(1, candidates)]
    return {"snapshot_id": snapshot_id, "position": position,
            "candidates": [{"token_id": w, "text": model.piece(w), "model_probability": probs[w],
                            "sampling_probability": sampled.get(w, 0.0),
                            "logit": math.log(probs[w]) if probs[w] > 0 else -1e30,
                            "survives_filter": w in sampled} for w in top],
            "options": options or {}, "removed_by_filter": len(probs) - in_play, "in_play": in_play,
            "vocab_size": len(probs), "greedy_token_id": top[0]}


def _top(model, probs, n=5):
    return [{"token_id": w, "text": model.piece(w), "probability": probs[w]}
            for w in sorted(range(len(probs)), key=lambda w: -probs[w])[:n]]


# --- trace.* -------------------------------------------------------------------------------

@method("trace.capture")
def trace_capture(params):
    model = _local_model(param(params, "checkpoint_dir", str), param(params, "tokenizer_dir", str, ""))
    keep = set(param(params, "keep", list, []))
    return _capture(model, param(params, "text", str), keep).snapshot()


@method("trace.token")
def trace_token(params):
    p = _pass(param(params, "snapshot_id", str))
    i = _position(p, params)
    return {"position": i, "token_id": p.ids[i], "text": p.model.piece(p.ids[i]),
            "token_embedding": p.token[i].wire(), "position_embedding": p.pos[i].wire(),
            "combined": p.states[0][i].wire()}


@method("trace.layer")
def trace_layer(params):
    p = _pass(param(params, "snapshot_id", str))
    layer, i = _layer(p, params), _position(p, params)
    before, after = p.states[layer][i], p.states[layer + 1][i]
    difference = after - before
    return {"layer": layer, "position": i, "token_id": p.ids[i], "before": before.wire(), "after": after.wire(),
            "difference": difference.wire(), "attention_contribution": p.attn[layer][i].wire(),
            "mlp_contribution": p.mlp[layer][i].wire(),
            "relative_change": difference.norm() / before.norm() if before.norm() else 0.0}


@method("trace.attention")
def trace_attention(params):
    p = _pass(param(params, "snapshot_id", str))
    layer, head, i = _layer(p, params), _head(p, params), _position(p, params)
    rows = _weights(p, layer, head, i)
    return {"layer": layer, "head": head, "head_count": p.model.n_head, "position": i, "token_id": p.ids[i],
            "text": p.model.piece(p.ids[i]), "attends_to": rows, "forbidden_from": i + 1, "token_count": p.count,
            "strongest": rows[0] if rows else None,
            "effective_positions": 1.0 / sum(r["weight"] ** 2 for r in rows) if rows else 0.0}


@method("trace.sample")
def trace_sample(params):
    p = _pass(param(params, "snapshot_id", str))
    candidates = param(params, "candidates", int, 12)
    return _sampling(p.model, p.ids, param(params, "options", dict, {}), candidates, p.snapshot_id,
                     max(0, p.count - 1))


@method("trace.release")
def trace_release(params):
    wanted = param(params, "snapshot_id", str, None)
    with _lock:
        gone = [s for s in list(_passes) if wanted is None or s == wanted]
        for s in gone:
            del _passes[s]
    return {"released": gone}


def _explorer(p, params):
    layer, head = _layer(p, params), _head(p, params)
    rows = param(params, "max_rows", int, p.count)
    overview = p.overview(layer)
    return {"snapshot_id": p.snapshot_id, "layer": layer, "head": head, "layer_count": p.model.n_layer,
            "n_head": p.model.n_head, "tokens": p.tokens(),
            "rows": [{"position": i, "token": p.model.piece(p.ids[i]),
                      "relative_change": overview["relative_change"][i],
                      "neighbour_change": overview["neighbour_change"][i],
                      "attention_share": overview["attention_share"][i], "mlp_share": overview["mlp_share"][i],
                      "attention": p.attention(layer, head, i)}
                     for i in range(max(0, p.count - max(0, rows)), p.count)]}


@method("trace.explorer")
def trace_explorer(params):
    return _explorer(_pass(param(params, "snapshot_id", str)), params)


@method("trace.learning")
def trace_learning(params):
    p = _pass(param(params, "snapshot_id", str))
    experiment = param(params, "experiment", str)
    i, layer, head = _position(p, params), _layer(p, params), _head(p, params)
    model, token = p.model, p.ids[i]
    if experiment == "embeddings":
        # The tokens whose "what follows" rows point the same way as this token's.
        mine = model.dist([token], 1)
        others = [(w, _cos_distance(mine, model.dist([w], 1))) for (w,) in list(model.ngram.totals[1])[:2000]
                  if w != token] if model.ngram.order > 1 else []
        others.sort(key=lambda x: x[1])
        return {"experiment": experiment, "position": i, "token_id": token, "text": model.piece(token),
                "neighbours": [{"token_id": w, "text": model.piece(w), "similarity": 1.0 - d} for w, d in others[:10]]}
    if experiment == "ablation":
        # Without this block's contribution the prediction has one token of context less.
        full = model.dense(p.ids[:i + 1])
        k = min(layer, model.ngram.order - 1)
        cut = model.ngram.distribution(p.ids[max(0, i + 1 - k):i + 1] if k else [])
        kl = sum(a * math.log(a / b) for a, b in zip(full, cut) if a > 0 and b > 0)
        return {"experiment": experiment, "position": i, "layer": layer, "head": head,
                "before": _top(model, full), "after": _top(model, cut), "kl_divergence": kl,
                "changed": _top(model, full, 1)[0]["token_id"] != _top(model, cut, 1)[0]["token_id"]}
    raise BadParams("unknown experiment %r" % experiment)


@method("trace.brain")
def trace_brain(params):
    ids = param(params, "snapshot_ids", list)
    if len(ids) != 2:
        raise BadParams("snapshot_ids must name two recordings")
    passes = [_pass(s) for s in ids]
    head = param(params, "head", int)
    sides = []
    for p in passes:
        h = min(max(0, head), p.model.n_head - 1)
        last = p.count - 1
        sides.append({"snapshot_id": p.snapshot_id, "text": p.text, "tokens": p.tokens(),
                      "layers": [{"layer": l, "relative_change": p.overview(l)["relative_change"],
                                  "attention_last": p.attention(l, h, last) if last >= 0 else []}
                                 for l in range(p.model.n_layer)],
                      "prediction": _top(p.model, p.model.dense(p.ids))})
    a, b = passes
    layers = min(a.model.n_layer, b.model.n_layer)
    divergence = [_cos_distance(a.states[l + 1][-1], b.states[l + 1][-1]) if a.count and b.count else 0.0
                  for l in range(layers)]
    return {"head": head, "snapshots": sides, "divergence": divergence}


# --- generation recordings (local: in memory; external: files in store_root) -------------

def _record(model, prompts, options, ctx, kind, extra=None):
    options = options or {}
    rounds = max(1, min(MAX_ROUNDS, int(options.get("max_new_tokens") or 16)))
    seed = options.get("seed")
    scenes = []
    for side, prompt in enumerate(prompts):
        ids = model.encode(prompt)[-model.block_size:]
        start, rng = len(ids), random.Random(seed if seed is not None else 1337)
        made = []
        for r in range(rounds):
            ctx.check()
            probs = model.dense(ids)
            sampled, in_play = _filter(probs, options)
            pick = rng.random()
            chosen = None
            for w, q in sorted(sampled.items(), key=lambda x: -x[1]):
                pick -= q
                chosen = w
                if pick <= 0:
                    break
            made.append({"round": r, "position": len(ids) - 1, "token_id": chosen, "text": model.piece(chosen),
                         "probability": probs[chosen], "sampling_probability": sampled[chosen], "in_play": in_play,
                         "top": _top(model, probs)})
            ids.append(chosen)
            ctx.progress(kind="generation", side=side, round=r + 1, rounds=rounds)
            if options.get("stop_at_eot", True) and model.eot_id is not None and chosen == model.eot_id:
                break
        scenes.append({"prompt": prompt, "prompt_tokens": start, "ids": ids,
                       "pieces": [model.piece(t) for t in ids],
                       "text": "".join(m["text"] for m in made), "rounds": made})
    recording = {"recording_id": uuid.uuid4().hex, "kind": kind, "created_utc": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime()),
                 "prompts": list(prompts), "options": options, "n_layer": model.n_layer, "n_head": model.n_head,
                 "vocab_size": model.vocab, "scenes": scenes}
    recording.update(extra or {})
    return recording


def _runs(recording, head=0):
    """The two lanes as a version-2 brain recording lays them out (what BrainReplayFile checks):
    per lane the prompt, the scene (tokens, and per state - the embedding, then each block - the
    size of every position's numbers) and the rounds."""
    runs = []
    for scene in recording["scenes"]:
        p = _round_pass(recording, scene, len(scene["rounds"]))
        p.ids, tokens = p.ids[-2048:], scene["pieces"][-2048:]
        states = [[v.norm() for v in layer[-len(tokens):]] for layer in p.states]
        states = states[:max(2, 300000 // (8 * max(1, len(tokens))))]
        runs.append({"prompt": scene["prompt"], "rounds": scene["rounds"],
                     "scene": {"block": "%d-gram counts, %d block(s) x %d head(s)" % (
                         p.model.ngram.order, recording["n_layer"], recording["n_head"]),
                               "tokens": tokens, "states": states, "prompt_tokens": scene["prompt_tokens"]}})
    return {"version": 2, "recording_id": recording["recording_id"], "head": head, "runs": runs}


def _scene(recording, params):
    """The scene named by "scene" (external.brain_*) or "side" (trace.generation_detail)."""
    scene = param(params, "scene", int, param(params, "side", int, 0))
    if not 0 <= scene < len(recording["scenes"]):
        raise BadParams("scene %d is not in the recording" % scene)
    return scene, recording["scenes"][scene]


def _round(scene, params):
    r = param(params, "round", int)
    if not 0 <= r < len(scene["rounds"]):
        raise BadParams("round %d is not in the recording" % r)
    return r


def _scene_model(recording, scene):
    if recording["kind"] == "local":
        return _local_model(recording["checkpoint_dir"], recording["tokenizer_dir"])
    pieces = scene["pieces"]
    ids = scene["ids"][:scene["prompt_tokens"]]
    ngram = _ngram.NGramModel(3, recording["vocab_size"])
    ngram.add(ids)
    table = dict(zip(scene["ids"], pieces))
    return Model(ngram, lambda t: table.get(t, ""), lambda text: [], recording["n_layer"], recording["n_head"],
                 recording.get("block_size", 512))


def _round_pass(recording, scene, r):
    """The pass over the context the round chose its token from."""
    model = _scene_model(recording, scene)
    return Pass(model, scene["ids"][:scene["prompt_tokens"] + r], snapshot_id="%s-%d" % (recording["recording_id"], r))


def _detail(recording, params):
    s, scene = _scene(recording, params)
    r = _round(scene, params)
    p = _round_pass(recording, scene, r)
    layer, head = _layer(p, params), _head(p, params)
    i = _position(p, params)
    overview = p.overview(layer)
    return {"recording_id": recording["recording_id"], "scene": s, "round": r, "layer": layer, "head": head,
            "position": i, "token": p.model.piece(p.ids[i]), "attention": _weights(p, layer, head, i),
            "relative_change": overview["relative_change"][i], "attention_share": overview["attention_share"][i],
            "mlp_share": overview["mlp_share"][i], "chosen": scene["rounds"][r]}


def _plan(model, prompts):
    counted = [len(model.encode(t)) for t in prompts]
    return {"supported": True, "not_loaded": False,
            "prompts": [{"text": t, "tokens": n, "truncated": n > model.block_size} for t, n in zip(prompts, counted)],
            "n_layer": model.n_layer, "n_head": model.n_head, "block_size": model.block_size,
            "vocab_size": model.vocab, "max_rounds": MAX_ROUNDS,
            "estimated_bytes": sum(min(n, model.block_size) + MAX_ROUNDS for n in counted) * 64 * model.n_layer}


def _prompts(params):
    prompts = params.get("prompts")
    if not isinstance(prompts, list) or len(prompts) != 2 or not all(isinstance(t, str) for t in prompts):
        raise BadParams("prompts must be two texts")
    return prompts


def _local_params(params):
    return params.get("checkpoint_dir") or "", params.get("tokenizer_dir") or ""


@method("trace.generation_plan")
def trace_generation_plan(params):
    return _plan(_local_model(*_local_params(params)), _prompts(params))


def _check_generation(params):
    _prompts(params)
    _local_model(*_local_params(params))


@job("trace.generation", check=_check_generation)
def trace_generation(params, ctx):
    checkpoint_dir, tokenizer_dir = _local_params(params)
    model = _local_model(checkpoint_dir, tokenizer_dir)
    recording = _record(model, _prompts(params), params.get("options"), ctx, "local",
                        {"checkpoint_dir": checkpoint_dir, "tokenizer_dir": tokenizer_dir})
    with _lock:
        _recordings.clear()  # one local recording at a time, as the window holds one
        _recordings[recording["recording_id"]] = recording
    return dict(recording, **_runs(recording))


@method("trace.generation_detail")
def trace_generation_detail(params):
    with _lock:
        recording = _recordings.get(param(params, "recording_id", str))
    if recording is None:
        raise EngineError("unknown_recording", "that generation recording is no longer held")
    return _detail(recording, params)


# --- external.* ----------------------------------------------------------------------------

def _external_side(session):
    """(vocab_size, piece, encode, n_layer, n_head, block_size) of the loaded session: its
    vocabulary as external.load read it, the shape from its config.json."""
    try:
        config = _tok.read_json(os.path.join(session["folder"], "config.json"))
    except (OSError, ValueError):
        config = {}
    vocab = session["weights"]["vocab"]
    return (vocab.size, vocab.text, vocab.encode, config.get("num_hidden_layers") or 2,
            config.get("num_attention_heads") or 2, min(512, config.get("max_position_embeddings") or 512))


@method("external.explorer_capture")
def external_explorer_capture(params):
    side = _external_side(_session(param(params, "session_id", str)))
    text = param(params, "text", str)
    model = _cache_model(side, side[2](text))
    model.info = {"step": 0}
    with _lock:  # the local recordings stay held; an earlier external one is freed
        keep = {s for s, p in _passes.items() if p.model.info.get("checkpoint_dir")}
    return _capture(model, text, keep).snapshot()


@method("external.explorer_detail")
def external_explorer_detail(params):
    return _explorer(_pass(param(params, "snapshot_id", str)), params)


@method("external.explorer_sample")
def external_explorer_sample(params):
    return trace_sample(params)


def _store(params):
    return param(params, "store_root", str)


def _recording_path(root, recording_id):
    if not (isinstance(recording_id, str) and len(recording_id) == 32 and all(c in "0123456789abcdef" for c in recording_id)):
        raise BadParams("not a recording id: %r" % recording_id)
    return os.path.join(root, recording_id + ".json")


def _load_recording(params):
    path = _recording_path(_store(params), param(params, "recording_id", str))
    try:
        return _tok.read_json(path)
    except (OSError, ValueError):
        raise EngineError("unknown_recording", "no brain recording at %s" % path)


@method("external.brain_plan")
def external_brain_plan(params):
    side = _external_side(_session(param(params, "session_id", str)))
    plan = _plan(_cache_model(side, []), _prompts(params))
    plan["mode"] = param(params, "mode", str, "text")
    return plan


def _check_record(params):
    _session(param(params, "session_id", str))
    _prompts(params)
    _store(params)


@job("external.brain_record", check=_check_record)
def external_brain_record(params, ctx):
    session = _session(param(params, "session_id", str))
    side = _external_side(session)
    prompts = _prompts(params)
    scenes = []
    for prompt in prompts:
        model = _cache_model(side, side[2](prompt))
        scenes.append(_record(model, [prompt], params.get("options"), ctx, "external")["scenes"][0])
    recording = _record(_cache_model(side, []), [], params.get("options"), ctx, "external",
                        {"mode": param(params, "mode", str, "text"), "source_id": session.get("source_id", ""),
                         "verify_steps": bool(params.get("verify_steps", True)), "block_size": side[5]})
    recording.update(prompts=prompts, scenes=scenes)
    root = _store(params)
    os.makedirs(root, exist_ok=True)
    _tok.write_json(_recording_path(root, recording["recording_id"]), recording)
    return {"recording_id": recording["recording_id"], "prompts": prompts,
            "texts": [s["text"] for s in scenes], "n_layer": recording["n_layer"], "n_head": recording["n_head"]}


@method("external.brain_view")
def external_brain_view(params):
    recording = _load_recording(params)
    head = min(max(0, param(params, "head", int)), recording["n_head"] - 1)
    scenes = []
    for scene in recording["scenes"]:
        p = _round_pass(recording, scene, len(scene["rounds"]))
        rounds = []
        for r in scene["rounds"]:
            i = r["position"]
            strongest = []
            for l in range(recording["n_layer"]):
                weights = p.attention(l, head, i) if i >= 0 else []
                strongest.append(max(range(len(weights)), key=weights.__getitem__) if weights else None)
            rounds.append(dict(r, strongest=strongest))
        scenes.append({"prompt": scene["prompt"], "text": scene["text"], "pieces": scene["pieces"],
                       "prompt_tokens": scene["prompt_tokens"], "rounds": rounds})
    return dict(_runs(recording, head), n_layer=recording["n_layer"], n_head=recording["n_head"],
                prompts=recording["prompts"], created_utc=recording["created_utc"], scenes=scenes)


def _final_pass(recording, params):
    s, scene = _scene(recording, params)
    return s, _round_pass(recording, scene, len(scene["rounds"]))


@method("external.brain_kv")
def external_brain_kv(params):
    recording = _load_recording(params)
    s, p = _final_pass(recording, params)
    layer, head, i = _layer(p, params), _head(p, params, "kv_head"), _position(p, params)
    return {"recording_id": recording["recording_id"], "scene": s, "layer": layer, "kv_head": head, "position": i,
            "token": p.model.piece(p.ids[i]), "key": p.states[layer][i].wire(), "value": p.attn[layer][i].wire()}


@method("external.brain_heads")
def external_brain_heads(params):
    recording = _load_recording(params)
    s, p = _final_pass(recording, params)
    layer, i = _layer(p, params), _position(p, params)
    return {"recording_id": recording["recording_id"], "scene": s, "layer": layer, "position": i,
            "heads": [{"head": h, "attends_to": _weights(p, layer, h, i)[:8]} for h in range(p.model.n_head)]}


@method("external.brain_what_if")
def external_brain_what_if(params):
    recording = _load_recording(params)
    s, scene = _scene(recording, params)
    r = _round(scene, params)
    model = _scene_model(recording, scene)
    options = {"temperature": param(params, "temperature", (int, float)), "top_k": params.get("top_k"),
               "top_p": params.get("top_p")}
    result = _sampling(model, scene["ids"][:scene["prompt_tokens"] + r], options, 10,
                       position=scene["rounds"][r]["position"])
    chosen = scene["rounds"][r]["token_id"]
    result.update(recording_id=recording["recording_id"], scene=s, round=r, chosen_token_id=chosen,
                  chosen_text=model.piece(chosen))
    return result


@method("external.brain_finder")
def external_brain_finder(params):
    recording = _load_recording(params)
    s, scene = _scene(recording, params)
    r = _round(scene, params)
    p = _round_pass(recording, scene, r)
    target = _position(p, params)
    start = param(params, "layer_start", int, 0)
    size = max(1, param(params, "page_size", int, 8))
    last = p.count - 1
    rows = [{"layer": l, "heads": [p.attention(l, h, last)[target] for h in range(p.model.n_head)]}
            for l in range(start, min(p.model.n_layer, start + size))]
    following = start + size
    return {"recording_id": recording["recording_id"], "scene": s, "round": r, "position": target,
            "layer_start": start, "rows": rows, "next_layer_start": following if following < p.model.n_layer else None}


@method("external.brain_examples")
def external_brain_examples(params):
    root = _store(params)
    anchor = param(params, "anchor_recording", str)
    offset, size = param(params, "offset", int, 0), max(1, param(params, "page_size", int, 8))
    names = sorted(n[:-5] for n in os.listdir(root) if n.endswith(".json") and len(n) == 37) if os.path.isdir(root) else []
    others = [n for n in names if n != anchor]
    page = []
    for name in others[offset:offset + size]:
        try:
            found = _tok.read_json(os.path.join(root, name + ".json"))
            page.append({"recording_id": name, "prompts": found.get("prompts", []),
                         "created_utc": found.get("created_utc", "")})
        except (OSError, ValueError):
            continue
    return {"anchor_recording": anchor, "total": len(others), "offset": offset, "examples": page}


@method("external.brain_example")
def external_brain_example(params):
    recording = _load_recording(params)
    return _detail(recording, params)


def _check_intervention(params):
    _session(param(params, "session_id", str))
    _load_recording(params)


@job("external.brain_intervention", check=_check_intervention)
def external_brain_intervention(params, ctx):
    recording = _load_recording(params)
    s, scene = _scene(recording, params)
    r = _round(scene, params)
    p = _round_pass(recording, scene, r)
    layer, head = _layer(p, params), _head(p, params)
    ctx.progress(kind="intervention", stage="ablating", layer=layer, head=head)
    model = p.model
    full = model.dense(p.ids)
    k = min(layer, model.ngram.order - 1)
    cut = model.ngram.distribution(p.ids[len(p.ids) - k:] if k else [])
    kl = sum(a * math.log(a / b) for a, b in zip(full, cut) if a > 0 and b > 0)
    before, after = _top(model, full), _top(model, cut)
    return {"recording_id": recording["recording_id"], "scene": s, "round": r, "layer": layer, "head": head,
            "before": before, "after": after, "kl_divergence": kl,
            "chosen": scene["rounds"][r], "changed": before[0]["token_id"] != after[0]["token_id"]}

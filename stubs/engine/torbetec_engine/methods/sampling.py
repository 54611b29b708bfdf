"""Stand-in engine methods for sampling and chat (the real engine runs a GPT in PyTorch; it is not
in this repository): sample.model, sample.next, sample.generate (a job), sample.score,
sample.unload, chat.prompt and chat.turn (a job). The model is the checkpoint's count-based n-gram
model (_ngram.py, written by the run jobs in runs.py); for the next token after a prompt the prompt's
own tokens weigh in too (_next), so a reply depends on the whole prompt, not only on the n-gram's
few last tokens. A seed makes a generation repeatable.

Sampling options (SamplingOptions, snake_case; a null the app leaves out means off):
    max_new_tokens, temperature (0 = greedy), top_k, top_p, min_p, seed, stop [], stop_at_eot
The filter runs as the sampler draws: probabilities sharpened or flattened by the temperature
(p ** (1 / T), renormalised), then top-k, top-p (the smallest most-likely set reaching p), min-p
(at least min_p times the likeliest), renormalised again.

Chat uses the same template rendering the fine-tuning data was written with (runs._render), so
the prompt a chat model reads is the shape it was trained on.
"""

import math
import os
import random
import threading
import time

from ..core import BadParams, EngineError, job, method, param
from . import _ngram, _state, _tok
from .runs import DEVICE, _need_dir, _render, _template, parameter_count

ALTERNATIVES = 12
PROMPT_WEIGHT = 0.25

_lock = threading.Lock()
_loaded = {}


class _Model:
    def __init__(self, checkpoint_dir, tokenizer_dir):
        self.checkpoint_dir = os.path.abspath(_need_dir(checkpoint_dir, "checkpoint"))
        try:
            trainer = _tok.read_json(os.path.join(self.checkpoint_dir, "trainer.json"))
            self.ngram = _ngram.NGramModel.load(self.checkpoint_dir)
        except (OSError, ValueError, KeyError) as e:
            raise EngineError("not_a_checkpoint", "%s is not a checkpoint of this engine: %s" % (checkpoint_dir, e))
        try:
            self.tokenizer = _tok.load_tokenizer(_need_dir(tokenizer_dir, "tokenizer"))
        except (OSError, ValueError, KeyError) as e:
            raise EngineError("bad_tokenizer", "The tokenizer in %s cannot be read: %s" % (tokenizer_dir, e))
        config = dict((trainer.get("settings") or {}).get("model") or {})
        config.setdefault("vocab_size", self.ngram.vocab_size)
        self.block_size = int(config.get("block_size") or 256)
        parameters = 0
        try:
            parameters = parameter_count(config)
        except (KeyError, TypeError):
            pass
        self.info = {
            "checkpoint_dir": self.checkpoint_dir, "tokenizer_dir": self.tokenizer.directory,
            "step": trainer.get("step", 0), "run_id": trainer.get("run_id", ""), "parameters": parameters,
            "block_size": self.block_size, "vocab_size": self.ngram.vocab_size,
            "n_layer": config.get("n_layer", 0), "n_head": config.get("n_head", 0), "n_embd": config.get("n_embd", 0),
            "tokenizer_kind": self.tokenizer.kind, "tokenizer_id": self.tokenizer.info.get("tokenizer_id", ""),
            "tokenizer_verified": self.tokenizer.vocab_size == self.ngram.vocab_size
                                  and trainer.get("tokenizer_id", "") in ("", self.tokenizer.info.get("tokenizer_id")),
            "dtype": "float32", "device": DEVICE,
        }


def _load(checkpoint_dir, tokenizer_dir):
    """The model for this checkpoint, made the engine's one resident model (loaded again only
    when something else took its place)."""
    key = (os.path.abspath(checkpoint_dir), os.path.abspath(tokenizer_dir))
    with _lock:
        held = _state.snapshot()
        model = _loaded.get(key)
        if model is None or not held or held.get("kind") != "checkpoint" or held.get("checkpoint_dir") != model.checkpoint_dir:
            model = _Model(checkpoint_dir, tokenizer_dir)
            _loaded.clear()
            _loaded[key] = model
            _state.hold("checkpoint", checkpoint_dir=model.checkpoint_dir, tokenizer_dir=model.tokenizer.directory)
        return model


def _options(params):
    raw = params.get("options") or {}
    if not isinstance(raw, dict):
        raise BadParams("Parameter 'options' must be an object.")
    options = {
        "max_new_tokens": param(raw, "max_new_tokens", int, 200),
        "temperature": param(raw, "temperature", float, 0.8),
        "top_k": param(raw, "top_k", int, None),
        "top_p": param(raw, "top_p", float, None),
        "min_p": param(raw, "min_p", float, None),
        "seed": param(raw, "seed", int, None),
        "stop": [s for s in param(raw, "stop", list, []) if isinstance(s, str) and s],
        "stop_at_eot": param(raw, "stop_at_eot", bool, True),
    }
    if options["max_new_tokens"] < 1:
        raise BadParams("max_new_tokens must be at least 1.")
    return options


def _filter(probs, options):
    """The sampler's probabilities after the options: a list with 0 for every token cut."""
    temperature = options["temperature"]
    if temperature <= 0:
        best = max(range(len(probs)), key=probs.__getitem__)
        return [1.0 if i == best else 0.0 for i in range(len(probs))]
    # p ** (1 / T), taken against the likeliest token so a low temperature cannot underflow.
    top = max(probs)
    q = [math.exp((math.log(p) - math.log(top)) / temperature) if p > 0 else 0.0 for p in probs]
    total = sum(q)
    q = [v / total for v in q]
    order = sorted(range(len(q)), key=q.__getitem__, reverse=True)
    keep = set(order)
    if options["top_k"] and options["top_k"] > 0:
        keep = set(order[:options["top_k"]])
    if options["top_p"] is not None:
        mass, nucleus = 0.0, set()
        for i in order:
            if i not in keep:
                continue
            nucleus.add(i)
            mass += q[i]
            if mass >= options["top_p"]:
                break
        keep = nucleus
    if options["min_p"]:
        floor = options["min_p"] * q[order[0]]
        keep = {i for i in keep if q[i] >= floor} or {order[0]}
    total = sum(q[i] for i in keep) or 1.0
    return [q[i] / total if i in keep else 0.0 for i in range(len(q))]


def _candidate(model, token_id, probs, sampled):
    p = probs[token_id]
    piece = model.tokenizer.piece(token_id)
    return {"token_id": token_id, "text": piece, "raw": piece, "probability": p,
            "logit": math.log(p) if p > 0 else -1e30, "sampling_probability": sampled[token_id],
            "survives_filter": sampled[token_id] > 0}


def _top(model, probs, sampled, n):
    order = sorted(range(len(probs)), key=probs.__getitem__, reverse=True)[:max(0, n)]
    return [_candidate(model, i, probs, sampled) for i in order]


def _context(model, ids):
    return ids[-(model.ngram.order - 1):] if model.ngram.order > 1 else []


def _next(model, prompt, context):
    """Next-token probabilities after `context`: the n-gram's, with the prompt's own tokens (unk
    aside) weighing in (PROMPT_WEIGHT spread over them), so what follows depends on the whole prompt."""
    probs = model.ngram.distribution(_context(model, context))
    prompt = [i for i in prompt if 0 <= i < len(probs) and i != model.tokenizer.unk_id]
    if prompt:
        probs = [p * (1 - PROMPT_WEIGHT) for p in probs]
        for i in prompt:
            probs[i] += PROMPT_WEIGHT / len(prompt)
    return probs


def _generate(model, ids, options, alternatives, ctx, stops):
    """Draws tokens after `ids` until a stop; streams run.sample {text, token_id, probability}.
    Returns (tokens, text, stop_reason, stop_sequence, seconds)."""
    rng = random.Random(options["seed"]) if options["seed"] is not None else random.Random()
    eot = model.tokenizer.eot_id if options["stop_at_eot"] else None
    started = time.monotonic()
    context, generated, tokens = list(ids), [], []
    text, stop_reason, stop_sequence = "", "length", ""
    for _ in range(options["max_new_tokens"]):
        if ctx.cancelled:
            stop_reason = "cancelled"
            break
        probs = _next(model, ids, context)
        sampled = _filter(probs, options)
        token_id = rng.choices(range(len(sampled)), weights=sampled)[0]
        if token_id == eot:
            stop_reason = "end_of_text"
            break
        context.append(token_id)
        generated.append(token_id)
        token = _candidate(model, token_id, probs, sampled)
        del token["logit"], token["survives_filter"]
        token["alternatives"] = _top(model, probs, sampled, alternatives)
        token["alternatives_status"] = "recorded" if alternatives > 0 else "not_requested"
        tokens.append(token)
        text = model.tokenizer.decode(generated)
        hits = [(text.find(s), s) for s in stops if s in text]
        if hits:
            at, stop_sequence = min(hits)
            text, stop_reason = text[:at], "stop_sequence"
        ctx.emit("run.sample", {"text": text, "token_id": token_id, "probability": token["probability"]})
        if hits:
            break
    return tokens, text, stop_reason, stop_sequence, time.monotonic() - started


def _target(params):
    return _load(param(params, "checkpoint_dir", str), param(params, "tokenizer_dir", str))


@method("sample.model")
def sample_model(params):
    return _target(params).info


@method("sample.next")
def sample_next(params):
    model = _target(params)
    prompt = param(params, "prompt", str, "")
    n = param(params, "n", int, 12)
    options = _options(params)
    ids = model.tokenizer.encode(prompt)
    probs = _next(model, ids, ids)
    sampled = _filter(probs, options)
    candidates = _top(model, probs, sampled, n)
    return {"prompt_tokens": len(ids),
            "entropy_bits": -sum(p * math.log2(p) for p in probs if p > 0),
            "candidates": candidates,
            "filtered": [c for c in candidates if c["survives_filter"]],
            "model": model.info}


def _generate_check(params):
    _options(params)
    param(params, "checkpoint_dir", str)
    param(params, "tokenizer_dir", str)
    return params


@job("sample.generate", check=_generate_check)
def sample_generate(params, ctx):
    model = _target(params)
    prompt = param(params, "prompt", str, "")
    options = _options(params)
    alternatives = param(params, "alternatives", int, ALTERNATIVES)
    ids = model.tokenizer.encode(prompt)
    tokens, text, stop_reason, _, seconds = _generate(model, ids, options, alternatives, ctx, options["stop"])
    return {"prompt": prompt, "text": text, "prompt_tokens": len(ids), "generated_tokens": len(tokens),
            "seconds": seconds, "tokens_per_second": len(tokens) / seconds if seconds > 0 else 0.0,
            "stop_reason": stop_reason, "seed": options["seed"], "tokens": tokens, "model": model.info,
            "options": options}


@method("sample.score")
def sample_score(params):
    model = _target(params)
    ids = model.tokenizer.encode(param(params, "text", str))
    truncated = len(ids) > model.block_size
    ids = ids[:model.block_size]
    if len(ids) < 2:
        raise EngineError("too_short", "Scoring needs at least two tokens; the text has %d." % len(ids))
    tokens, total = [], 0.0
    for i, token_id in enumerate(ids):
        row = {"token_id": token_id, "text": model.tokenizer.piece(token_id)}
        if i > 0:
            probs = model.ngram.distribution(_context(model, ids[:i]))
            p = probs[token_id]
            row["probability"] = p
            row["surprisal_bits"] = -math.log2(p)
            row["rank"] = 1 + sum(1 for q in probs if q > p)
            total += row["surprisal_bits"]
        tokens.append(row)
    predicted = max(0, len(ids) - 1)
    mean = total / predicted if predicted else 0.0
    return {"tokens": tokens, "token_count": len(ids), "predicted_tokens": predicted,
            "mean_surprisal_bits": mean, "perplexity": 2 ** mean, "total_surprisal_bits": total,
            "truncated": truncated, "block_size": model.block_size, "model": model.info}


@method("sample.unload")
def sample_unload(params):
    with _lock:
        _loaded.clear()
        return {"unloaded": _state.release("checkpoint") is not None}


def _messages(params):
    messages = param(params, "messages", list)
    return [{"role": str(m.get("role") or "user"), "content": str(m.get("content") or "")}
            for m in messages if isinstance(m, dict)]


def _chat_prompt(tokenizer, template, messages):
    """The rendered conversation ending in the assistant prefix: (ids, text)."""
    ids, _, text, _ = _render(tokenizer, template, messages)
    return ids + tokenizer.encode(template["assistant_prefix"]), text + template["assistant_prefix"]


def _chat_stops(template, options):
    stops = [template["end_of_turn"], template["turn_separator"] + template["user_prefix"]]
    return [s for s in stops if s] + [s for s in options["stop"] if s not in stops]


@method("chat.prompt")
def chat_prompt(params):
    tokenizer_dir = param(params, "tokenizer", str)
    try:
        tokenizer = _tok.load_tokenizer(_need_dir(tokenizer_dir, "tokenizer"))
    except (OSError, ValueError, KeyError) as e:
        raise EngineError("bad_tokenizer", "The tokenizer in %s cannot be read: %s" % (tokenizer_dir, e))
    template = _template(params.get("template"))
    ids, text = _chat_prompt(tokenizer, template, _messages(params))
    return {"prompt": text, "token_count": len(ids), "stop": _chat_stops(template, _options(params)),
            "template": template, "tokenizer_kind": tokenizer.kind}


def _turn_check(params):
    _options(params)
    _messages(params)
    param(params, "checkpoint", str)
    param(params, "tokenizer", str)
    return params


@job("chat.turn", check=_turn_check)
def chat_turn(params, ctx):
    model = _load(param(params, "checkpoint", str), param(params, "tokenizer", str))
    template = _template(params.get("template"))
    options = _options(params)
    alternatives = param(params, "alternatives", int, ALTERNATIVES)
    ids, prompt = _chat_prompt(model.tokenizer, template, _messages(params))
    tokens, text, stop_reason, stop_sequence, seconds = _generate(
        model, ids, options, alternatives, ctx, _chat_stops(template, options))
    reply, trimmed = text, ""
    if stop_reason in ("length", "cancelled"):
        # A reply cut off partway through the end-of-turn marker loses that piece of marker.
        marker = template["end_of_turn"]
        for k in range(len(marker) - 1, 0, -1):
            if reply.endswith(marker[:k]):
                reply, trimmed = reply[:-k], marker[:k]
                break
    return {"reply": reply.strip(), "text": text, "prompt": prompt, "prompt_tokens": len(ids),
            "generated_tokens": len(tokens), "seconds": seconds,
            "tokens_per_second": len(tokens) / seconds if seconds > 0 else 0.0,
            "stop_reason": stop_reason, "stop_sequence": stop_sequence, "finish_reason": stop_reason,
            "stopped_cleanly": stop_sequence == template["end_of_turn"] or stop_reason == "end_of_text",
            "ran_into_next_turn": stop_sequence != "" and stop_sequence == template["turn_separator"] + template["user_prefix"],
            "trimmed_partial_marker": trimmed, "seed": options["seed"], "tokens": tokens,
            "model": model.info, "options": options, "template": template, "notice": None}

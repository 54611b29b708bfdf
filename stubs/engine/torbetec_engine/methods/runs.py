"""Stand-in engine methods for training runs: run.plan, run.capture_plan, the run jobs
(run.pretrain, run.sft, run.dpo, run.orpo), preparing fine-tuning data (sft.prepare/info/preview,
dpo.prepare/info/preview) and checkpoints (checkpoint.list/info/delete). The real engine trains a
GPT with PyTorch; this one trains the count-based n-gram model of _ngram.py, so every loss it
reports is really computed from the data (see _ngram's docstring), on the CPU.

A run's output folder (output_dir):
    metrics.jsonl                     one run.metrics event per line (RunMetricEvent)
    checkpoints/step-NNNNNNNN/        one folder per checkpoint:
        trainer.json                  trainer state: step, run, kind, settings {model, optimizer},
                                      tokenizer_dir, dataset_dir, init_from, resume_from, metrics,
                                      reason, is_best, created_utc, ngram_order
        model.json                    the n-gram counts (the "weights")
        optimizer.json                what resuming needs: data position, tokens seen, best
                                      validation loss, evaluations without improvement, time
The newest three checkpoints and the best one (lowest validation loss) are kept; a save that
prunes others names them in run.checkpoint's "removed".

A prepared SFT folder: sft.json (SftDatasetInfo) and examples.jsonl, one {"split", "ids",
"targets"} per conversation (targets: 1 where the token is the answer). A prepared preference
folder: preferences.json (PreferenceDatasetInfo) and pairs.jsonl, one {"split", "prompt",
"chosen", "rejected"} (token ids) per pair.
"""

import datetime
import hashlib
import json
import math
import os
import shutil
import time

from ..core import BadParams, EngineError, JobCancelled, job, method, param
from . import _ngram, _tok
from .residency import _working_set

KEEP_CHECKPOINTS = 3
LOSS_SAMPLE_TOKENS = 4096
VAL_SAMPLE_TOKENS = 16384
DEVICE = {"uuid": None, "type": "cpu", "name": "CPU (stand-in engine, n-gram counts)", "compute_major": 0,
          "compute_minor": 0, "total_memory_bytes": 0, "supports_bfloat16": False}
DEFAULT_TEMPLATE = {"system_prefix": "System: ", "user_prefix": "User: ", "assistant_prefix": "Assistant: ",
                    "end_of_turn": "<|end|>", "turn_separator": "\n"}
DEFAULT_OPTIMIZER = {"learning_rate": 6e-4, "min_learning_rate": 6e-5, "warmup_steps": 100, "max_steps": 5000,
                     "micro_batch_size": 8, "target_tokens_per_step": 524288, "eval_every_steps": 250,
                     "eval_batches": 20, "checkpoint_every_steps": 500, "seed": 1337,
                     "early_stopping_patience": 0, "early_stopping_min_delta": 0.001}


def _now():
    return datetime.datetime.now(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ")


def _need_dir(path, what):
    if not path or not os.path.isdir(path):
        raise EngineError("not_found", "The %s folder does not exist: %s" % (what, path))
    return path


# ---------- Plans: the same sums as Core's ModelConfig / RunConfig ----------

def _model(params):
    model = param(params, "model", dict)
    for key in ("n_layer", "n_head", "n_embd", "block_size", "vocab_size"):
        value = model.get(key)
        if not isinstance(value, int) or isinstance(value, bool) or value < 1:
            raise BadParams("model.%s must be a positive whole number." % key)
    return model


def _optimizer(params):
    optimizer = dict(DEFAULT_OPTIMIZER)
    optimizer.update(param(params, "optimizer", dict, {}))
    return optimizer


def parameter_count(model):
    d = model["n_embd"]
    bias = 1 if model.get("bias", True) else 0
    ln = d * (1 + bias)
    attn = d * 3 * d + 3 * d * bias + d * d + d * bias
    mlp = d * 4 * d + 4 * d * bias + 4 * d * d + d * bias
    head = 0 if model.get("tie_weights", True) else model["vocab_size"] * d
    return model["vocab_size"] * d + model["block_size"] * d + model["n_layer"] * (2 * ln + attn + mlp) + ln + head


def _steps_shape(model, optimizer):
    per_micro = max(1, int(optimizer["micro_batch_size"])) * model["block_size"]
    accumulation = max(1, math.ceil(int(optimizer["target_tokens_per_step"]) / per_micro))
    return per_micro, accumulation, per_micro * accumulation


def learning_rate_at(optimizer, step):
    peak, low = optimizer["learning_rate"], optimizer["min_learning_rate"]
    warmup, last = optimizer["warmup_steps"], optimizer["max_steps"]
    if warmup > 0 and step < warmup:
        return peak * (step + 1) / warmup
    if step >= last or last - warmup <= 0:
        return low
    progress = (step - warmup) / (last - warmup)
    return low + 0.5 * (1.0 + math.cos(math.pi * progress)) * (peak - low)


@method("run.plan")
def run_plan(params):
    model, optimizer = _model(params), _optimizer(params)
    parameters = parameter_count(model)
    per_micro, accumulation, per_step = _steps_shape(model, optimizer)
    max_steps = int(optimizer["max_steps"])
    return {
        "parameters": parameters,
        "optimizer_state_bytes": parameters * 16,
        "flops_per_token": 6 * parameters + 12 * model["n_layer"] * model["n_embd"] * model["block_size"],
        "tokens_per_micro_step": per_micro,
        "gradient_accumulation_steps": accumulation,
        "effective_tokens_per_step": per_step,
        "total_tokens": per_step * max_steps,
        "max_steps": max_steps,
        # The stand-in computes on the CPU in Python floats, whatever was asked.
        "precision": "float32",
        "training_capture": params.get("training_capture"),
        "model_kind": "ngram-standin",
        "ngram_order": _ngram.order_for(model),
    }


def _hash_files(paths):
    digest = hashlib.sha256()
    for path in paths:
        digest.update(os.path.basename(path).encode("utf-8") + b"\0")
        with open(path, "rb") as f:
            for block in iter(lambda: f.read(1 << 20), b""):
                digest.update(block)
    return digest.hexdigest()


def _dataset_files(folder):
    meta = _tok.read_json(os.path.join(folder, _tok.MANIFEST_FILE))
    shards = [os.path.join(folder, s["file"]) for split in meta["splits"].values() for s in split.get("shards") or []]
    return [os.path.join(folder, _tok.MANIFEST_FILE)] + shards


def _runtime_sha256():
    root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
    files = sorted(os.path.join(d, f) for d, _, names in os.walk(root) for f in names if f.endswith(".py"))
    return _hash_files(files)


@method("run.capture_plan")
def run_capture_plan(params):
    """Resolves a training capture's identity: the dataset, tokenizer and runtime hashes and the
    device it would run on."""
    model, optimizer = _model(params), _optimizer(params)
    capture = dict(param(params, "training_capture", dict))
    dataset = _need_dir(param(params, "dataset_dir", str), "dataset")
    tokenizer = _need_dir(param(params, "tokenizer_dir", str), "tokenizer")
    device = capture.get("device") or ""
    if device != "cpu":
        raise EngineError("device_unavailable", "The stand-in engine trains on the CPU only; choose the device 'cpu'.")
    runtime = _runtime_sha256()
    capture["dataset_sha256"] = _hash_files(_dataset_files(dataset))
    capture["tokenizer_sha256"] = _hash_files([os.path.join(tokenizer, _tok.TOKENIZER_FILE), os.path.join(tokenizer, _tok.VOCAB_FILE)])
    capture["runtime_sha256"] = runtime
    positions, rows, components = (len(capture.get(k) or []) for k in ("positions", "rows", "components"))
    top_k = int(capture.get("top_k") or 8)
    return {
        "training_capture": capture,
        "runtime": {"sha256": runtime, "device": device, "device_uuid": "cpu", "device_name": DEVICE["name"]},
        "resources": {"estimated_additional_tensor_bytes": 8 * (positions * (top_k + 2) + 8 * rows * max(1, components)),
                      "max_file_bytes": 2 * 1024 * 1024, "max_training_hash_bytes": 1 << 30},
        "plan": run_plan({"model": model, "optimizer": optimizer}),
    }


# ---------- Checkpoints ----------

def _checkpoint_root(output_dir):
    return os.path.join(output_dir, "checkpoints")


def _folder_bytes(folder):
    return sum(os.path.getsize(os.path.join(d, f)) for d, _, names in os.walk(folder) for f in names)


def _checkpoint_info(folder):
    """CheckpointInfo for a checkpoint folder, or None when it has no readable trainer.json."""
    try:
        trainer = _tok.read_json(os.path.join(folder, "trainer.json"))
    except (OSError, ValueError):
        return None
    folder = os.path.abspath(folder)
    present = lambda name: os.path.join(folder, name) if os.path.isfile(os.path.join(folder, name)) else None
    metrics = trainer.get("metrics") or {}
    return {
        "checkpoint_id": os.path.basename(folder),
        "run_id": trainer.get("run_id", ""),
        "step": trainer.get("step", 0),
        "created_utc": trainer.get("created_utc") or _now(),
        "train_loss": metrics.get("train_loss"),
        "val_loss": metrics.get("val_loss"),
        "weights_file": present(_ngram.MODEL_FILE) or "",
        "optimizer_file": present("optimizer.json"),
        "trainer_state_file": present("trainer.json"),
        "size_bytes": _folder_bytes(folder),
        "is_best": bool(trainer.get("is_best")),
        "directory": folder,
        "tokenizer_dir": trainer.get("tokenizer_dir", ""),
        "reason": trainer.get("reason", "interval"),
        "kind": trainer.get("kind", "pretrain"),
        "run_name": trainer.get("name") or os.path.basename(os.path.dirname(os.path.dirname(os.path.dirname(folder)))),
        "dataset_dir": trainer.get("dataset_dir", ""),
        "init_from": trainer.get("init_from") or trainer.get("resume_from") or "",
        "is_milestone": False,
    }


def _list_checkpoints(output_dir):
    root = _checkpoint_root(output_dir)
    found = []
    if os.path.isdir(root):
        for name in os.listdir(root):
            info = _checkpoint_info(os.path.join(root, name))
            if info is not None:
                found.append(info)
    found.sort(key=lambda c: c["step"], reverse=True)
    # The best is the run's lowest validation loss among the checkpoints still there.
    best = {}
    for c in found:
        if c["val_loss"] is not None and (c["run_id"] not in best or c["val_loss"] < best[c["run_id"]]["val_loss"]):
            best[c["run_id"]] = c
    for c in found:
        c["is_best"] = best.get(c["run_id"]) is c
    return found


@method("checkpoint.list")
def checkpoint_list(params):
    output_dir = param(params, "output_dir", str, None) or param(params, "run_dir", str)
    checkpoints = _list_checkpoints(output_dir) if os.path.isdir(output_dir) else []
    return {"output_dir": os.path.abspath(output_dir), "root": os.path.abspath(_checkpoint_root(output_dir)),
            "count": len(checkpoints), "total_bytes": sum(c["size_bytes"] for c in checkpoints),
            "checkpoints": checkpoints}


@method("checkpoint.info")
def checkpoint_info(params):
    folder = _need_dir(param(params, "directory", str), "checkpoint")
    try:
        trainer = _tok.read_json(os.path.join(folder, "trainer.json"))
    except (OSError, ValueError) as e:
        raise EngineError("not_a_checkpoint", "%s has no readable trainer.json: %s" % (folder, e))
    files = [{"name": name, "size_bytes": os.path.getsize(os.path.join(folder, name))}
             for name in sorted(os.listdir(folder)) if os.path.isfile(os.path.join(folder, name))]
    names = {f["name"] for f in files}
    return {"directory": os.path.abspath(folder), "checkpoint_id": os.path.basename(os.path.abspath(folder)),
            "files": files, "size_bytes": sum(f["size_bytes"] for f in files),
            "can_resume": {"trainer.json", "optimizer.json", _ngram.MODEL_FILE} <= names, "trainer_state": trainer}


@method("checkpoint.delete")
def checkpoint_delete(params):
    folder = param(params, "directory", str)
    if not os.path.isfile(os.path.join(folder, "trainer.json")) or os.path.islink(folder):
        return {"directory": folder, "deleted": False, "reason": "refused"}
    try:
        shutil.rmtree(folder)
    except OSError as e:
        return {"directory": folder, "deleted": False, "reason": "failed: %s" % e}
    return {"directory": folder, "deleted": True, "reason": None}


# ---------- Chat rendering and masking (SFT and preference data) ----------

def _template(value):
    template = dict(DEFAULT_TEMPLATE)
    if isinstance(value, dict):
        template.update({k: v for k, v in value.items() if isinstance(v, str)})
    return template


def _render(tokenizer, template, messages, answer=None):
    """Token ids and target flags for a conversation: each message as prefix + content +
    end_of_turn + separator; the assistant's turns (and `answer`, which follows an assistant
    prefix) are the targets. Returns (ids, targets, rendered text, prompt text)."""
    prefixes = {"system": template["system_prefix"], "user": template["user_prefix"],
                "assistant": template["assistant_prefix"]}
    ids, targets, text = [], [], []

    def put(piece, target):
        encoded = tokenizer.encode(piece) if piece else []
        ids.extend(encoded)
        targets.extend([1 if target else 0] * len(encoded))
        text.append(piece)

    for message in messages:
        role = message.get("role", "user")
        put(prefixes.get(role, role + ": "), False)
        put(message.get("content", "") + template["end_of_turn"], role == "assistant")
        put(template["turn_separator"], False)
    prompt = None
    if answer is not None:
        put(template["assistant_prefix"], False)
        prompt = "".join(text)
        put(answer + template["end_of_turn"], True)
    return ids, targets, "".join(text), prompt


def _fit(ids, targets, block_size):
    """Keeps the last block_size + 1 tokens (the answer end); True when it cut."""
    limit = block_size + 1
    if len(ids) <= limit:
        return ids, targets, False
    return ids[-limit:], targets[-limit:], True


def _preview(tokenizer, template, messages, answer, block_size=None):
    ids, targets, rendered, prompt = _render(tokenizer, template, messages, answer)
    truncated = False
    if block_size:
        ids, targets, truncated = _fit(ids, targets, block_size)
    target_count = sum(targets)
    return {"rendered": rendered, "prompt": prompt or "",
            "tokens": [{"token_id": i, "text": tokenizer.piece(i), "is_target": bool(t)} for i, t in zip(ids, targets)],
            "token_count": len(ids), "target_count": target_count,
            "target_fraction": target_count / len(ids) if ids else 0.0, "truncated": truncated,
            "template": template, "tokenizer_kind": tokenizer.kind}


def _load_tokenizer(folder):
    try:
        return _tok.load_tokenizer(_need_dir(folder, "tokenizer"))
    except (OSError, ValueError, KeyError) as e:
        raise EngineError("bad_tokenizer", "The tokenizer in %s cannot be read: %s" % (folder, e))


@method("sft.preview")
def sft_preview(params):
    tokenizer = _load_tokenizer(param(params, "tokenizer_dir", str))
    template = _template(params.get("template"))
    system = param(params, "system", str, "")
    messages = ([{"role": "system", "content": system}] if system.strip() else []) + \
        [{"role": "user", "content": param(params, "prompt", str, "")}]
    return _preview(tokenizer, template, messages, param(params, "answer", str, ""), params.get("block_size"))


@method("dpo.preview")
def dpo_preview(params):
    tokenizer = _load_tokenizer(param(params, "tokenizer_dir", str))
    template = _template(params.get("template"))
    context = [m for m in param(params, "context", list, []) if isinstance(m, dict)]
    return {side: _preview(tokenizer, template, context, param(params, side, str, ""), params.get("block_size"))
            for side in ("chosen", "rejected")}


def _read_jsonl(files, problems):
    for path in files:
        try:
            with open(path, "r", encoding="utf-8-sig") as f:
                for number, line in enumerate(f, 1):
                    if not line.strip():
                        continue
                    try:
                        row = json.loads(line)
                    except ValueError as e:
                        problems.append("%s:%d: not valid JSON (%s)" % (os.path.basename(path), number, e))
                        continue
                    if not isinstance(row, dict):
                        problems.append("%s:%d: a line must be a JSON object" % (os.path.basename(path), number))
                        continue
                    yield path, number, row
        except OSError as e:
            problems.append("%s: %s" % (path, e))


def _text(value):
    return value if isinstance(value, str) and value.strip() else None


def _sft_conversation(row):
    """Messages of one SFT line: {"messages": [...]} or a prompt/instruction/question with a
    response/output/answer (and optional system, context/input); None when it has neither."""
    if isinstance(row.get("messages"), list):
        messages = [{"role": m.get("role"), "content": m.get("content")} for m in row["messages"] if isinstance(m, dict)]
        if messages and all(_text(m["content"]) and m["role"] in ("system", "user", "assistant") for m in messages) \
                and any(m["role"] == "assistant" for m in messages):
            return messages
        return None
    prompt = next((row[k] for k in ("prompt", "instruction", "question") if _text(row.get(k))), None)
    answer = next((row[k] for k in ("response", "output", "answer") if _text(row.get(k))), None)
    if prompt is None or answer is None:
        return None
    extra = next((row[k] for k in ("context", "input") if _text(row.get(k))), None)
    messages = [{"role": "system", "content": row["system"]}] if _text(row.get("system")) else []
    messages.append({"role": "user", "content": prompt + ("\n\n" + extra if extra else "")})
    messages.append({"role": "assistant", "content": answer})
    return messages


def _preference_pair(row):
    """(context messages, chosen, rejected) of one preference line, or None."""
    def answer(value):
        if isinstance(value, dict):
            return _text(value.get("content"))
        return _text(value)

    if isinstance(row.get("chosen"), list) and isinstance(row.get("rejected"), list) and not any(
            k in row for k in ("prompt", "messages", "question")):
        chosen, rejected = row["chosen"], row["rejected"]
        if len(chosen) < 2 or len(rejected) < 2 or chosen[:-1] != rejected[:-1]:
            return None
        context, chosen, rejected = chosen[:-1], answer(chosen[-1]), answer(rejected[-1])
    else:
        raw = next((row[k] for k in ("prompt", "messages", "question") if k in row), None)
        context = raw if isinstance(raw, list) else ([{"role": "user", "content": raw}] if _text(raw) else None)
        chosen, rejected = answer(row.get("chosen")), answer(row.get("rejected"))
    if not context or chosen is None or rejected is None or chosen.strip() == rejected.strip():
        return None
    if not all(isinstance(m, dict) and _text(m.get("content")) for m in context):
        return None
    return [{"role": m.get("role", "user"), "content": m["content"]} for m in context], chosen, rejected


def _split_flags(count, fraction):
    """Which of `count` items go to validation: evenly spread, at least one when there are two
    or more items and the fraction is above zero."""
    held = int(round(count * fraction)) if fraction > 0 else 0
    if fraction > 0 and count >= 2:
        held = max(1, held)
    held = min(held, max(0, count - 1))
    flags = [False] * count
    for i in range(held):
        flags[int((i + 0.5) * count / held)] = True
    return flags


def _prepare_params(params):
    output = param(params, "output_dir", str)
    tokenizer = _need_dir(param(params, "tokenizer_dir", str), "tokenizer")
    files = param(params, "files", list)
    if not files:
        raise BadParams("Parameter 'files' names no file.")
    for f in files:
        if not isinstance(f, str) or not os.path.isfile(f):
            raise EngineError("not_found", "The file does not exist: %s" % f)
    return {"output": output, "tokenizer": tokenizer, "files": files,
            "dataset_id": param(params, "dataset_id", str, os.path.basename(output)),
            "block_size": param(params, "block_size", int, 256),
            "validation_fraction": param(params, "validation_fraction", float, 0.05),
            "template": _template(params.get("template"))}


def _prepare(params, ctx, convert, no_items, rows_file, row):
    """What sft.prepare and dpo.prepare share: each line of the files goes through
    convert(tokenizer, line) -> (item or a problem text, whether it was cut); rows_file gets one
    line per item, row(item) with its split. Returns (tokenizer, items, validation flags,
    problems, truncated count)."""
    tokenizer = _load_tokenizer(params["tokenizer"])
    problems, items, truncated = [], [], 0
    for path, number, line in _read_jsonl(params["files"], problems):
        ctx.check()
        item, cut = convert(tokenizer, line)
        truncated += cut
        if isinstance(item, str):
            problems.append("%s:%d: %s" % (os.path.basename(path), number, item))
            continue
        items.append(item)
        ctx.progress(stage="tokenizing", documents=len(items))
    if not items:
        raise EngineError(no_items[0], no_items[1] + " " + "; ".join(problems[:3]))
    held = _split_flags(len(items), params["validation_fraction"])
    os.makedirs(params["output"], exist_ok=True)
    with open(os.path.join(params["output"], rows_file), "w", encoding="utf-8") as f:
        for item, val in zip(items, held):
            f.write(json.dumps(dict({"split": "val" if val else "train"}, **row(*item))) + "\n")
    return tokenizer, items, held, problems, truncated


@job("sft.prepare", check=_prepare_params)
def sft_prepare(params, ctx):
    template, block = params["template"], params["block_size"]

    def convert(tokenizer, line):
        messages = _sft_conversation(line)
        if messages is None:
            return "needs a prompt and a response (or messages ending with the assistant)", False
        ids, targets, _, _ = _render(tokenizer, template, messages)
        ids, targets, cut = _fit(ids, targets, block)
        if sum(targets[1:]) == 0:
            return "nothing of the answer fits in %d tokens" % block, cut
        return (ids, targets), cut

    tokenizer, examples, held, problems, truncated = _prepare(
        params, ctx, convert, ("no_examples", "No usable conversation was found."), "examples.jsonl",
        lambda ids, targets: {"ids": ids, "targets": targets})
    lengths = [len(ids) for ids, _ in examples]
    total_targets = sum(sum(t) for _, t in examples)
    info = {"dataset_id": params["dataset_id"], "tokenizer_id": tokenizer.info.get("tokenizer_id", ""),
            "dtype": tokenizer.info.get("dtype", "uint16"), "block_size": block, "created_utc": _now(),
            "example_count": len(examples), "train_examples": len(examples) - sum(held), "val_examples": sum(held),
            "total_tokens": sum(lengths), "total_targets": total_targets,
            "target_fraction": total_targets / sum(lengths), "shortest_example": min(lengths),
            "longest_example": max(lengths), "mean_example": sum(lengths) / len(lengths),
            "truncated_examples": truncated, "template": template, "problems": problems[:20],
            "problem_count": len(problems)}
    _tok.write_json(os.path.join(params["output"], "sft.json"), info)
    return dict(info, directory=os.path.abspath(params["output"]))


@job("dpo.prepare", check=_prepare_params)
def dpo_prepare(params, ctx):
    template, block = params["template"], params["block_size"]

    def convert(tokenizer, line):
        pair = _preference_pair(line)
        if pair is None:
            return "needs a shared context and two different answers, chosen and rejected", False
        context, chosen, rejected = pair
        prompt, _, _, _ = _render(tokenizer, template, context)
        prompt += tokenizer.encode(template["assistant_prefix"])
        answers = [tokenizer.encode(a + template["end_of_turn"]) for a in (chosen, rejected)]
        longest = max(len(a) for a in answers)
        cut = len(prompt) + longest > block + 1
        if cut:
            answers = [a[:block] for a in answers]
            prompt = prompt[-max(1, block + 1 - max(len(a) for a in answers)):]
        return (prompt, answers[0], answers[1]), cut

    tokenizer, pairs, held, problems, truncated = _prepare(
        params, ctx, convert, ("no_pairs", "No usable preference pair was found."), "pairs.jsonl",
        lambda prompt, chosen, rejected: {"prompt": prompt, "chosen": chosen, "rejected": rejected})
    info = {"dataset_id": params["dataset_id"], "tokenizer_id": tokenizer.info.get("tokenizer_id", ""),
            "block_size": block, "created_utc": _now(), "pair_count": len(pairs),
            "train_pairs": len(pairs) - sum(held), "val_pairs": sum(held),
            "total_tokens": sum(len(p) + len(c) + len(r) for p, c, r in pairs),
            "mean_chosen_tokens": sum(len(c) for _, c, _ in pairs) / len(pairs),
            "mean_rejected_tokens": sum(len(r) for _, _, r in pairs) / len(pairs),
            "chosen_longer_fraction": sum(len(c) > len(r) for _, c, r in pairs) / len(pairs),
            "truncated_pairs": truncated, "template": template, "problems": problems[:20],
            "problem_count": len(problems)}
    _tok.write_json(os.path.join(params["output"], "preferences.json"), info)
    result = dict(info, directory=os.path.abspath(params["output"]))
    if 0.8 < info["chosen_longer_fraction"] or info["chosen_longer_fraction"] < 0.2:
        result["warning"] = "The preferred answer is the longer one in %d%% of pairs." % round(100 * info["chosen_longer_fraction"])
    return result


def _info(folder, name):
    try:
        return dict(_tok.read_json(os.path.join(_need_dir(folder, "prepared data"), name)), directory=os.path.abspath(folder))
    except (OSError, ValueError) as e:
        raise EngineError("not_prepared", "%s is not a prepared folder: %s" % (folder, e))


@method("sft.info")
def sft_info(params):
    return _info(param(params, "directory", str), "sft.json")


@method("dpo.info")
def dpo_info(params):
    return _info(param(params, "directory", str), "preferences.json")


# ---------- Runs ----------

def _run_params(params):
    """Reads a run start; errors answer the start."""
    kind = param(params, "kind", str, "pretrain")
    run = {
        "run_id": param(params, "run_id", str),
        "name": param(params, "name", str, ""),
        "kind": kind,
        "model": _model(params),
        "optimizer": _optimizer(params),
        "dataset_dir": _need_dir(param(params, "dataset_dir", str), "dataset"),
        "tokenizer_dir": _need_dir(param(params, "tokenizer_dir", str), "tokenizer"),
        "output_dir": param(params, "output_dir", str),
        "resume_from": param(params, "resume_from", str, ""),
        "init_from": param(params, "init_from", str, ""),
        "dpo": params.get("dpo") or {}, "orpo": params.get("orpo") or {},
    }
    if params.get("training_capture"):
        raise EngineError("capture_unavailable", "The stand-in engine has no neural network whose training step could be "
                          "recorded; start the run without a training capture.")
    for key in ("resume_from", "init_from"):
        if run[key] and not os.path.isfile(os.path.join(run[key], _ngram.MODEL_FILE)):
            raise EngineError("not_a_checkpoint", "%s is not a checkpoint of this engine." % run[key])
    if kind != "pretrain" and not run["init_from"] and not run["resume_from"]:
        raise BadParams("Fine-tuning needs init_from, the base checkpoint.")
    return run


class _Run:
    """The state a run carries from step to step (and through optimizer.json across a resume)."""

    def __init__(self, p, ctx):
        self.p, self.ctx = p, ctx
        self.model_cfg, self.opt = p["model"], p["optimizer"]
        self.per_micro, self.accumulation, self.per_step = _steps_shape(self.model_cfg, self.opt)
        self.step = 0
        self.data_position = 0
        self.tokens_seen = 0
        self.items_seen = 0
        self.best_val = None
        self.bad_evals = 0
        self.elapsed_before = 0.0
        self.session_start = time.monotonic()
        self.last_train = None
        self.last_val = None
        self.metrics_path = os.path.join(p["output_dir"], "metrics.jsonl")

    @property
    def elapsed(self):
        return self.elapsed_before + time.monotonic() - self.session_start

    def restore(self, folder):
        state = _tok.read_json(os.path.join(folder, "optimizer.json"))
        self.step = state["step"]
        self.data_position = state["data_position"]
        self.tokens_seen = state["tokens_seen"]
        self.items_seen = state.get("items_seen", 0)
        self.best_val = state.get("best_val_loss")
        self.bad_evals = state.get("evals_without_improvement", 0)
        self.elapsed_before = state.get("elapsed_seconds", 0.0)

    def state(self, name, message, **extra):
        self.ctx.emit("run.state", dict({"state": name, "step": self.step, "message": message}, **extra))

    def metrics(self, train_loss, val_loss, tokens, seconds, **extra):
        lr = learning_rate_at(self.opt, max(0, self.step - 1))
        remaining = self.opt["max_steps"] - self.step
        event = {
            "run_id": self.p["run_id"], "step": self.step, "max_steps": self.opt["max_steps"],
            "train_loss": train_loss, "val_loss": val_loss, "best_val_loss": self.best_val,
            "learning_rate": lr, "grad_norm": None, "tokens_per_second": tokens / seconds if seconds > 0 else 0.0,
            "achieved_tflops": 0.0, "peak_tflops": None, "utilisation": None,
            "vram_bytes": 0, "vram_reserved_bytes": 0, "host_rss_bytes": (_working_set() or 0),
            "elapsed_seconds": self.elapsed, "session_seconds": time.monotonic() - self.session_start,
            "eta_seconds": remaining * seconds if seconds > 0 else None, "tokens_seen": self.tokens_seen,
            "micro_batch_size": self.opt["micro_batch_size"], "gradient_accumulation_steps": self.accumulation,
            "data_position": self.data_position,
        }
        event.update(extra)
        self.ctx.emit("run.metrics", event)
        with open(self.metrics_path, "a", encoding="utf-8") as f:
            f.write(json.dumps(event, separators=(",", ":")) + "\n")

    def evaluated(self, val_loss):
        """Records a validation loss; True when early stopping says stop."""
        delta = self.opt.get("early_stopping_min_delta", 0.001)
        if self.best_val is None or val_loss < self.best_val - delta:
            self.bad_evals = 0
        else:
            self.bad_evals += 1
        if self.best_val is None or val_loss < self.best_val:
            self.best_val = val_loss
        self.last_val = val_loss
        patience = self.opt.get("early_stopping_patience", 0)
        return patience > 0 and self.bad_evals >= patience

    def save(self, model, reason, tokenizer):
        p = self.p
        root = _checkpoint_root(p["output_dir"])
        folder = os.path.join(root, "step-%08d" % self.step)
        os.makedirs(folder, exist_ok=True)
        model.save(folder)
        is_best = self.last_val is not None and self.last_val <= (self.best_val if self.best_val is not None else self.last_val)
        _tok.write_json(os.path.join(folder, "optimizer.json"), {
            "step": self.step, "data_position": self.data_position, "tokens_seen": self.tokens_seen,
            "items_seen": self.items_seen, "best_val_loss": self.best_val,
            "evals_without_improvement": self.bad_evals, "elapsed_seconds": self.elapsed})
        _tok.write_json(os.path.join(folder, "trainer.json"), {
            "step": self.step, "run_id": p["run_id"], "name": p["name"], "kind": p["kind"],
            "settings": {"model": self.model_cfg, "optimizer": self.opt},
            "tokenizer_dir": os.path.abspath(p["tokenizer_dir"]), "dataset_dir": os.path.abspath(p["dataset_dir"]),
            "init_from": p["init_from"], "resume_from": p["resume_from"], "tokenizer_id": tokenizer.info.get("tokenizer_id", ""),
            "metrics": {"train_loss": self.last_train, "val_loss": self.last_val}, "reason": reason,
            "is_best": is_best, "created_utc": _now(), "ngram_order": model.order, "engine": "stand-in n-gram"})
        removed = self._prune(folder)
        info = _checkpoint_info(folder)
        info["removed"] = removed
        self.ctx.emit("run.checkpoint", info)

    def _prune(self, newest):
        listed = _list_checkpoints(self.p["output_dir"])
        scored = [c for c in listed if c["val_loss"] is not None]
        best = min(scored, key=lambda c: c["val_loss"])["directory"] if scored else None
        removed = []
        for c in listed[KEEP_CHECKPOINTS:]:
            if c["directory"] in (best, os.path.abspath(newest)) or c["run_id"] != self.p["run_id"]:
                continue
            shutil.rmtree(c["directory"], ignore_errors=True)
            removed.append(c["checkpoint_id"])
        return removed

    def result(self, stop_reason, tokens_seen_session):
        elapsed = self.elapsed
        session = time.monotonic() - self.session_start
        return {"training_recording": "", "stop_reason": stop_reason, "run_id": self.p["run_id"], "steps": self.step,
                "tokens_seen": self.tokens_seen, "train_loss": self.last_train, "best_val_loss": self.best_val,
                "tokens_per_second": tokens_seen_session / session if session > 0 else 0.0, "utilisation": None,
                "peak_tflops": None, "elapsed_seconds": elapsed, "elapsed": _duration(elapsed),
                "data_position": self.data_position, "micro_batch_size": self.opt["micro_batch_size"],
                "out_of_memory_events": 0, "vram_bytes": 0, "vram_reserved_bytes": 0, "host_rss_bytes": (_working_set() or 0),
                "device": DEVICE, "dtype": "float32"}


def _duration(seconds):
    seconds = int(max(0, seconds))
    if seconds >= 3600:
        return "%dh %dm" % (seconds // 3600, seconds % 3600 // 60)
    if seconds >= 60:
        return "%dm %ds" % (seconds // 60, seconds % 60)
    return "%ds" % seconds


def _window(ids, position, count):
    """`count` positions of the stream from `position`, wrapping: [(start, end), ...]."""
    spans, left = [], count
    while left > 0 and len(ids) > 1:
        position %= len(ids)
        start = max(1, position)
        end = min(len(ids), start + left)
        spans.append((start, end))
        left -= end - start
        position = end
    return spans


def _load_sft(folder):
    train, val = [], []
    with open(os.path.join(folder, "examples.jsonl"), "r", encoding="utf-8") as f:
        for line in f:
            row = json.loads(line)
            (val if row["split"] == "val" else train).append((row["ids"], row["targets"]))
    return train, val


def _load_pairs(folder):
    train, val = [], []
    with open(os.path.join(folder, "pairs.jsonl"), "r", encoding="utf-8") as f:
        for line in f:
            row = json.loads(line)
            prompt = row["prompt"]
            pair = tuple((prompt + answer, [0] * len(prompt) + [1] * len(answer)) for answer in (row["chosen"], row["rejected"]))
            (val if row["split"] == "val" else train).append(pair)
    return train, val


def _train(p, ctx):
    run = _Run(p, ctx)
    kind = p["kind"]
    os.makedirs(p["output_dir"], exist_ok=True)
    run.state("preparing", "Reading the data and the tokenizer.")
    tokenizer = _load_tokenizer(p["tokenizer_dir"])
    vocab = run.model_cfg["vocab_size"]
    if vocab < tokenizer.vocab_size:
        raise EngineError("vocab_mismatch", "The model's vocabulary (%d) is smaller than the tokenizer's (%d)." % (vocab, tokenizer.vocab_size))
    try:
        if kind == "pretrain":
            data = _tok.load_dataset(p["dataset_dir"])
            if data.tokenizer_id and data.tokenizer_id != tokenizer.info.get("tokenizer_id"):
                raise EngineError("tokenizer_mismatch", "The dataset was tokenized with '%s', not '%s'." % (data.tokenizer_id, tokenizer.info.get("tokenizer_id")))
            train, val = data.train, data.val
            train_tokens, val_tokens = len(train), len(val)
        elif kind == "sft":
            train, val = _load_sft(p["dataset_dir"])
            train_tokens, val_tokens = sum(len(i) for i, _ in train), sum(len(i) for i, _ in val)
        else:
            train, val = _load_pairs(p["dataset_dir"])
            train_tokens = sum(len(c[0]) + len(r[0]) for c, r in train)
            val_tokens = sum(len(c[0]) + len(r[0]) for c, r in val)
    except (OSError, ValueError, KeyError) as e:
        raise EngineError("bad_dataset", "The data in %s cannot be read: %s" % (p["dataset_dir"], e))
    if (kind == "pretrain" and train_tokens < 2) or not train:
        raise EngineError("no_data", "The training split is empty.")

    start_from = p["resume_from"] or p["init_from"]
    if start_from:
        model = _ngram.NGramModel.load(start_from)
        if model.vocab_size < tokenizer.vocab_size:
            raise EngineError("vocab_mismatch", "The checkpoint's vocabulary is smaller than the tokenizer's.")
    else:
        model = _ngram.NGramModel(_ngram.order_for(run.model_cfg), vocab)
    if p["resume_from"]:
        run.restore(p["resume_from"])
    # DPO measures the policy against the base model it started from.
    reference = None
    if kind == "dpo":
        reference = _ngram.NGramModel.load(p["init_from"]) if p["init_from"] else model.copy()
    run.state("prepared", "Ready: a %d-gram count model on the CPU." % model.order,
              parameters=parameter_count(run.model_cfg), train_tokens=train_tokens, val_tokens=val_tokens,
              gradient_accumulation_steps=run.accumulation, effective_tokens_per_step=run.per_step,
              dtype="float32", peak_tflops=None, device=DEVICE, resumed_from=p["resume_from"] or None)
    ctx.log("The stand-in engine trains an n-gram count model (order %d) instead of a transformer; "
            "its losses are computed from those counts." % model.order)
    run.state("running", "Training.")

    max_steps = run.opt["max_steps"]
    eval_every, checkpoint_every = run.opt["eval_every_steps"], run.opt["checkpoint_every_steps"]
    batch_items = max(1, run.opt["micro_batch_size"]) * run.accumulation
    session_tokens = 0
    stop_reason = "max_steps"
    while run.step < max_steps:
        if ctx.cancelled:
            run.save(model, "cancelled", tokenizer)
            raise JobCancelled()
        began = time.monotonic()
        run.step += 1
        extra = {}
        if kind == "pretrain":
            loss_sum = loss_n = tokens = 0
            for start, end in _window(train, run.data_position, run.per_step):
                if loss_n < LOSS_SAMPLE_TOKENS:
                    s, n = model.loss(train, start, min(end, start + LOSS_SAMPLE_TOKENS - loss_n))
                    loss_sum, loss_n = loss_sum + s, loss_n + n
                model.add(train, start, end)
                tokens += end - start
                run.data_position = end
            train_loss = loss_sum / loss_n if loss_n else None
        else:
            batch = [train[(run.data_position + i) % len(train)] for i in range(batch_items)]
            run.data_position = (run.data_position + batch_items) % len(train)
            run.items_seen += len(batch)
            if kind == "sft":
                loss_sum = loss_n = 0
                for ids, targets in batch:
                    s, n = model.loss(ids, targets=targets)
                    loss_sum, loss_n = loss_sum + s, loss_n + n
                    model.add(ids, targets=targets)
                train_loss = loss_sum / loss_n if loss_n else None
                tokens = sum(len(ids) for ids, _ in batch)
            else:
                train_loss, extra = _preference_loss(kind, model, reference, batch, p)
                for (ids, targets), _ in batch:
                    model.add(ids, targets=targets)
                extra["pairs_seen"] = run.items_seen
                tokens = sum(len(c[0]) + len(r[0]) for c, r in batch)
        run.tokens_seen += tokens
        session_tokens += tokens
        run.last_train = train_loss
        val_loss = None
        stop = False
        if val and (run.step % eval_every == 0 or run.step == max_steps):
            run.state("validating", "Measuring the held-back data.")
            val_loss = _validation_loss(kind, model, reference, val, p, run)
            stop = run.evaluated(val_loss)
            run.state("running", "Training.")
        run.metrics(train_loss, val_loss, tokens, time.monotonic() - began, **extra)
        if stop:
            stop_reason = "validation_plateau"
            ctx.log("Validation loss stopped improving; stopping early at step %d." % run.step)
        if stop or run.step == max_steps:
            run.save(model, "completed", tokenizer)
            break
        if run.step % checkpoint_every == 0:
            run.save(model, "interval", tokenizer)
    return run.result(stop_reason, session_tokens)


def _log_sigmoid(x):
    return -math.log1p(math.exp(-x)) if x >= 0 else x - math.log1p(math.exp(x))


def _preference_loss(kind, model, reference, batch, p):
    """DPO or ORPO loss of a batch of ((chosen ids, targets), (rejected ids, targets)) pairs
    under the current counts, with their preference statistics."""
    losses, wins, margins, chosen_rewards, rejected_rewards, nlls, ratio_losses = [], 0, [], [], [], [], []
    if kind == "dpo":
        settings = p["dpo"]
        beta = float(settings.get("beta", 0.1))
        smoothing = float(settings.get("label_smoothing", 0.0))
        chosen_weight = float(settings.get("chosen_weight", 0.0))
        for (c_ids, c_t), (r_ids, r_t) in batch:
            pc, pr = model.sequence_logprob(c_ids, c_t), model.sequence_logprob(r_ids, r_t)
            rc, rr = reference.sequence_logprob(c_ids, c_t), reference.sequence_logprob(r_ids, r_t)
            chosen, rejected = beta * (pc - rc), beta * (pr - rr)
            margin = chosen - rejected
            if settings.get("loss") == "hinge":
                loss = max(0.0, 1.0 - margin)
            else:
                loss = -(1 - smoothing) * _log_sigmoid(margin) - smoothing * _log_sigmoid(-margin)
            if chosen_weight > 0:
                loss += chosen_weight * -pc / max(1, sum(c_t))
            losses.append(loss)
            wins += margin > 0
            margins.append(margin)
            chosen_rewards.append(chosen)
            rejected_rewards.append(rejected)
        n = len(batch)
        return sum(losses) / n, {"preference_accuracy": wins / n, "reward_margin": sum(margins) / n,
                                  "chosen_reward": sum(chosen_rewards) / n, "rejected_reward": sum(rejected_rewards) / n,
                                  "beta": beta}
    weight = float(p["orpo"].get("preference_weight", 0.1))
    for (c_ids, c_t), (r_ids, r_t) in batch:
        mean_c = model.sequence_logprob(c_ids, c_t) / max(1, sum(c_t))
        mean_r = model.sequence_logprob(r_ids, r_t) / max(1, sum(r_t))
        log_odds = lambda lp: lp - math.log(max(1e-12, -math.expm1(lp)))
        ratio = log_odds(mean_c) - log_odds(mean_r)
        ratio_loss = -_log_sigmoid(ratio)
        nlls.append(-mean_c)
        ratio_losses.append(ratio_loss)
        losses.append(-mean_c + weight * ratio_loss)
        wins += ratio > 0
        margins.append(ratio)
    n = len(batch)
    return sum(losses) / n, {"preference_accuracy": wins / n, "preference_margin": sum(margins) / n,
                              "nll_loss": sum(nlls) / n, "odds_ratio_loss": sum(ratio_losses) / n,
                              "lambda_weight": weight}


def _validation_loss(kind, model, reference, val, p, run):
    if kind == "pretrain":
        end = min(len(val), max(2, min(VAL_SAMPLE_TOKENS, run.opt["eval_batches"] * run.per_micro)))
        s, n = model.loss(val, 1, end)
        return s / n if n else 0.0
    if kind == "sft":
        loss_sum = loss_n = 0
        for ids, targets in val:
            s, n = model.loss(ids, targets=targets)
            loss_sum, loss_n = loss_sum + s, loss_n + n
        return loss_sum / loss_n if loss_n else 0.0
    return _preference_loss(kind, model, reference, val, p)[0]


def _start(kind):
    def check(params):
        return _run_params(dict(params, kind=kind))
    return check


@job("run.pretrain", id_from="run_id", check=_start("pretrain"))
def run_pretrain(params, ctx):
    return _train(params, ctx)


@job("run.sft", id_from="run_id", check=_start("sft"))
def run_sft(params, ctx):
    return _train(params, ctx)


@job("run.dpo", id_from="run_id", check=_start("dpo"))
def run_dpo(params, ctx):
    return _train(params, ctx)


@job("run.orpo", id_from="run_id", check=_start("orpo"))
def run_orpo(params, ctx):
    return _train(params, ctx)

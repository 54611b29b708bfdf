"""Stand-in engine (the real engine is a PyTorch program that is not in this repository): the
one model the engine holds, shared by the modules that load, use and free models and read by
model.resident and external.telemetry (methods/residency.py).

The engine holds at most one model. `resident` is a plain dict guarded by `lock`; it is empty
when nothing is loaded, else it has "kind" ("checkpoint" or "external") and the fields below.

    from . import _state

    _state.hold("checkpoint", checkpoint_dir=d, tokenizer_dir=t)        # sample.model, run.*...
    _state.hold("external", session_id=s, source_id=i, source_fingerprint=f,
                device="cpu", device_name="...", backend="...", weight_dtype="float32",
                compute_dtype="float32", cache_dtype="float32", context_limit=n,
                cache_budget_bytes=b, state="loading")                  # external.load
    _state.update(state="loading", stage="weights", file=name, completed=i, total=n)
    _state.update(state="generating", context_used=tokens)              # external.generate
    _state.update(state="idle")
    _state.release()            # or release("external"): only when that kind is held
    _state.snapshot()           # a copy, or None when nothing is held

Every hold/update stamps "updated" (time.time()), which telemetry reports as the reading's age.
"""

import threading
import time

lock = threading.Lock()
resident = {}


def hold(kind, **fields):
    """Makes this the one resident model, replacing whatever was held."""
    with lock:
        resident.clear()
        resident.update(fields)
        resident["kind"] = kind
        resident["updated"] = time.time()


def update(**fields):
    """Changes fields of the resident model; does nothing when none is held."""
    with lock:
        if resident:
            resident.update(fields)
            resident["updated"] = time.time()


def release(kind=None):
    """Frees the resident model (only when it is of `kind`, if given); returns what was held."""
    with lock:
        if not resident or (kind is not None and resident.get("kind") != kind):
            return None
        held = dict(resident)
        resident.clear()
        return held


def snapshot():
    with lock:
        return dict(resident) if resident else None

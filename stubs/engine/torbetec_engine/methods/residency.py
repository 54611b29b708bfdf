"""Stand-in engine methods (the real engine is a PyTorch program that is not in this
repository): model.resident, which model the engine holds, and external.telemetry, what the
loaded external model uses. Both read the shared state in _state.py; the memory figures are
measured on this machine (the stand-in has no GPU, so the CUDA figures are null)."""

import os
import time

from . import _state
from ..core import method


@method("model.resident")
def model_resident(params):
    held = _state.snapshot()
    if held is None:
        return {"kind": None}
    if held["kind"] == "checkpoint":
        return {"kind": "checkpoint", "checkpoint_dir": held.get("checkpoint_dir"),
                "tokenizer_dir": held.get("tokenizer_dir")}
    return {"kind": held["kind"], "session_id": held.get("session_id"), "source_id": held.get("source_id"),
            "source_fingerprint": held.get("source_fingerprint")}


def _meminfo(key):
    """A /proc/meminfo figure in bytes, or None where there is no /proc."""
    try:
        with open("/proc/meminfo", encoding="ascii") as f:
            for line in f:
                name, _, rest = line.partition(":")
                if name == key:
                    return int(rest.split()[0]) * 1024
    except (OSError, ValueError, IndexError):
        pass
    return None


def _working_set():
    """This process's resident set size in bytes, or None where it cannot be read."""
    try:
        with open("/proc/self/statm", encoding="ascii") as f:
            return int(f.read().split()[1]) * os.sysconf("SC_PAGE_SIZE")
    except (OSError, ValueError, IndexError, AttributeError):
        return None


@method("external.telemetry")
def external_telemetry(params):
    held = _state.snapshot()
    if held is None or held["kind"] != "external":
        return None
    limit, used = held.get("context_limit"), held.get("context_used")
    return {
        "source_id": held.get("source_id") or "",
        "source_fingerprint": held.get("source_fingerprint") or "",
        "session_id": held.get("session_id"),
        "state": held.get("state") or "idle",
        "stage": held.get("stage"),
        "file": held.get("file"),
        "completed": held.get("completed"),
        "total": held.get("total"),
        "device": held.get("device") or "cpu",
        "device_name": held.get("device_name") or "",
        "backend": held.get("backend") or "",
        "weight_dtype": held.get("weight_dtype") or "",
        "compute_dtype": held.get("compute_dtype") or "",
        "cache_dtype": held.get("cache_dtype") or "",
        "context_limit": limit,
        "context_used": used,
        "context_remaining": limit - used if limit is not None and used is not None else None,
        "cache_budget_bytes": held.get("cache_budget_bytes"),
        "snapshot_age_seconds": max(0.0, time.time() - held["updated"]),
        "memory": {
            "process_working_set_bytes": _working_set(),
            "system_available_bytes": _meminfo("MemAvailable"),
            "cuda_allocated_bytes": None,
            "cuda_reserved_bytes": None,
            "gpu_total_used_bytes": None,
            "gpu_available_bytes": None,
            "cache_tensor_bytes": held.get("cache_tensor_bytes"),
        },
    }

"""Stand-in engine methods about the engine's own environment (env.info, env.smoke, env.torch)
and the settings page's demo job (job.demo), computed on the machine it runs on. The real
engine measures PyTorch; this one has no PyTorch of its own and says so in its answers."""

import importlib
import importlib.util
import os
import platform
import random
import sys
import time

from .residency import _meminfo
from ..core import ENGINE_VERSION, PROTOCOL_VERSION, job, method, param

NO_TORCH = "PyTorch is not installed in this interpreter; the stand-in engine computes in pure Python on the CPU."


def _torch():
    """The torch module when this interpreter has one, else None."""
    if importlib.util.find_spec("torch") is None:
        return None
    try:
        return importlib.import_module("torch")
    except Exception as e:  # a broken install counts as none
        print("engine: torch is present but does not import: %s" % e, file=sys.stderr, flush=True)
        return None


@method("env.info")
def env_info(params):
    torch = _torch()
    return {
        "python": {
            "version": platform.python_version(),
            "implementation": platform.python_implementation(),
            "executable": sys.executable,
        },
        "engine_version": ENGINE_VERSION,
        "protocol": PROTOCOL_VERSION,
        "platform": platform.platform(),
        "cpu_count": os.cpu_count(),
        "torch_present": torch is not None,
        "torch_version": getattr(torch, "__version__", None) if torch else None,
    }


@method("env.torch")
def env_torch(params):
    torch = _torch()
    if torch is None:
        return {"available": False, "cuda_available": False, "version": None, "reason": NO_TORCH}
    cuda = bool(torch.cuda.is_available())
    return {"available": True, "cuda_available": cuda, "version": str(torch.__version__),
            "cuda_version": getattr(torch.version, "cuda", None)}


def _matmul(a, b):
    columns = list(zip(*b))
    return [[sum(x * y for x, y in zip(row, column)) for column in columns] for row in a]


@method("env.smoke")
def env_smoke(params):
    """Times a small matrix multiply in Python and checks it against a second, independent
    product (A(Bv) against (AB)v)."""
    n = 64
    rng = random.Random(1)
    a = [[rng.uniform(-1, 1) for _ in range(n)] for _ in range(n)]
    b = [[rng.uniform(-1, 1) for _ in range(n)] for _ in range(n)]
    start = time.perf_counter()
    c = _matmul(a, b)
    seconds = time.perf_counter() - start
    v = [rng.uniform(-1, 1) for _ in range(n)]
    bv = [sum(x * y for x, y in zip(row, v)) for row in b]
    abv = [sum(x * y for x, y in zip(row, bv)) for row in a]
    cv = [sum(x * y for x, y in zip(row, v)) for row in c]
    ok = all(abs(p - q) < 1e-9 for p, q in zip(abv, cv))
    torch = _torch()
    return {
        "ok": ok,
        "reason": NO_TORCH if torch is None else "The stand-in engine computed on the CPU in pure Python, not with PyTorch.",
        "python_version": platform.python_version(),
        "torch_version": str(torch.__version__) if torch else None,
        "cuda_build_version": getattr(torch.version, "cuda", None) if torch else None,
        "device": "cpu",
        "matrix_size": n,
        "matmul_milliseconds": seconds * 1000.0,
        "matmul_tflops": 2.0 * n ** 3 / seconds / 1e12 if seconds > 0 else None,
        "total_memory_bytes": _meminfo("MemTotal"),
    }


def _demo_params(params):
    return {"steps": param(params, "steps", int, 5), "step_seconds": param(params, "step_seconds", float, 0.2)}


@job("job.demo", check=_demo_params)
def job_demo(params, ctx):
    """Counts `steps` steps of `step_seconds` each, reporting each one; stops when cancelled."""
    steps, step_seconds = params["steps"], params["step_seconds"]
    for step in range(1, steps + 1):
        ctx.check()
        time.sleep(step_seconds)
        ctx.check()
        ctx.progress(force=True, step=step, steps=steps, fraction=step / steps)
    return {"steps": steps}

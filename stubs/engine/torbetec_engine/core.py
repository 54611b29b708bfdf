"""Stand-in for the TORBETEC engine (the real one is a PyTorch program that is not in this
repository): the protocol loop, the method registry and the job lifecycle. Python 3 standard
library only.

Wire: one UTF-8 JSON object per line. Requests arrive on stdin, responses and events leave on
stdout; stderr is free text that the client keeps for its error messages.

    -> {"type":"request","id":"7","method":"area.action","params":{...}}
    <- {"type":"response","id":"7","result":...}
    <- {"type":"response","id":"7","error":{"code":"...","message":"...","data":null}}
    <- {"type":"event","method":"job.progress","job_id":"j-3","params":{...}}

Adding a method: put a module in torbetec_engine/methods/ (every module there is imported at
start) and register a handler. It gets the params as a dict and returns the result (snake_case
names, anything json.dumps accepts). Raise EngineError(code, message) or BadParams(message) to
answer with an error; param(params, "name", kind) reads a parameter or raises BadParams.

    from ..core import method, job, param, EngineError

    @method("tokenizer.list")
    def tokenizer_list(params):
        root = param(params, "root", str)
        return {"tokenizers": [...], "broken": []}

Adding a job: the handler also gets a JobContext and runs on the single job worker thread.
The client gets {"job_id": ...} at once; the core emits job.started {method}, then whatever the
handler emits, then exactly one of job.completed {method, result} (the handler's return
value), job.failed {method, message} (it raised) or job.cancelled {method} (it raised
JobCancelled, which ctx.check() does once job.cancel was asked).

    @job("tokenizer.train", check=read_train_params)  # check: validates before the start is
    def tokenizer_train(params, ctx):                 # answered (BadParams -> error response);
                                                      # id_from="run_id": the job id is that param
        for i, f in enumerate(files):
            ctx.check()                     # JobCancelled once cancel was asked; ctx.cancelled reads the flag
            ctx.progress(stage="reading", fraction=i / len(files))  # job.progress, throttled
            ctx.log("read " + f)            # "log" {message}
            ctx.emit("run.metrics", {...})  # any other event, sent as given
        return {"tokenizer": {...}}

Request handlers each run on their own thread, so a slow one never holds up ping; ping,
shutdown and job.cancel are answered on the reader thread.
"""

import json
import os
import sys
import threading
import time
import traceback

ENGINE_VERSION = "0.1.0-standin"
PROTOCOL_VERSION = 1

_methods = {}
_jobs = {}
_REQUIRED = object()


class EngineError(Exception):
    """An error the caller sees as the response's error object."""

    def __init__(self, code, message, data=None):
        super().__init__(message)
        self.code = code
        self.message = message
        self.data = data


class BadParams(EngineError):
    def __init__(self, message, data=None):
        super().__init__("bad_params", message, data)


class JobCancelled(Exception):
    """Raised inside a job when its cancellation was asked; ends it with job.cancelled."""


def method(name):
    """Registers a request/response handler: fn(params) -> result."""

    def register(fn):
        _methods[name] = fn
        return fn

    return register


def job(name, id_from=None, check=None):
    """Registers a job handler: fn(params, ctx) -> result. id_from names a parameter whose
    string value becomes the job id (e.g. "run_id"). check(params), when given, runs before the
    job starts: an EngineError it raises answers the start call, and a value it returns replaces
    the params."""

    def register(fn):
        _jobs[name] = (fn, id_from, check)
        return fn

    return register


def param(params, name, kind=None, default=_REQUIRED):
    """The parameter `name`, checked against `kind` (a type or tuple of types); BadParams when
    it is missing (and has no default) or of the wrong kind. None counts as missing."""
    value = params.get(name)
    if value is None:
        if default is _REQUIRED:
            raise BadParams("Missing parameter '%s'." % name)
        return default
    if kind is not None:
        kinds = kind if isinstance(kind, tuple) else (kind,)
        # JSON numbers: an int is accepted where a float is asked; a bool is never a number.
        if float in kinds and isinstance(value, int) and not isinstance(value, bool):
            value = float(value)
        if not isinstance(value, kinds) or (isinstance(value, bool) and bool not in kinds):
            raise BadParams("Parameter '%s' must be %s." % (name, " or ".join(k.__name__ for k in kinds)))
    return value


class _Wire:
    def __init__(self, stream):
        self._stream = stream
        self._lock = threading.Lock()

    def send(self, message):
        line = json.dumps(message, ensure_ascii=False, separators=(",", ":"), allow_nan=False)
        with self._lock:
            self._stream.write(line + "\n")
            self._stream.flush()

    def respond(self, request_id, result):
        self.send({"type": "response", "id": request_id, "result": result})

    def fail(self, request_id, code, message, data=None):
        self.send({"type": "response", "id": request_id,
                   "error": {"code": code, "message": message, "data": data}})

    def event(self, name, job_id, params):
        self.send({"type": "event", "method": name, "job_id": job_id, "params": params})


class JobContext:
    """What a job handler gets besides its params."""

    def __init__(self, engine, job_id, name, interval):
        self._engine = engine
        self.job_id = job_id
        self.method = name
        self._cancel = threading.Event()
        self._interval = interval
        self._last_progress = 0.0

    @property
    def cancelled(self):
        return self._cancel.is_set()

    def check(self):
        """Raises JobCancelled once cancellation was asked."""
        if self._cancel.is_set():
            raise JobCancelled()

    def emit(self, event, params=None):
        self._engine.wire.event(event, self.job_id, params if params is not None else {})

    def progress(self, force=False, **fields):
        """job.progress with the job's method; at most one per event interval unless forced."""
        now = time.monotonic()
        if not force and now - self._last_progress < self._interval:
            return
        self._last_progress = now
        fields["method"] = self.method
        self.emit("job.progress", fields)

    def log(self, message):
        self.emit("log", {"message": message})


class Engine:
    def __init__(self, stdin, stdout):
        self.wire = _Wire(stdout)
        self._stdin = stdin
        self._job_lock = threading.Lock()
        self._current = None  # (JobContext, Thread)
        self._counter = 0
        try:
            self._interval = float(os.environ.get("TORBETEC_EVENT_INTERVAL", "0.1"))
        except ValueError:
            self._interval = 0.1

    def run(self):
        for line in self._stdin:
            line = line.strip()
            if not line:
                continue
            try:
                message = json.loads(line)
            except ValueError as e:
                print("engine: unreadable line: %s" % e, file=sys.stderr, flush=True)
                continue
            if not isinstance(message, dict) or message.get("type") != "request":
                print("engine: not a request: %.200s" % line, file=sys.stderr, flush=True)
                continue
            if self._dispatch(message):
                break
        self._stop_job()

    def _dispatch(self, message):
        """Handles one request; True when the engine should stop."""
        request_id = message.get("id")
        name = message.get("method")
        params = message.get("params")
        if params is None:
            params = {}
        if not isinstance(params, dict):
            self.wire.fail(request_id, "bad_params", "Params must be a JSON object.")
            return False

        if name == "ping":
            protocol = params.get("protocol", PROTOCOL_VERSION)
            if protocol != PROTOCOL_VERSION:
                self.wire.fail(request_id, "protocol_mismatch",
                               "The engine speaks protocol %d, not %s." % (PROTOCOL_VERSION, protocol))
            else:
                self.wire.respond(request_id, {"protocol": PROTOCOL_VERSION, "engine_version": ENGINE_VERSION,
                                               "pid": os.getpid()})
            return False
        if name == "shutdown":
            self.wire.respond(request_id, {})
            return True
        if name == "job.cancel":
            self._cancel(request_id, params)
            return False
        if name in _jobs:
            self._start_job(request_id, name, params)
            return False
        if name in _methods:
            threading.Thread(target=self._call, args=(request_id, name, params), daemon=True).start()
            return False
        self.wire.fail(request_id, "unknown_method", "The engine has no method '%s'." % name)
        return False

    def _call(self, request_id, name, params):
        try:
            result = _methods[name](params)
        except EngineError as e:
            self.wire.fail(request_id, e.code, e.message, e.data)
            return
        except Exception as e:
            traceback.print_exc(file=sys.stderr)
            self.wire.fail(request_id, "internal", "%s failed: %s" % (name, e))
            return
        self.wire.respond(request_id, result)

    def _cancel(self, request_id, params):
        job_id = params.get("job_id")
        if not isinstance(job_id, str) or not job_id:
            self.wire.fail(request_id, "bad_params", "Missing parameter 'job_id'.")
            return
        with self._job_lock:
            current = self._current
            hit = current is not None and current[0].job_id == job_id
            if hit:
                current[0]._cancel.set()
        self.wire.respond(request_id, {"job_id": job_id, "cancelled": hit})

    def _start_job(self, request_id, name, params):
        handler, id_from, check = _jobs[name]
        if check is not None:
            try:
                checked = check(params)
            except EngineError as e:
                self.wire.fail(request_id, e.code, e.message, e.data)
                return
            if checked is not None:
                params = checked
        with self._job_lock:
            if self._current is not None:
                self.wire.fail(request_id, "busy", "The engine is already running '%s'." % self._current[0].method,
                               {"job_id": self._current[0].job_id})
                return
            job_id = params.get(id_from) if id_from else None
            if not isinstance(job_id, str) or not job_id:
                self._counter += 1
                job_id = "j-%d" % self._counter
            ctx = JobContext(self, job_id, name, self._interval)
            thread = threading.Thread(target=self._run_job, args=(ctx, handler, params), daemon=True)
            self._current = (ctx, thread)
            # The answer goes out before the worker starts, so job.started follows it.
            self.wire.respond(request_id, {"job_id": job_id})
            thread.start()

    def _run_job(self, ctx, handler, params):
        name = ctx.method
        ctx.emit("job.started", {"method": name})
        try:
            end = ("job.completed", {"method": name, "result": handler(params, ctx)})
        except JobCancelled:
            end = ("job.cancelled", {"method": name})
        except EngineError as e:
            end = ("job.failed", {"method": name, "message": e.message, "code": e.code})
        except Exception as e:
            traceback.print_exc(file=sys.stderr)
            end = ("job.failed", {"method": name, "message": "%s failed: %s" % (name, e)})
        # The slot is freed with the terminal event, so a start sent on seeing it is not refused.
        with self._job_lock:
            self._current = None
            ctx.emit(*end)

    def _stop_job(self, wait=10.0):
        with self._job_lock:
            current = self._current
        if current is not None:
            current[0]._cancel.set()
            current[1].join(wait)


def main():
    # The protocol owns stdout; anything a handler prints goes to stderr instead.
    stdout = open(sys.stdout.fileno(), "w", encoding="utf-8", newline="\n", closefd=False)
    stdin = open(sys.stdin.fileno(), "r", encoding="utf-8", closefd=False)
    sys.stdout = sys.stderr
    from . import methods  # noqa: F401  (registers every method module)
    Engine(stdin, stdout).run()
    stdout.flush()

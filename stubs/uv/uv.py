#!/usr/bin/env python3
"""A stand-in for the uv installer (release 0.12.10), because the pinned Windows build that
TORBETEC's provisioning downloads cannot run on this machine and nothing may be downloaded here.
Seed it as <Tools>/uv/uv.exe (executable) and provisioning uses it as its cached uv.

It does, for real, the commands the provisioning code runs:
  uv --version
  uv venv PATH --python X.Y     a venv made by an interpreter of that version found on this machine
                                (python3 when there is none; it says so), laid out the Windows way
                                the code expects: Scripts/python.exe and Lib/site-packages
  uv pip install --python PY [--target DIR] [--require-hashes] [--reinstall] -r LOCK [index options]
                                downloads nothing: a pinned wheel found in the cache
                                ($UV_CACHE_DIR/wheels) must match one of the lock's sha256 hashes
                                and is unpacked; any other pin is recorded as an installed
                                dist-info marked "not downloaded".
"""
import glob
import hashlib
import os
import re
import shutil
import subprocess
import sys
import zipfile

VERSION = "0.12.10"
VALUED = {"--python", "--target", "-r", "--index-url", "--extra-index-url", "--index-strategy",
          "--only-binary"}


def fail(message, code=2):
    print("error: " + message, file=sys.stderr)
    sys.exit(code)


def options(args):
    flags, values, positional, i = set(), {}, [], 0
    while i < len(args):
        a = args[i]
        if a in VALUED:
            if i + 1 >= len(args):
                fail("%s needs a value" % a)
            values.setdefault(a, []).append(args[i + 1])
            i += 1
        elif a.startswith("-"):
            flags.add(a)
        else:
            positional.append(a)
        i += 1
    return flags, values, positional


def interpreter(version):
    """An interpreter of the requested major.minor, checked by running it; python3 otherwise."""
    candidates = [shutil.which("python" + version)]
    candidates += sorted(glob.glob(os.path.expanduser("~/.pyenv/versions/%s*/bin/python3" % version)), reverse=True)
    for c in filter(None, candidates):
        try:
            out = subprocess.run([c, "-c", "import sys; print('%d.%d' % sys.version_info[:2])"],
                                 capture_output=True, text=True, timeout=30)
        except OSError:
            continue
        if out.returncode == 0 and out.stdout.strip() == version:
            return c
    fallback = shutil.which("python3") or sys.executable
    print("warning: no Python %s on this machine and the stand-in downloads none; using %s"
          % (version, fallback), file=sys.stderr)
    return fallback


def venv(args):
    flags, values, positional = options(args)
    if not positional:
        fail("venv needs a path")
    path = os.path.abspath(positional[0])
    python = interpreter(values.get("--python", ["3"])[0])
    print("Using CPython at %s" % python, file=sys.stderr)
    made = subprocess.run([python, "-m", "venv", "--clear", "--without-pip", path])
    if made.returncode != 0:
        fail("could not create the environment at %s" % path, 1)
    # The Windows layout: a Scripts/python.exe that runs the venv's interpreter (a file, not a
    # link), and Lib/site-packages on the interpreter's path through a .pth file.
    scripts, site = os.path.join(path, "Scripts"), os.path.join(path, "Lib", "site-packages")
    os.makedirs(scripts, exist_ok=True)
    os.makedirs(site, exist_ok=True)
    exe = os.path.join(scripts, "python.exe")
    with open(exe, "w") as f:
        f.write('#!/bin/sh\nexec "%s" "$@"\n' % os.path.join(path, "bin", "python"))
    os.chmod(exe, 0o755)
    for purelib in glob.glob(os.path.join(path, "lib", "python*", "site-packages")):
        with open(os.path.join(purelib, "_windows_layout.pth"), "w") as f:
            f.write(site + "\n")
    print("Creating virtual environment at: %s" % path, file=sys.stderr)


def parse_lock(path, require_hashes):
    pins, current = [], None
    for raw in open(path, encoding="utf-8"):
        line = raw.strip().rstrip("\\").strip()
        if not line or line.startswith("#") or line.startswith("--index-url") or line.startswith("--extra-index-url"):
            continue
        m = re.match(r"^--hash=sha256:([0-9a-fA-F]{64})$", line)
        if m and current:
            current[2].append(m.group(1).lower())
            continue
        m = re.match(r"^([A-Za-z0-9][A-Za-z0-9._-]*)==(\S+)$", line)
        if m:
            current = (m.group(1), m.group(2), [])
            pins.append(current)
        elif require_hashes:
            fail("In --require-hashes mode, all requirements must be pinned with ==: %s" % line)
    if require_hashes:
        for name, version, hashes in pins:
            if not hashes:
                fail("In --require-hashes mode, all requirements must have a hash: %s==%s" % (name, version))
    return pins


def norm(name):
    return re.sub(r"[-_.]+", "_", name).lower()


def remove(site, name):
    """Uninstalls every dist-info of this name, with the files its RECORD lists."""
    for info in glob.glob(os.path.join(site, "*.dist-info")):
        if norm(os.path.basename(info).rsplit("-", 1)[0]) != norm(name):
            continue
        record = os.path.join(info, "RECORD")
        if os.path.exists(record):
            for row in open(record, encoding="utf-8"):
                target = os.path.normpath(os.path.join(site, row.split(",")[0]))
                if target.startswith(os.path.abspath(site) + os.sep) and os.path.isfile(target):
                    os.remove(target)
        shutil.rmtree(info, ignore_errors=True)


def installed_version(site, name):
    for info in glob.glob(os.path.join(site, "*.dist-info")):
        base = os.path.basename(info)[:-len(".dist-info")]
        if norm(base.rsplit("-", 1)[0]) == norm(name):
            return base.rsplit("-", 1)[1]
    return None


def pip_install(args):
    flags, values, positional = options(args)
    python = values.get("--python", [None])[0]
    if not python or not os.path.isfile(python):
        fail("No interpreter found at %s" % python)
    target = values.get("--target", [None])[0]
    # An interpreter at <env>/Scripts/python.exe installs into <env>/Lib/site-packages.
    site = os.path.abspath(target) if target else os.path.join(os.path.dirname(os.path.dirname(python)), "Lib", "site-packages")
    locks = values.get("-r", [])
    if not locks:
        fail("pip install needs -r LOCK")
    pins = [p for lock in locks for p in parse_lock(lock, "--require-hashes" in flags)]
    caches = [os.path.join(os.environ["UV_CACHE_DIR"], "wheels")] if os.environ.get("UV_CACHE_DIR") else []
    # Everything is resolved and checked before anything is installed.
    plan = []
    for name, version, hashes in pins:
        wheels = [w for c in caches for w in glob.glob(os.path.join(c, "*.whl"))
                  if [norm(os.path.basename(w).split("-")[0])] + os.path.basename(w).split("-")[1:2] == [norm(name), version]]
        wheel = wheels[0] if wheels else None
        if wheel and hashes:
            digest = hashlib.sha256(open(wheel, "rb").read()).hexdigest()
            if digest not in hashes:
                fail("Hash mismatch for `%s==%s`\n  Expected:\n%s  Computed:\n    sha256:%s"
                     % (name, version, "".join("    sha256:%s\n" % h for h in hashes), digest), 1)
        plan.append((name, version, hashes, wheel))
    os.makedirs(site, exist_ok=True)
    done = 0
    for name, version, hashes, wheel in plan:
        if installed_version(site, name) == version and "--reinstall" not in flags:
            continue
        remove(site, name)
        if wheel:
            with zipfile.ZipFile(wheel) as z:
                z.extractall(site)  # zipfile drops absolute and ".." parts of entry names
            print(" + %s==%s" % (name, version), file=sys.stderr)
        else:
            info = os.path.join(site, "%s-%s.dist-info" % (name.replace("-", "_").lower(), version))
            os.makedirs(info)
            with open(os.path.join(info, "METADATA"), "w", encoding="utf-8") as f:
                f.write("Metadata-Version: 2.1\nName: %s\nVersion: %s\n\n" % (name, version))
            with open(os.path.join(info, "INSTALLER"), "w", encoding="utf-8") as f:
                f.write("uv-stand-in (recorded, not downloaded; pinned sha256 %s)\n" % ", ".join(hashes))
            print(" + %s==%s (recorded; no local wheel)" % (name, version), file=sys.stderr)
        done += 1
    print("Installed %d packages into %s" % (done, site), file=sys.stderr)


def main(argv):
    if argv[:1] == ["--version"]:
        print("uv %s (TORBETEC stand-in)" % VERSION)
    elif argv[:1] == ["venv"]:
        venv(argv[1:])
    elif argv[:2] == ["pip", "install"]:
        pip_install(argv[2:])
    else:
        fail("the uv stand-in does not do: %s" % " ".join(argv))


if __name__ == "__main__":
    main(sys.argv[1:])

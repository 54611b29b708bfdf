"""Stand-in for the TORBETEC vision worker and the engine's vision catalogue methods (the real
worker runs diffusers/PyTorch pipelines in the vision runtime and is not in this repository).
Python 3 standard library only.

Engine methods: vision.catalog_list {root} and the job vision.catalog_download {model_id, root}.
The catalogues (vision_catalog.json, caption_catalog.json in ../catalog/) list the stand-in's own
tiny image model and captioner, whose files lie beside them in <folder_name>/ and are copied from
there (an entry without them is fetched from its pinned revision); a relative card_url names a file there.

Worker: VisionService runs `python -m torbetec_engine.methods.vision <operation> <request json>`
in the engine root. Every output line on stdout is one JSON object: {"progress": {...}} while
working, then {"result": ...}; a failure writes {"error": {"code", "message"}} and exits with 1.

    shapes-create {root, count, seed}            a zip of palette shapes scenes (PNG at 64/128/256
                                                 px) with captions in en/de/ro -> {path}
    shapes-inspect {path}                        the zip's scene list -> {scenes, sizes, palette}
    shapes-plan {root, dataset, size, lesson, device, seed, steps, batch_size, learning_rate,
                 checkpoint_every, sample_prompt, resume?}                       -> plan
    generate-plan {checkpoint, prompt, device, seed, temperature, size, recording?|root,
                   dataset?, scene?}                                             -> plan
    shapes-run {plan}   train: counts of caption tokens over palette colours per image cell,
                        checkpoints, validation overlap -> {path: run folder}
                        generate: samples the image cell row by row -> {path: recording}
    catalog-plan {model, folder, device, prompt, seed, steps, width, height, latent_channels,
                  guidance, recording}                                           -> plan
    catalog-run {plan}   no diffusion pipeline: the downloaded model file is a counting image model
                         (as shapes-run trains) that paints the plan's prompt with its seed at its
                         size (width) -> {path: recording}
    caption {image, language}                    finds the palette shapes in a PNG -> {caption, objects}
    caption-train {images: [{path, caption}], steps, seed}
                                                 three count-based captioners (arms), validation
                                                 loss per arm -> run summary
"""

import array
import base64
import hashlib
import json
import math
import os
import pathlib
import random
import re
import shutil
import struct
import sys
import time
import urllib.parse
import urllib.request
import uuid
import zipfile
import zlib

from ..core import EngineError, job, method, param
from . import _tok
from .models import _sha256_file

# ----------------------------------------------------------------------------- palette, captions

# RGB444 ids (r<<8 | g<<4 | b, each 0..15); index 0 is the background.
BACKGROUND = 4095
PALETTE = [BACKGROUND, 3874, 623, 692, 4066, 2621, 3970, 546, 733]
COLOURS = {
    3874: {"en": "red", "de": "rot", "ro": "roșu"},
    623: {"en": "blue", "de": "blau", "ro": "albastru"},
    692: {"en": "green", "de": "grün", "ro": "verde"},
    4066: {"en": "yellow", "de": "gelb", "ro": "galben"},
    2621: {"en": "purple", "de": "lila", "ro": "mov"},
    3970: {"en": "orange", "de": "orange", "ro": "portocaliu"},
    546: {"en": "dark grey", "de": "dunkelgrau", "ro": "gri închis"},
    733: {"en": "cyan", "de": "türkis", "ro": "turcoaz"},
}
SHAPES = {
    "circle": {"en": "circle", "de": "Kreis", "ro": "cerc"},
    "ellipse": {"en": "ellipse", "de": "Oval", "ro": "elipsă"},
    "square": {"en": "square", "de": "Quadrat", "ro": "pătrat"},
    "rectangle": {"en": "rectangle", "de": "Rechteck", "ro": "dreptunghi"},
    "triangle": {"en": "triangle", "de": "Dreieck", "ro": "triunghi"},
    "star": {"en": "star", "de": "Stern", "ro": "stea"},
}
VERTICAL = [{"en": "top", "de": "oben", "ro": "sus"}, {"en": "middle", "de": "mitte", "ro": "mijloc"},
            {"en": "bottom", "de": "unten", "ro": "jos"}]
HORIZONTAL = [{"en": "left", "de": "links", "ro": "stânga"}, {"en": "centre", "de": "zentrum", "ro": "centru"},
              {"en": "right", "de": "rechts", "ro": "dreapta"}]
JOIN = {"en": " and ", "de": " und ", "ro": " și "}
HOUSE = {"en": "house with {0} walls and {1} roof {2}", "de": "Haus mit Wänden {0} und Dach {1} {2}",
         "ro": "casă cu pereți {0} și acoperiș {1} {2}"}
LANGUAGES = ("en", "de", "ro")
# Scenes holding this shape in this colour are kept out of training: the "new combination" split.
HELD_OUT = ("star", 733)
SIZES = (64, 128, 256)
GRID = 32


def rgb(colour):
    return ((colour >> 8) * 17, ((colour >> 4) & 15) * 17, (colour & 15) * 17)


def tokens(caption):
    """The model's tokens: lower-case words (VisionService.ShapesTokens splits the same way)."""
    return re.findall(r"\w+", caption.lower())


def where(x, y, language):
    return VERTICAL[min(2, int(y * 3))][language] + " " + HORIZONTAL[min(2, int(x * 3))][language]


def describe(objects, language, house=False):
    if house:
        walls, roof = objects
        return HOUSE[language].format(COLOURS[walls["color"]][language], COLOURS[roof["color"]][language],
                                      where(walls["x"], walls["y"], language))
    parts = []
    for o in objects:
        colour, shape = COLOURS[o["color"]][language], SHAPES[o["shape"]][language]
        named = shape + " " + colour if language != "en" else colour + " " + shape
        parts.append(named + " " + where(o["x"], o["y"], language))
    return JOIN[language].join(parts)


# ----------------------------------------------------------------------------- PNG

def write_png(width, height, rows):
    """rows: bytes of width*3 RGB each."""
    raw = b"".join(b"\x00" + bytes(r) for r in rows)

    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data) & 0xFFFFFFFF)

    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b""))


def read_png(data):
    """(width, height, rows of RGB bytes) for 8-bit grey, RGB, grey+alpha, RGBA or palette PNGs."""
    if data[:8] != b"\x89PNG\r\n\x1a\n":
        raise EngineError("VISION_UNSUPPORTED_IMAGE", "Only PNG images can be read.")
    pos, idat, plte = 8, [], b""
    width = height = depth = kind = interlace = None
    while pos < len(data):
        length, name = struct.unpack(">I4s", data[pos:pos + 8])
        body = data[pos + 8:pos + 8 + length]
        pos += 12 + length
        if name == b"IHDR":
            width, height, depth, kind, _, _, interlace = struct.unpack(">IIBBBBB", body)
        elif name == b"PLTE":
            plte = body
        elif name == b"IDAT":
            idat.append(body)
        elif name == b"IEND":
            break
    channels = {0: 1, 2: 3, 3: 1, 4: 2, 6: 4}.get(kind)
    if depth != 8 or channels is None or interlace:
        raise EngineError("VISION_UNSUPPORTED_IMAGE", "Only 8-bit, non-interlaced PNG images can be read.")
    raw = zlib.decompress(b"".join(idat))
    stride = width * channels
    rows, previous, pos = [], bytearray(stride), 0
    for _ in range(height):
        filter_type, line = raw[pos], bytearray(raw[pos + 1:pos + 1 + stride])
        pos += 1 + stride
        for i in range(stride) if filter_type else ():
            a = line[i - channels] if i >= channels else 0
            b = previous[i]
            c = previous[i - channels] if i >= channels else 0
            if filter_type == 1:
                line[i] = (line[i] + a) & 255
            elif filter_type == 2:
                line[i] = (line[i] + b) & 255
            elif filter_type == 3:
                line[i] = (line[i] + ((a + b) >> 1)) & 255
            elif filter_type == 4:
                p = a + b - c
                pa, pb, pc = abs(p - a), abs(p - b), abs(p - c)
                line[i] = (line[i] + (a if pa <= pb and pa <= pc else b if pb <= pc else c)) & 255
        previous = line
        if kind == 2:
            rows.append(bytes(line))
        else:
            out = bytearray()
            for x in range(width):
                px = line[x * channels:(x + 1) * channels]
                if kind == 3:
                    out += plte[px[0] * 3:px[0] * 3 + 3]
                elif kind in (0, 4):
                    out += bytes((px[0],) * 3)
                else:
                    out += px[:3]
            rows.append(bytes(out))
    return width, height, rows


def nearest(r, g, b):
    """Index into PALETTE of the closest palette colour."""
    best, index = None, 0
    for i, colour in enumerate(PALETTE):
        pr, pg, pb = rgb(colour)
        d = (pr - r) ** 2 + (pg - g) ** 2 + (pb - b) ** 2
        if best is None or d < best:
            best, index = d, i
    return index


def cells(rows, grid=GRID):
    """The palette index at the centre of each of grid x grid cells."""
    height, width = len(rows), len(rows[0]) // 3
    out = []
    for cy in range(grid):
        row = rows[min(height - 1, int((cy + 0.5) * height / grid))]
        for cx in range(grid):
            x = min(width - 1, int((cx + 0.5) * width / grid)) * 3
            out.append(nearest(row[x], row[x + 1], row[x + 2]))
    return out


def cells_png(indices, size, grid=GRID):
    """A size x size PNG of a grid of palette indices, each cell a block of equal pixels."""
    rows = []
    for y in range(size):
        cy = y * grid // size
        line = bytearray()
        for x in range(size):
            line += bytes(rgb(PALETTE[indices[cy * grid + x * grid // size]]))
        rows.append(line)
    return write_png(size, size, rows)


# ----------------------------------------------------------------------------- scenes

def star_polygon(x, y, r):
    points = []
    for i in range(10):
        angle = -math.pi / 2 + i * math.pi / 5
        radius = r if i % 2 == 0 else r * 0.45
        points.append((x + radius * math.cos(angle), y + radius * math.sin(angle)))
    return points


def inside(o, px, py):
    dx, dy, r = px - o["x"], py - o["y"], o["r"]
    shape = o["shape"]
    if shape == "circle":
        return dx * dx + dy * dy <= r * r
    if shape == "ellipse":
        return (dx / r) ** 2 + (dy / (r * 0.6)) ** 2 <= 1
    if shape == "square":
        return abs(dx) <= r and abs(dy) <= r
    if shape == "rectangle":
        return abs(dx) <= r and abs(dy) <= r * 0.6
    if shape == "triangle":
        return -r <= dy <= r and abs(dx) <= (dy + r) / 2
    polygon, hit = star_polygon(o["x"], o["y"], r), False
    for i in range(len(polygon)):
        (x1, y1), (x2, y2) = polygon[i], polygon[i - 1]
        if (y1 > py) != (y2 > py) and px < (x2 - x1) * (py - y1) / (y2 - y1) + x1:
            hit = not hit
    return hit


def render(objects, size):
    """Rows of RGB bytes; later objects are drawn over earlier ones."""
    pixels = [bytearray(bytes(rgb(BACKGROUND)) * size) for _ in range(size)]
    for o in objects:
        colour = bytes(rgb(o["color"]))
        r = o["r"]
        for y in range(max(0, int((o["y"] - r) * size)), min(size, int((o["y"] + r) * size) + 1)):
            py = (y + 0.5) / size
            line = pixels[y]
            for x in range(max(0, int((o["x"] - r) * size)), min(size, int((o["x"] + r) * size) + 1)):
                if inside(o, (x + 0.5) / size, py):
                    line[x * 3:x * 3 + 3] = colour
    return pixels


def make_scene(rng, index, lesson):
    colours = list(COLOURS)
    if lesson == "house":
        x, y, r = rng.uniform(0.3, 0.7), rng.uniform(0.45, 0.75), rng.uniform(0.12, 0.2)
        walls, roof = rng.sample(colours, 2)
        objects = [{"shape": "square", "color": walls, "x": x, "y": y, "r": r},
                   {"shape": "triangle", "color": roof, "x": x, "y": y - 2 * r, "r": r}]
    else:
        count = 1 if lesson == "single" else rng.randint(2, 3)
        objects = []
        for _ in range(200):
            if len(objects) == count:
                break
            o = {"shape": rng.choice(list(SHAPES)), "color": rng.choice(colours),
                 "x": rng.uniform(0.2, 0.8), "y": rng.uniform(0.2, 0.8), "r": rng.uniform(0.1, 0.18)}
            near = [math.hypot(o["x"] - p["x"], o["y"] - p["y"]) < o["r"] + p["r"] for p in objects]
            # Overlap scenes want their shapes to touch; the others keep them apart.
            if lesson == "overlap" and objects and not any(near):
                o["x"], o["y"] = objects[-1]["x"] + rng.uniform(-0.1, 0.1), objects[-1]["y"] + rng.uniform(-0.1, 0.1)
            elif lesson != "overlap" and any(near):
                continue
            objects.append(o)
    scene_id = "s%05d" % index
    captions = {lang: [describe(objects, lang, lesson == "house")] for lang in LANGUAGES}
    held = any((o["shape"], o["color"]) == HELD_OUT for o in objects)
    draw = int(hashlib.sha256(scene_id.encode()).hexdigest()[:8], 16) % 10
    split = "combination" if held else "validation" if draw == 8 else "test" if draw == 9 else "train"
    return {"id": scene_id, "lesson": lesson, "split": split, "captions": captions,
            "objects": [dict(o, x=round(o["x"], 4), y=round(o["y"], 4), r=round(o["r"], 4)) for o in objects]}


def shapes_create(request):
    root, count = request["root"], int(request["count"])
    if not 1 <= count <= 4096:
        raise EngineError("VISION_BAD_REQUEST", "The scene count must be 1 to 4096.")
    rng = random.Random(int(request.get("seed", 0)))
    lessons = ("single", "multiple", "overlap", "house")
    folder = os.path.join(root, "material")
    os.makedirs(folder, exist_ok=True)
    path = os.path.join(folder, "palette-shapes-%d.zip" % count)
    scenes = []
    with zipfile.ZipFile(path + ".tmp", "w", zipfile.ZIP_STORED) as archive:
        for i in range(count):
            scene = make_scene(rng, i, lessons[i % len(lessons)])
            pixels = render(scene["objects"], 256)
            for size in SIZES:
                step = 256 // size
                rows = [bytes(b for x in range(0, 256, step) for b in line[x * 3:x * 3 + 3])
                        for line in pixels[::step]]
                archive.writestr("%d/%s.png" % (size, scene["id"]), write_png(size, size, rows))
            scenes.append(scene)
            progress(scene=i + 1, scenes=count)
        archive.writestr("scenes.json", json.dumps({"version": 1, "palette": PALETTE, "sizes": list(SIZES),
                                                    "scenes": scenes}, ensure_ascii=False))
    os.replace(path + ".tmp", path)
    return {"path": path, "scenes": count}


def read_material(path):
    if not os.path.isfile(path):
        raise EngineError("VISION_MATERIAL_MISSING", "The shapes material is missing: %s" % path)
    with zipfile.ZipFile(path) as archive:
        return json.loads(archive.read("scenes.json").decode("utf-8"))


def shapes_inspect(request):
    material = read_material(request["path"])
    return {"scenes": material["scenes"], "sizes": material["sizes"], "palette": material["palette"]}


# ----------------------------------------------------------------------------- model

K = len(PALETTE)


class Model:
    """Per caption token and image cell, decayed counts of the palette colour seen there; a
    caption's image is the product of its tokens' distributions over the prior's."""

    def __init__(self):
        self.prior = array.array("f", bytes(4 * GRID * GRID * K))
        self.counts = {}
        self.scale = 1.0
        self.step = 0

    def table(self, token):
        if token not in self.counts:
            self.counts[token] = array.array("f", bytes(4 * GRID * GRID * K))
        return self.counts[token]

    def learn(self, words, indices, rate):
        tables = [self.table(t) for t in set(words)]
        for cell, k in enumerate(indices):
            at = cell * K + k
            self.prior[at] += self.scale
            for table in tables:
                table[at] += self.scale
        # Growing the increment is the same as shrinking every earlier count by (1 - rate).
        self.scale /= max(1e-6, 1.0 - rate)
        if self.scale > 1e30:
            self.rescale()

    def rescale(self):
        for table in [self.prior] + list(self.counts.values()):
            for i in range(len(table)):
                table[i] /= self.scale
        self.scale = 1.0

    def log_probs(self, words, cell):
        base = cell * K
        prior = self.prior[base:base + K]
        total = sum(prior) + self.scale
        out = [math.log((p + self.scale / K) / total) for p in prior]
        for t in words:
            table = self.counts.get(t)
            if table is None:
                continue
            row = table[base:base + K]
            own = sum(row) + self.scale
            for k in range(K):
                out[k] += math.log((row[k] + (prior[k] + self.scale / K) / total * self.scale) / own) \
                    - math.log((prior[k] + self.scale / K) / total)
        return out

    def loss(self, words, indices, sample):
        total = 0.0
        for cell in sample:
            logs = self.log_probs(words, cell)
            top = max(logs)
            norm = top + math.log(sum(math.exp(v - top) for v in logs))
            total += norm - logs[indices[cell]]
        return total / len(sample)

    def sample(self, words, rng, temperature, cell):
        logs = self.log_probs(words, cell)
        if temperature <= 0:
            return max(range(K), key=lambda k: logs[k])
        top = max(logs)
        weights = [math.exp((v - top) / temperature) for v in logs]
        return rng.choices(range(K), weights)[0]

    def save(self, path, meta):
        header = json.dumps({"format": "palette-counts-1", "grid": GRID, "palette": PALETTE, "scale": self.scale,
                             "step": self.step, "vocabulary": list(self.counts)}).encode("utf-8")
        with open(path + ".tmp", "wb") as f:
            f.write(struct.pack(">I", len(header)) + header)
            for table in [self.prior] + list(self.counts.values()):
                data = zlib.compress(table.tobytes(), 6)
                f.write(struct.pack(">I", len(data)) + data)
        os.replace(path + ".tmp", path)
        with open(os.path.splitext(path)[0] + ".meta.json", "w", encoding="utf-8") as f:
            json.dump(meta, f)

    @staticmethod
    def load(path):
        if not os.path.isfile(path):
            raise EngineError("VISION_CHECKPOINT_MISSING", "The checkpoint is missing: %s" % path)
        with open(path, "rb") as f:
            data = f.read()
        length = struct.unpack(">I", data[:4])[0]
        header = json.loads(data[4:4 + length].decode("utf-8"))
        if header.get("format") != "palette-counts-1" or header.get("palette") != PALETTE:
            raise EngineError("VISION_CHECKPOINT_INVALID", "This is not a palette shapes checkpoint.")
        model, pos, tables = Model(), 4 + length, []
        while pos < len(data):
            size = struct.unpack(">I", data[pos:pos + 4])[0]
            table = array.array("f")
            table.frombytes(zlib.decompress(data[pos + 4:pos + 4 + size]))
            tables.append(table)
            pos += 4 + size
        model.prior, model.scale, model.step = tables[0], header["scale"], header["step"]
        model.counts = dict(zip(header["vocabulary"], tables[1:]))
        return model


def sha(value):
    return hashlib.sha256(json.dumps(value, sort_keys=True, ensure_ascii=False).encode("utf-8")).hexdigest()


def sealed(plan):
    plan.pop("plan_sha256", None)
    plan["plan_sha256"] = sha(plan)
    return plan


def check_seal(plan):
    given = plan.get("plan_sha256")
    if given != sha({k: v for k, v in plan.items() if k != "plan_sha256"}):
        raise EngineError("VISION_PLAN_CHANGED", "The plan does not match its hash.")


def model_bytes(vocabulary):
    return (vocabulary + 1) * GRID * GRID * K * 4


def shapes_plan(request):
    material = read_material(request["dataset"])
    lesson, size = request["lesson"], int(request["size"])
    if size not in SIZES:
        raise EngineError("VISION_BAD_REQUEST", "The training size must be 64, 128 or 256.")
    scenes = [s for s in material["scenes"] if s["split"] == "train" and lesson in ("all", s["lesson"])]
    if not scenes:
        raise EngineError("VISION_NO_SCENES", "The material has no training scenes for this lesson.")
    vocabulary = len({t for s in material["scenes"] for c in s["captions"].values() for t in tokens(c[0])})
    steps, batch = int(request["steps"]), int(request["batch_size"])
    rate = float(request["learning_rate"])
    if steps < 1 or batch < 1 or not 0 <= rate < 1:
        raise EngineError("VISION_BAD_REQUEST", "Steps and batch must be at least 1 and the rate below 1.")
    with open(request["dataset"], "rb") as f:
        digest = hashlib.sha256(f.read()).hexdigest()
    return sealed({
        "version": 1, "operation": "train", "dataset": {"path": request["dataset"], "sha256": digest,
                                                        "scenes": len(scenes)},
        "size": size, "lesson": lesson, "device": request["device"], "seed": int(request["seed"]),
        "steps": steps, "batch_size": batch, "learning_rate": rate, "lr_schedule": "constant",
        "checkpoint_every": max(1, int(request["checkpoint_every"])),
        "sample_prompt": request.get("sample_prompt") or "", "resume": request.get("resume"),
        "run_folder": os.path.join(request["root"], "runs", uuid.uuid4().hex),
        "model": {"grid": GRID, "palette": PALETTE, "vocabulary": vocabulary},
        "resources": {"required_memory_bytes": model_bytes(vocabulary),
                      "required_ram_bytes": model_bytes(vocabulary) + len(scenes) * GRID * GRID * 8},
    })


def generate_plan(request):
    checkpoint = request["checkpoint"]
    meta_path = os.path.splitext(checkpoint)[0] + ".meta.json"
    if not os.path.isfile(checkpoint) or not os.path.isfile(meta_path):
        raise EngineError("VISION_CHECKPOINT_MISSING", "The checkpoint is missing: %s" % checkpoint)
    with open(meta_path, encoding="utf-8") as f:
        meta = json.load(f)
    size = int(request.get("size") or meta["size"])
    recording = request.get("recording") or os.path.join(
        request["root"], "recordings", os.path.basename(os.path.dirname(checkpoint)),
        time.strftime("%Y%m%d-%H%M%S") + "-" + uuid.uuid4().hex[:6] + ".json")
    return sealed({
        "version": 1, "operation": "generate", "checkpoint": checkpoint, "prompt": request["prompt"],
        "tokens": tokens(request["prompt"]), "device": request.get("device") or "cpu",
        "seed": int(request["seed"]), "temperature": float(request.get("temperature", 1.0)), "size": size,
        "dataset": request.get("dataset"), "scene": request.get("scene"), "recording": recording,
        "resources": {"required_memory_bytes": os.path.getsize(checkpoint) + size * size * 4},
    })


def progress(**fields):
    emit({"progress": fields})


def emit(message):
    sys.__stdout__.write(json.dumps(message, ensure_ascii=False) + "\n")
    sys.__stdout__.flush()


def scene_cells(archive, scene, size):
    width, height, rows = read_png(archive.read("%d/%s.png" % (size, scene["id"])))
    return cells(rows)


def evaluate(generated, scene, size, archive):
    """Pixel and per-object agreement of a generated grid with the scene's own picture."""
    _, _, rows = read_png(archive.read("%d/%s.png" % (size, scene["id"])))
    truth = [nearest(row[x * 3], row[x * 3 + 1], row[x * 3 + 2]) for row in rows for x in range(size)]
    image = [generated[(y * GRID // size) * GRID + x * GRID // size] for y in range(size) for x in range(size)]
    exact = sum(a == b for a, b in zip(image, truth)) / len(truth)
    near = 0
    for y in range(size):
        for x in range(size):
            value = image[y * size + x]
            near += any(truth[yy * size + xx] == value for yy in range(max(0, y - 1), min(size, y + 2))
                        for xx in range(max(0, x - 1), min(size, x + 2)))
    objects = []
    for o in scene["objects"]:
        k = PALETTE.index(o["color"])
        own = {i for i in range(size * size) if truth[i] == k
               and inside(o, (i % size + 0.5) / size, (i // size + 0.5) / size)}
        drawn = {i for i in range(size * size) if image[i] == k}
        union = len(own | drawn)
        objects.append({"shape": o["shape"], "color": o["color"], "iou": len(own & drawn) / union if union else 0.0})
    matched = sum(o["iou"] >= 0.5 for o in objects)
    return {"scene": scene["id"], "split": scene["split"], "pixel_exact": exact, "pixel_near": near / len(truth),
            "objects": objects, "shapes_matched": matched,
            "object_iou_mean": sum(o["iou"] for o in objects) / len(objects) if objects else 0.0}


def draw(model, words, seed, temperature, size, report=True):
    rng = random.Random(seed)
    grid = []
    for cy in range(GRID):
        grid += [model.sample(words, rng, temperature, cy * GRID + cx) for cx in range(GRID)]
        if report:
            progress(row=(cy + 1) * size // GRID, rows=size)
    return grid


def recording_of(plan, model, grid, evaluation=None):
    record = {"version": 1, "kind": "palette-row-generation", "plan_sha256": plan["plan_sha256"],
              "checkpoint": plan["checkpoint"], "step": model.step, "prompt": plan["prompt"],
              "tokens": plan["tokens"], "known_tokens": [t for t in plan["tokens"] if t in model.counts],
              "seed": plan["seed"], "temperature": plan["temperature"], "size": plan["size"], "grid": GRID,
              "palette": PALETTE, "rows": [grid[r * GRID:(r + 1) * GRID] for r in range(GRID)],
              "final_image": "data:image/png;base64," + base64.b64encode(cells_png(grid, plan["size"])).decode(),
              "created": time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())}
    if evaluation is not None:
        record["evaluation"] = evaluation
    return record


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    _tok.write_json(path, value)


def run_generate(plan):
    model = Model.load(plan["checkpoint"])
    grid = draw(model, plan["tokens"], plan["seed"], plan["temperature"], plan["size"])
    evaluation = None
    if plan.get("dataset") and plan.get("scene") and plan["size"] in SIZES:
        material = read_material(plan["dataset"])
        scene = next((s for s in material["scenes"] if s["id"] == plan["scene"]), None)
        if scene is not None:
            with zipfile.ZipFile(plan["dataset"]) as archive:
                evaluation = evaluate(grid, scene, plan["size"], archive)
    write_json(plan["recording"], recording_of(plan, model, grid, evaluation))
    return {"path": plan["recording"]}


def run_train(plan):
    material = read_material(plan["dataset"]["path"])
    folder = plan["run_folder"]
    os.makedirs(folder, exist_ok=True)
    write_json(os.path.join(folder, "plan.json"), plan)
    lesson, size = plan["lesson"], plan["size"]
    chosen = [s for s in material["scenes"] if lesson in ("all", s["lesson"])]
    train = [s for s in chosen if s["split"] == "train"]
    validation = [s for s in chosen if s["split"] == "validation"][:8]
    model = Model.load(plan["resume"]) if plan.get("resume") else Model()
    rng = random.Random(plan["seed"])
    best, summary = None, {"plan_sha256": plan["plan_sha256"], "completed": False, "checkpoints": []}
    with zipfile.ZipFile(plan["dataset"]["path"]) as archive:
        grids = {s["id"]: scene_cells(archive, s, size) for s in train}
        sample = list(range(GRID * GRID))
        for step in range(1, plan["steps"] + 1):
            batch = [rng.choice(train) for _ in range(plan["batch_size"])]
            # The loss is measured before the batch is learned: how well the model predicted it.
            words = tokens(batch[0]["captions"]["en"][0])
            loss = model.loss(words, grids[batch[0]["id"]], rng.sample(sample, 128))
            for scene in batch:
                model.learn(tokens(rng.choice(scene["captions"][rng.choice(LANGUAGES)])), grids[scene["id"]],
                            plan["learning_rate"])
            model.step += 1
            progress(step=step, steps=plan["steps"], training_loss=loss)
            if step % plan["checkpoint_every"] == 0 or step == plan["steps"]:
                path = os.path.join(folder, "step-%d.pt" % model.step)
                model.save(path, {"size": size, "step": model.step, "lesson": lesson, "loss": loss})
                scores = [evaluate(draw(model, tokens(s["captions"]["en"][0]), plan["seed"], 0, size, False),
                                   s, size, archive) for s in validation]
                entry = {"step": model.step, "training_loss": loss}
                if scores:
                    entry["object_iou_mean"] = sum(s["object_iou_mean"] for s in scores) / len(scores)
                    entry["shape_match_fraction"] = (sum(s["shapes_matched"] for s in scores)
                                                     / max(1, sum(len(s["objects"]) for s in scores)))
                    if best is None or entry["object_iou_mean"] > best["object_iou_mean"]:
                        best = entry
                summary["checkpoints"].append(entry)
                summary["best_checkpoint"] = best
                if plan["sample_prompt"]:
                    sample_plan = dict(plan, checkpoint=path, prompt=plan["sample_prompt"],
                                       tokens=tokens(plan["sample_prompt"]), temperature=0.0)
                    grid = draw(model, sample_plan["tokens"], plan["seed"], 0, size, False)
                    write_json(os.path.join(folder, "samples", "step-%d.json" % model.step),
                               recording_of(sample_plan, model, grid))
                write_json(os.path.join(folder, "summary.json"), summary)
    summary["completed"] = True
    write_json(os.path.join(folder, "summary.json"), summary)
    return {"path": folder}


def shapes_run(request):
    plan = request["plan"]
    check_seal(plan)
    return run_train(plan) if plan["operation"] == "train" else run_generate(plan)


# ----------------------------------------------------------------------------- catalogue models

def catalog_plan(request):
    model, folder = request["model"], request["folder"]
    for entry in model.get("files", []):
        path = os.path.join(folder, entry["name"])
        if not os.path.isfile(path) or os.path.getsize(path) != entry["size_bytes"]:
            raise EngineError("VISION_MODEL_INCOMPLETE", "The model file %s is missing or incomplete." % entry["name"])
    measured = (model.get("measurement") or {}).get("vram_bytes")
    return sealed({
        "version": 1, "operation": "catalog-generate", "model_id": model["model_id"], "folder": folder,
        "checkpoint": os.path.join(folder, model["files"][0]["name"]), "tokens": tokens(request["prompt"]),
        "temperature": 1.0, "size": int(request["width"]),
        "revision": model.get("revision", ""), "device": request["device"], "prompt": request["prompt"],
        "seed": int(request["seed"]), "steps": int(request["steps"]), "width": int(request["width"]),
        "height": int(request["height"]), "latent_channels": int(request["latent_channels"]),
        "guidance": float(request["guidance"]), "recording": request["recording"],
        "resources": {"required_memory_bytes": measured or model.get("size_bytes", 0)},
    })


def catalog_run(request):
    check_seal(request["plan"])
    return run_generate(request["plan"])


# ----------------------------------------------------------------------------- captions

def components(grid, size):
    """Connected areas of one non-background palette colour: (index, cells) lists."""
    seen, found = [False] * len(grid), []
    for start, k in enumerate(grid):
        if k == 0 or seen[start]:
            continue
        stack, area = [start], []
        seen[start] = True
        while stack:
            at = stack.pop()
            area.append(at)
            x, y = at % size, at // size
            for nx, ny in ((x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1)):
                n = ny * size + nx
                if 0 <= nx < size and 0 <= ny < size and not seen[n] and grid[n] == k:
                    seen[n] = True
                    stack.append(n)
        if len(area) >= max(4, size * size // 400):
            found.append((k, area))
    return found


def classify(area, size):
    xs, ys = [a % size for a in area], [a // size for a in area]
    width, height = max(xs) - min(xs) + 1, max(ys) - min(ys) + 1
    fill = len(area) / (width * height)
    square = 0.8 <= width / height <= 1.25
    top = sum(1 for a in area if a // size == min(ys))
    if fill > 0.9:
        return "square" if square else "rectangle"
    if fill > 0.7:
        return "circle" if square else "ellipse"
    if top <= max(2, width // 4) and fill > 0.42:
        return "triangle"
    return "star"


def caption(request):
    with open(request["image"], "rb") as f:
        width, height, rows = read_png(f.read())
    language = request.get("language") if request.get("language") in LANGUAGES else "en"
    size = min(128, width, height)
    grid = []
    for y in range(size):
        row = rows[y * height // size]
        for x in range(size):
            at = (x * width // size) * 3
            grid.append(nearest(row[at], row[at + 1], row[at + 2]))
    # The commonest colour is the background, whatever it is.
    background = max(range(K), key=grid.count)
    grid = [0 if k == background else k for k in grid]
    objects = []
    for k, area in sorted(components(grid, size), key=lambda c: -len(c[1]))[:4]:
        objects.append({"shape": classify(area, size), "color": PALETTE[k],
                        "x": sum(a % size for a in area) / len(area) / size,
                        "y": sum(a // size for a in area) / len(area) / size, "pixels": len(area)})
    text = describe(objects, language) if objects else ""
    return {"caption": text, "objects": objects, "width": width, "height": height}


def image_features(path):
    with open(path, "rb") as f:
        _, _, rows = read_png(f.read())
    grid = cells(rows, 4)
    return ["c%d:%d" % (i, k) for i, k in enumerate(grid)], sorted({"h:%d" % k for k in grid})


def caption_train(request):
    """Three count-based captioners compared on held-out images: per-cell colour features
    (encoder), the colours present (encoder-free), and those plus the previous word
    (encoder-free-causal). Validation loss: mean negative log-likelihood per caption word."""
    images = request["images"]
    if len(images) < 2:
        raise EngineError("VISION_BAD_REQUEST", "Captioner training needs at least two captioned images.")
    steps = max(1, int(request.get("steps", 200)))
    rng = random.Random(int(request.get("seed", 0)))
    data = []
    for image in images:
        cells_, colours = image_features(image["path"])
        data.append((cells_, colours, tokens(image["caption"])))
    validation = data[::5]
    train = [d for i, d in enumerate(data) if i % 5] or data
    vocabulary = sorted({w for d in data for w in d[2]} | {"</s>"})
    arms = ("encoder", "encoder-free", "encoder-free-causal")
    counts = {arm: {} for arm in arms}
    totals = {arm: {} for arm in arms}
    started = time.monotonic()
    summary = {"plan_sha256": sha({"images": images, "steps": steps, "seed": request.get("seed", 0)}),
               "device": "cpu", "device_name": "CPU", "completed": False, "paired_decoder_init": True, "arms": {}}

    def features(arm, cells_, colours, previous):
        if arm == "encoder":
            return cells_
        return colours + (["p:" + previous] if arm == "encoder-free-causal" else [])

    def nll(arm, sample):
        cells_, colours, words = sample
        total, previous = 0.0, "<s>"
        for w in words + ["</s>"]:
            score = 0.0
            for f in features(arm, cells_, colours, previous):
                row = counts[arm].get(f, {})
                score += math.log((row.get(w, 0) + 1) / (totals[arm].get(f, 0) + len(vocabulary)))
            total -= score / max(1, len(features(arm, cells_, colours, previous)))
            previous = w
        return total / (len(words) + 1)

    every = max(1, steps // 50)
    for step in range(1, steps + 1):
        cells_, colours, words = rng.choice(train)
        for arm in arms:
            previous = "<s>"
            for w in words + ["</s>"]:
                for f in features(arm, cells_, colours, previous):
                    counts[arm].setdefault(f, {})[w] = counts[arm].get(f, {}).get(w, 0) + 1
                    totals[arm][f] = totals[arm].get(f, 0) + 1
                previous = w
        if step % every == 0 or step == steps:
            for arm in arms:
                loss = sum(nll(arm, v) for v in validation) / len(validation)
                entry = summary["arms"].setdefault(arm, {"best_val_loss": loss})
                entry.update(final_val_loss=loss, best_val_loss=min(entry["best_val_loss"], loss),
                             seconds=time.monotonic() - started, stopped_at=step)
                progress(arm=arm, step=step, steps=steps, validation_loss=loss)
    summary["completed"] = True
    return summary


# ----------------------------------------------------------------------------- downloads

CATALOG = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "catalog")


def _catalogue(name):
    path = os.path.join(CATALOG, name)
    if not os.path.isfile(path):
        return None
    with open(path, encoding="utf-8") as f:
        catalogue = json.load(f)
    for entry in catalogue.get("models", []) + catalogue.get("entries", []):
        entry["card_url"] = urllib.parse.urljoin(pathlib.Path(path).as_uri(), entry.get("card_url", ""))
    return catalogue


def _local_state(entry, root):
    folder = os.path.join(root, entry.get("folder_name") or entry.get("model_id") or entry.get("entry_id"))
    have = 0
    complete = bool(entry.get("files"))
    for f in entry.get("files", []):
        for candidate in (os.path.join(folder, f["name"]), os.path.join(folder, f["name"] + ".part")):
            if os.path.isfile(candidate):
                have += min(os.path.getsize(candidate), f["size_bytes"])
                break
        path = os.path.join(folder, f["name"])
        complete = complete and os.path.isfile(path) and os.path.getsize(path) == f["size_bytes"]
    return folder, complete, have


def _free(root):
    try:
        os.makedirs(root, exist_ok=True)
        return shutil.disk_usage(root).free
    except OSError:
        return None


def download_files(entry, folder, report, cancelled=lambda: False):
    """Fetches each file of the pinned revision, resuming a .part file, checking size and sha256."""
    total = sum(f["size_bytes"] for f in entry["files"])
    done = 0
    for f in entry["files"]:
        target = os.path.join(folder, f["name"])
        if os.path.isfile(target) and os.path.getsize(target) == f["size_bytes"]:
            done += f["size_bytes"]
            continue
        os.makedirs(os.path.dirname(target), exist_ok=True)
        part = target + ".part"
        have = os.path.getsize(part) if os.path.isfile(part) else 0
        url = "https://huggingface.co/%s/resolve/%s/%s" % (entry["repo"], entry["revision"], f["name"])
        request = urllib.request.Request(url, headers={"Range": "bytes=%d-" % have} if have else {})
        local = os.path.join(CATALOG, entry.get("folder_name") or "", f["name"])
        try:
            if os.path.isfile(local):
                response = open(local, "rb")
                response.seek(have)
            else:
                response = urllib.request.urlopen(request, timeout=60)
            with response, open(part, "ab" if have else "wb") as out:
                while True:
                    if cancelled():
                        return False
                    block = response.read(1 << 20)
                    if not block:
                        break
                    out.write(block)
                    have += len(block)
                    report(downloaded_bytes=done + have, total_bytes=total, file=f["name"])
        except OSError as e:
            raise EngineError("download_failed", "Downloading %s failed: %s" % (f["name"], e))
        if have != f["size_bytes"] or _sha256_file(part) != f["sha256"]:
            os.remove(part)
            raise EngineError("download_corrupt", "%s does not match its pinned size and hash." % f["name"])
        os.replace(part, target)
        done += f["size_bytes"]
    return True


@method("vision.catalog_list")
def catalog_list(params):
    root = param(params, "root", str)
    catalogue = _catalogue("vision_catalog.json")
    models = []
    for entry in (catalogue or {}).get("models", []):
        folder, complete, have = _local_state(entry, root)
        models.append(dict(entry, folder=folder, downloaded=complete, partial_bytes=0 if complete else have,
                           size_bytes=sum(f["size_bytes"] for f in entry.get("files", []))))
    note = "" if catalogue is not None else "The stand-in engine ships no vision catalogue (vision_catalog.json)."
    return {"note": note, "models": models, "free_bytes": _free(root)}


@job("vision.catalog_download")
def catalog_download(params, ctx):
    root = param(params, "root", str)
    model_id = param(params, "model_id", str)
    if not param(params, "licence_accepted", bool, False):
        raise EngineError("licence_required", "The licence must be accepted first.")
    entry = next((m for m in (_catalogue("vision_catalog.json") or {}).get("models", [])
                  if m.get("model_id") == model_id), None)
    if entry is None:
        raise EngineError("unknown_model", "The catalogue has no model '%s'." % model_id)
    if not entry.get("safety_checker") and not param(params, "safety_notice", bool, False):
        raise EngineError("safety_notice_required", "This model has no safety checker; that must be acknowledged.")
    folder, _, _ = _local_state(entry, root)
    if not download_files(entry, folder, lambda **f: ctx.progress(**f), lambda: ctx.cancelled):
        ctx.check()
    return {"model_id": model_id, "folder": folder}


def caption_catalog(request):
    catalogue = _catalogue("caption_catalog.json")
    entries = []
    for entry in (catalogue or {}).get("entries", []):
        folder, complete, have = _local_state(entry, request["root"])
        entries.append(dict(entry, folder=folder, state="ready" if complete else "partial" if have else "missing",
                            downloaded_bytes=have, size_bytes=sum(f["size_bytes"] for f in entry.get("files", []))))
    return {"entries": entries, "free_bytes": _free(request["root"])}


def caption_download(request):
    entry = next((e for e in (_catalogue("caption_catalog.json") or {}).get("entries", [])
                  if e.get("entry_id") == request["entry_id"]), None)
    if entry is None:
        raise EngineError("unknown_model", "The caption catalogue has no entry '%s'." % request["entry_id"])
    folder, _, _ = _local_state(entry, request["root"])
    download_files(entry, folder, progress)
    return {"folder": folder}


# ----------------------------------------------------------------------------- worker entry

OPERATIONS = {
    "shapes-create": shapes_create, "shapes-inspect": shapes_inspect, "shapes-plan": shapes_plan,
    "generate-plan": generate_plan, "shapes-run": shapes_run, "catalog-plan": catalog_plan,
    "catalog-run": catalog_run, "caption": caption, "caption-train": caption_train,
    "caption-catalog": caption_catalog, "caption-download": caption_download,
}


def main(argv):
    if len(argv) != 3 or argv[1] not in OPERATIONS:
        emit({"error": {"code": "VISION_BAD_REQUEST", "message": "usage: <operation> <request json>"}})
        return 2
    try:
        result = OPERATIONS[argv[1]](json.loads(argv[2]))
    except EngineError as e:
        emit({"error": {"code": e.code, "message": e.message}})
        return 1
    except (KeyError, ValueError, TypeError, OSError, zipfile.BadZipFile) as e:
        emit({"error": {"code": "VISION_FAILED", "message": "%s: %s" % (type(e).__name__, e)}})
        return 1
    emit({"result": result})
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))

"""Stand-in engine helper (not a method module; nothing here registers a method): the on-disk
format of a tokenizer folder and of a tokenized dataset folder, read for runs, sampling and
previews, and written by whoever builds them (tokenizer.train, dataset.tokenize). The real
engine keeps its own formats; this is the stand-in's, shaped by what Core reads back
(TokenizerInfo, DatasetInfo, SplitInfo/ShardInfo, all snake_case through TorbetecJson.Wire).

Tokenizer folder
    tokenizer.json  TokenizerInfo without "directory": {"tokenizer_id", "kind": "bpe"|"char"|"gpt2",
                    "vocab_size", "name", "eot_id", "unk_id", "created_utc",
                    "trained_on_characters", "dtype": "uint16"|"uint32"}. Listings add "directory".
    vocab.json      {"pieces": [str, ...],      the vocabulary; a piece's id is its index
                     "special": [str, ...],     pieces matched literally in text before anything
                                                else and never merged (at least unk and eot)
                     "unk": str|null, "eot": str|null,   which special pieces these are
                     "merges": [[a, b], ...]}   bpe/gpt2 only: merge rules by rank; a+b is a piece
    Encoding: special pieces first; the rest is cut into chunks (a word with its leading space,
    a number, a run of punctuation, a run of spaces); kind "char" maps each character to its
    piece, kind "bpe"/"gpt2" starts each chunk as characters and applies the merges by rank.
    A character with no piece becomes unk (or is dropped when there is none). Decoding joins
    the pieces.

Dataset folder
    manifest.json   DatasetInfo without "directory": {"schema_version": 1, "dataset_id", "name",
                    "tokenizer_id", "dtype", "created_utc", "total_tokens",
                    "source": {"file_count", "characters", "documents", "replaced_characters",
                               "skipped_records"},
                    "splits": {"train": {"token_count", "shards": [{"file": "train.bin", "tokens"}]},
                               "val": {...}}}   "val" is optional; shard "file" is relative to the
                                                folder in the manifest, listings resolve it.
    <shard files>   the split's token ids, little-endian unsigned, 2 bytes each for uint16 and
                    4 for uint32, shards concatenated in manifest order.

API
    load_tokenizer(folder) -> Tokenizer: .info (dict, tokenizer.json plus "directory"), .kind,
        .vocab_size, .eot_id, .unk_id, .pieces, .encode(text) -> [id], .encode_spans(text) ->
        [(id, start, end)] (character offsets into text), .decode(ids) -> str, .piece(id) -> str
    load_dataset(folder) -> Dataset: .meta (manifest dict plus "directory"), .train, .val
        (lists of ids; val may be empty), .tokenizer_id, .dtype
    write_tokenizer(folder, info, pieces, special, unk, eot, merges=None) -> info as written
    write_dataset(folder, manifest, splits) -> manifest as written; splits is {"train": ids,
        "val": ids}; fills dtype (unless given), total_tokens and splits.
    read_json(path) / write_json(path, value): the files above, UTF-8.
"""

import array
import json
import os
import re
import sys

TOKENIZER_FILE = "tokenizer.json"
VOCAB_FILE = "vocab.json"
MANIFEST_FILE = "manifest.json"

# A word with its leading space, a number, a run of other non-space characters, or spaces.
_CHUNK = re.compile(r" ?[^\W\d_]+| ?\d+| ?[^\s\w]+|\s+(?!\S)|\s+", re.UNICODE)


def read_json(path):
    with open(path, "r", encoding="utf-8") as f:
        return json.load(f)


def write_json(path, value):
    temp = path + ".tmp"
    with open(temp, "w", encoding="utf-8", newline="\n") as f:
        json.dump(value, f, ensure_ascii=False, indent=2)
    os.replace(temp, path)


class Tokenizer:
    def __init__(self, folder, info, vocab):
        self.directory = os.path.abspath(folder)
        self.info = dict(info, directory=self.directory)
        self.kind = info.get("kind", "bpe")
        self.pieces = list(vocab["pieces"])
        self.vocab_size = len(self.pieces)
        self._ids = {p: i for i, p in enumerate(self.pieces)}
        special = [s for s in vocab.get("special") or [] if s in self._ids]
        self.unk_id = self._ids.get(vocab.get("unk")) if vocab.get("unk") is not None else None
        self.eot_id = self._ids.get(vocab.get("eot")) if vocab.get("eot") is not None else None
        self._ranks = {(a, b): r for r, (a, b) in enumerate(vocab.get("merges") or [])}
        self._special = (re.compile("|".join(re.escape(s) for s in sorted(special, key=len, reverse=True)))
                         if special else None)
        self._cache = {}

    def piece(self, token_id):
        return self.pieces[token_id] if 0 <= token_id < self.vocab_size else ""

    def decode(self, ids):
        return "".join(self.piece(i) for i in ids)

    def encode(self, text):
        return [token_id for token_id, _, _ in self.encode_spans(text)]

    def encode_spans(self, text):
        out = []
        position = 0
        if self._special is not None:
            for match in self._special.finditer(text):
                self._encode_plain(text, position, match.start(), out)
                out.append((self._ids[match.group(0)], match.start(), match.end()))
                position = match.end()
        self._encode_plain(text, position, len(text), out)
        return out

    def _encode_plain(self, text, start, end, out):
        for match in _CHUNK.finditer(text, start, end):
            offset = match.start()
            for token_id, s, e in self._chunk(match.group(0)):
                out.append((token_id, offset + s, offset + e))

    def _chunk(self, chunk):
        cached = self._cache.get(chunk)
        if cached is not None:
            return cached
        # Symbols as [piece, start, end]; a character with no piece is unk and never merges.
        symbols = [[c, i, i + 1] for i, c in enumerate(chunk)]
        if self.kind != "char" and self._ranks:
            while len(symbols) > 1:
                best = None
                for i in range(len(symbols) - 1):
                    rank = self._ranks.get((symbols[i][0], symbols[i + 1][0]))
                    if rank is not None and (best is None or rank < best[0]):
                        best = (rank, i)
                if best is None:
                    break
                i = best[1]
                symbols[i:i + 2] = [[symbols[i][0] + symbols[i + 1][0], symbols[i][1], symbols[i + 1][2]]]
        result = []
        for piece, s, e in symbols:
            token_id = self._ids.get(piece)
            if token_id is None:
                token_id = self.unk_id
            if token_id is not None:
                result.append((token_id, s, e))
        if len(self._cache) < 100000:
            self._cache[chunk] = result
        return result


def load_tokenizer(folder):
    """The tokenizer in `folder`; OSError/ValueError/KeyError when its files are missing or bad."""
    info = read_json(os.path.join(folder, TOKENIZER_FILE))
    vocab = read_json(os.path.join(folder, VOCAB_FILE))
    if not isinstance(info, dict) or not isinstance(vocab, dict) or not isinstance(vocab.get("pieces"), list):
        raise ValueError("%s is not a tokenizer folder." % folder)
    return Tokenizer(folder, info, vocab)


def write_tokenizer(folder, info, pieces, special, unk, eot, merges=None):
    os.makedirs(folder, exist_ok=True)
    pieces = list(pieces)
    ids = {p: i for i, p in enumerate(pieces)}
    info = dict(info)
    info.pop("directory", None)
    info["vocab_size"] = len(pieces)
    info["unk_id"] = ids.get(unk) if unk is not None else None
    info["eot_id"] = ids.get(eot) if eot is not None else None
    info.setdefault("dtype", "uint16" if len(pieces) <= 65536 else "uint32")
    vocab = {"pieces": pieces, "special": list(special), "unk": unk, "eot": eot}
    if merges:
        vocab["merges"] = [list(m) for m in merges]
    write_json(os.path.join(folder, VOCAB_FILE), vocab)
    write_json(os.path.join(folder, TOKENIZER_FILE), info)
    return info


def _typecode(dtype):
    if dtype == "uint32":
        for code in ("I", "L"):
            if array.array(code).itemsize == 4:
                return code
    return "H"


def read_ids(path, dtype):
    ids = array.array(_typecode(dtype))
    with open(path, "rb") as f:
        ids.frombytes(f.read())
    if sys.byteorder != "little":
        ids.byteswap()
    return ids.tolist()


def write_ids(path, ids, dtype):
    data = array.array(_typecode(dtype), ids)
    if sys.byteorder != "little":
        data.byteswap()
    with open(path, "wb") as f:
        f.write(data.tobytes())


class Dataset:
    def __init__(self, folder, meta, splits):
        self.directory = os.path.abspath(folder)
        self.meta = dict(meta, directory=self.directory)
        self.train = splits.get("train", [])
        self.val = splits.get("val", [])
        self.tokenizer_id = meta.get("tokenizer_id", "")
        self.dtype = meta.get("dtype", "uint16")


def load_dataset(folder):
    """The dataset in `folder` with its splits' ids; OSError/ValueError when a file is missing,
    or a shard's size disagrees with the manifest."""
    meta = read_json(os.path.join(folder, MANIFEST_FILE))
    if not isinstance(meta, dict) or not isinstance(meta.get("splits"), dict):
        raise ValueError("%s is not a dataset folder." % folder)
    dtype = meta.get("dtype", "uint16")
    splits = {}
    for name, split in meta["splits"].items():
        ids = []
        for shard in split.get("shards") or []:
            part = read_ids(os.path.join(folder, shard["file"]), dtype)
            if len(part) != shard.get("tokens", len(part)):
                raise ValueError("Shard %s holds %d tokens, the manifest says %s." % (shard["file"], len(part), shard.get("tokens")))
            ids.extend(part)
        splits[name] = ids
    return Dataset(folder, meta, splits)


def write_dataset(folder, manifest, splits):
    os.makedirs(folder, exist_ok=True)
    manifest = dict(manifest)
    manifest.pop("directory", None)
    manifest.setdefault("schema_version", 1)
    manifest.setdefault("dataset_id", os.path.basename(os.path.abspath(folder)))
    largest = max((max(ids) for ids in splits.values() if ids), default=0)
    dtype = manifest.setdefault("dtype", "uint16" if largest < 65536 else "uint32")
    manifest["splits"] = {}
    for name, ids in splits.items():
        file = "%s.bin" % name
        write_ids(os.path.join(folder, file), ids, dtype)
        manifest["splits"][name] = {"token_count": len(ids), "shards": [{"file": file, "tokens": len(ids)}]}
    manifest["total_tokens"] = sum(len(ids) for ids in splits.values())
    write_json(os.path.join(folder, MANIFEST_FILE), manifest)
    return manifest

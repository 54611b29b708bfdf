"""Stand-in for the engine's CPU inference check (the real engine is a PyTorch program that is not
in this repository). CpuInferenceProvisioner runs run() with the new environment's interpreter after
the install. run() samples a few tokens on the CPU with the stand-in's own model and sampler, in the
interpreter that runs it, and asks the torch installed there whether CUDA training could run."""

import random

from ..methods import _ngram
from ..methods.sampling import _filter

TEXT = "the model reads a text and the model writes a text".split()


def run():
    vocab = sorted(set(TEXT))
    ids = [vocab.index(word) for word in TEXT]
    model = _ngram.NGramModel(2, len(vocab))
    model.add(ids)
    rng, drawn = random.Random(0), ids[:1]
    options = {"temperature": 0.8, "top_k": None, "top_p": None, "min_p": None}
    for _ in range(8):
        probs = _filter(model.distribution(drawn), options)
        drawn.append(rng.choices(range(len(vocab)), weights=probs)[0])
    cpu_ready = abs(sum(model.distribution(drawn)) - 1) < 1e-9 and all(0 <= i < len(vocab) for i in drawn)
    try:
        import torch
        cuda_ready = bool(torch.cuda.is_available())
    except (ImportError, AttributeError):
        cuda_ready = False
    return {"cpu_inference_ready": cpu_ready, "cuda_training_ready": cuda_ready,
            "sample": " ".join(vocab[i] for i in drawn)}

"""Stand-in engine helper (not a method module): the stand-in's "language model". The real
engine trains a GPT in PyTorch; this stand-in has no neural network, so its model is a
count-based n-gram model over token ids whose losses are really computed: training adds the
counts of the tokens it reads, and the loss is the cross-entropy (natural log, per token) of
the model's probabilities on tokens it is shown.

Probabilities are Witten-Bell interpolated: for a context h of k tokens,
    P(w | h) = (c(h, w) + T(h) * P(w | h without its oldest token)) / (c(h) + T(h))
where c counts what followed h, T(h) is how many different tokens followed h, and the empty
context backs off to the uniform 1 / vocab_size. Every token gets a probability above zero.

API
    order_for(model_config) -> n-gram order (2..4) for a ModelConfig dict: 1 + n_layer, capped
    NGramModel(order, vocab_size)
        .add(ids, start=0, end=None, targets=None, weight=1)   count each position in [start,
            end) (with up to order-1 tokens before it as context, taken from ids, even before
            start); targets, when given, is a 0/1 list saying which positions count
        .logprob(context, token) -> float      context: the tokens before, newest last
        .loss(ids, start=0, end=None, targets=None) -> (sum of -log p, tokens scored)
        .sequence_logprob(ids, targets) -> sum of log p over the target positions
        .distribution(context) -> [p for every id]   next-token probabilities (sum to 1)
        .copy() -> an independent model with the same counts
        .save(folder) / NGramModel.load(folder)   the file MODEL_FILE in a checkpoint folder
        .entries -> how many (context, token) counts it holds
"""

import json
import math
import os

MODEL_FILE = "model.json"


def order_for(model_config):
    try:
        layers = int(model_config.get("n_layer", 1))
    except (TypeError, ValueError, AttributeError):
        layers = 1
    return max(2, min(4, layers + 1))


class NGramModel:
    def __init__(self, order, vocab_size):
        self.order = int(order)
        self.vocab_size = int(vocab_size)
        # Per context length k (0 .. order-1): context tuple -> {token: count}
        self.counts = [dict() for _ in range(self.order)]
        # Per context length: context tuple -> [total count, distinct followers]
        self.totals = [dict() for _ in range(self.order)]

    @property
    def entries(self):
        return sum(len(followers) for table in self.counts for followers in table.values())

    def copy(self):
        other = NGramModel(self.order, self.vocab_size)
        other.counts = [{h: dict(f) for h, f in table.items()} for table in self.counts]
        other.totals = [{h: list(t) for h, t in table.items()} for table in self.totals]
        return other

    def _bump(self, k, context, token, weight):
        followers = self.counts[k].get(context)
        if followers is None:
            followers = self.counts[k][context] = {}
            self.totals[k][context] = [0, 0]
        total = self.totals[k][context]
        if token not in followers:
            followers[token] = 0
            total[1] += 1
        followers[token] += weight
        total[0] += weight

    def add(self, ids, start=0, end=None, targets=None, weight=1):
        end = len(ids) if end is None else end
        for i in range(start, end):
            if targets is not None and not targets[i]:
                continue
            token = ids[i]
            for k in range(self.order):
                if k > i:
                    break
                self._bump(k, tuple(ids[i - k:i]), token, weight)

    def logprob(self, context, token):
        p = 1.0 / self.vocab_size
        for k in range(self.order):
            if k > len(context):
                break
            h = tuple(context[len(context) - k:]) if k else ()
            total = self.totals[k].get(h)
            if total is None:
                break  # a longer context that was never seen adds nothing
            seen = self.counts[k][h].get(token, 0)
            p = (seen + total[1] * p) / (total[0] + total[1])
        return math.log(p)

    def loss(self, ids, start=0, end=None, targets=None):
        end = len(ids) if end is None else end
        total, n = 0.0, 0
        for i in range(max(start, 1), end):
            if targets is not None and not targets[i]:
                continue
            total -= self.logprob(ids[max(0, i - self.order + 1):i], ids[i])
            n += 1
        return total, n

    def sequence_logprob(self, ids, targets):
        return -self.loss(ids, 0, len(ids), targets)[0]

    def distribution(self, context):
        context = list(context)[-(self.order - 1):] if self.order > 1 else []
        probs = [1.0 / self.vocab_size] * self.vocab_size
        for k in range(self.order):
            if k > len(context):
                break
            h = tuple(context[len(context) - k:]) if k else ()
            total = self.totals[k].get(h)
            if total is None:
                break
            followers = self.counts[k][h]
            scale = total[1] / (total[0] + total[1])
            denominator = total[0] + total[1]
            probs = [p * scale for p in probs]
            for token, seen in followers.items():
                if 0 <= token < self.vocab_size:
                    probs[token] += seen / denominator
        return probs

    def save(self, folder):
        os.makedirs(folder, exist_ok=True)
        tables = []
        for table in self.counts:
            rows = []
            for h, followers in table.items():
                for token, seen in followers.items():
                    rows.append(list(h) + [token, seen])
            tables.append(rows)
        path = os.path.join(folder, MODEL_FILE)
        with open(path + ".tmp", "w", encoding="utf-8") as f:
            json.dump({"format": "torbetec-standin-ngram", "order": self.order,
                       "vocab_size": self.vocab_size, "counts": tables}, f, separators=(",", ":"))
        os.replace(path + ".tmp", path)
        return path

    @classmethod
    def load(cls, folder):
        with open(os.path.join(folder, MODEL_FILE), "r", encoding="utf-8") as f:
            data = json.load(f)
        model = cls(data["order"], data["vocab_size"])
        for k, rows in enumerate(data["counts"][:model.order]):
            for row in rows:
                model._bump(k, tuple(row[:k]), row[k], row[k + 1])
        return model

"""Stand-in for the TORBETEC engine, the Python process the app trains with (the real engine is a
PyTorch program that is not in this repository). Standard library only; the protocol, the
registry and how to add a method or a job are described in core.py. Run it as
`python3 -m torbetec_engine` from the folder holding this package."""
